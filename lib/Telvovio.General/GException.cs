using System;
using System.Reflection;
using System.Text;

namespace Telvovio.General {
	/// <summary>
	/// Exception with a numbered error code whose text comes from the Texts.txt table of an assembly.
	/// </summary>
	public class GException : Exception, IGObject {
		/// <summary>Error code.</summary>
		public int Code { get; }
		/// <summary>The text of the error, formatted with its arguments (without the code).</summary>
		public string ShortMessage { get; }

		/// <summary>Error <paramref name="code"/>, text of the same code in <paramref name="asm"/> formatted with <paramref name="args"/>.</summary>
		public GException(int code, Assembly asm, params object[] args) : this(code, code, asm, null, args) { }
		/// <summary>Error <paramref name="code"/> caused by <paramref name="inner"/>.</summary>
		public GException(int code, Assembly asm, Exception inner, params object[] args) : this(code, code, asm, inner, args) { }
		/// <summary>Error <paramref name="code"/> with the text of <paramref name="textCode"/>.</summary>
		public GException(int code, int textCode, Assembly asm, params object[] args) : this(code, textCode, asm, null, args) { }
		/// <summary>Error <paramref name="code"/> with the text of <paramref name="textCode"/>, caused by <paramref name="inner"/>.</summary>
		public GException(int code, int textCode, Assembly asm, Exception inner, params object[] args)
			: this(code, GResources.GetErrorText(asm, textCode, args), inner) { }
		/// <summary>Error <paramref name="code"/> with a ready text (for derived exceptions).</summary>
		protected GException(int code, string shortMessage, Exception inner)
			: base(code + ": " + shortMessage, inner) {
			Code = code;
			ShortMessage = shortMessage;
		}

		/// <summary>The message followed by the messages of the inner exceptions, one a line.</summary>
		public virtual string LongMessage {
			get {
				StringBuilder sb = new StringBuilder(Message);
				for (Exception e = InnerException; e != null; e = e.InnerException)
					sb.Append(Environment.NewLine).Append(" ---> ").Append(e.Message);
				return sb.ToString();
			}
		}

		/// <summary>The first GException of type <paramref name="type"/> (or derived) in the chain starting with this one, else null.</summary>
		public GException GetInnerGException(Type type) {
			for (Exception e = this; e != null; e = e.InnerException)
				if (e is GException ge && type.IsInstanceOfType(ge))
					return ge;
			return null;
		}
	}
}
