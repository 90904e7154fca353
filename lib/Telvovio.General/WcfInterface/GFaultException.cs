using System;
using System.Reflection;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// An error sent back to the caller as a SOAP or JSON fault.
	/// </summary>
	public class GFaultException : GException {
		private readonly GException m_oException;

		/// <summary>True when the caller caused the fault (Client), false for a server fault.</summary>
		public bool ClientFault { get; }
		/// <summary>The detail carried by the fault (element Chyba).</summary>
		public GFaultDetail FaultDetail { get; }

		/// <summary>Server fault <paramref name="code"/> with its text in <paramref name="asm"/>.</summary>
		public GFaultException(int code, Assembly asm) : this(code, code, asm, false, null) { }
		/// <summary>Server fault <paramref name="code"/> caused by <paramref name="inner"/>.</summary>
		public GFaultException(int code, Assembly asm, Exception inner) : this(code, code, asm, false, inner) { }
		/// <summary>Fault <paramref name="code"/> caused by <paramref name="inner"/>.</summary>
		public GFaultException(int code, Assembly asm, bool clientFault, Exception inner) : this(code, code, asm, clientFault, inner) { }
		/// <summary>Fault <paramref name="code"/> with the text of <paramref name="textCode"/>, caused by <paramref name="inner"/>.</summary>
		public GFaultException(int code, int textCode, Assembly asm, bool clientFault, Exception inner) : base(code, textCode, asm, inner) {
			ClientFault = clientFault;
			FaultDetail = CreateDetail(this);
		}
		/// <summary>The fault of <paramref name="exception"/> (same code and texts) with the given detail.</summary>
		public GFaultException(GException exception, bool clientFault, GFaultDetail faultDetail) : base(exception.Code, exception.ShortMessage, exception.InnerException) {
			m_oException = exception;
			ClientFault = clientFault;
			FaultDetail = faultDetail;
		}

		/// <summary>The stack trace of the wrapped exception, else this one's.</summary>
		public override string StackTrace => m_oException?.StackTrace ?? base.StackTrace;

		// The detail that GWcfServiceUserProcess.ProcessException makes for a GException.
		private static GFaultDetail CreateDetail(GException exception) {
			GNonFatalException nonFatal = exception.GetInnerGException(typeof(GNonFatalException)) as GNonFatalException;
			return nonFatal == null
				? new GFaultDetail(GFaultDetail.FaultType.Exception, exception.Code, 0, exception.Message, exception.ShortMessage)
				: new GFaultDetail(GFaultDetail.FaultType.NonFatalException, exception.Code, nonFatal.Code, exception.Message, nonFatal.ShortMessage);
		}
	}
}
