using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Telvovio.General.WcfService
{
	/// <summary>
	/// Mono 6.8 sends no reply for an exception that a message inspector throws (its error chain runs before an
	/// operation is selected). There the inspector's exception is kept in the operation context and thrown by the
	/// operation's invoker instead, whose exceptions Mono hands to the error handler's ProvideFault as .NET does.
	/// Its formatter reads no request then, since the inspector may have consumed the message (e.g. when archiving
	/// its buffered copy failed).
	/// </summary>
	internal class GMonoDeferredFault : IOperationInvoker, IDispatchMessageFormatter, IExtension<OperationContext>, IGObject
	{
		/// <summary>
		/// True when running on Mono.
		/// </summary>
		internal static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

		private readonly IOperationInvoker m_oInvoker;
		private readonly IDispatchMessageFormatter m_oFormatter;
		private readonly Exception m_oException;

		private GMonoDeferredFault(IOperationInvoker invoker, IDispatchMessageFormatter formatter, Exception exception)
		{
			m_oInvoker = invoker;
			m_oFormatter = formatter;
			m_oException = exception;
		}

		/// <summary>
		/// The deferred exception's holder of the current call, or null.
		/// </summary>
		private static GMonoDeferredFault Deferred => OperationContext.Current?.Extensions.Find<GMonoDeferredFault>();

		/// <summary>
		/// Keeps the exception of the current call for the invoker.
		/// </summary>
		internal static void Defer(Exception exception)
		{
			OperationContext.Current.Extensions.Add(new GMonoDeferredFault(null, null, exception));
		}

		/// <summary>
		/// Puts a deferring invoker and formatter before every operation's invoker and formatter of the dispatcher.
		/// </summary>
		internal static void Install(DispatchRuntime dispatchRuntime)
		{
			foreach (DispatchOperation operation in dispatchRuntime.Operations)
			{
				GMonoDeferredFault deferring = new GMonoDeferredFault(operation.Invoker, operation.Formatter, null);
				operation.Invoker = deferring;
				operation.Formatter = deferring;
			}
		}

		/// <summary>
		/// Reads the request's parameters, unless an exception of the call is deferred.
		/// </summary>
		public void DeserializeRequest(Message message, object[] parameters)
		{
			if (Deferred == null)
			{
				m_oFormatter.DeserializeRequest(message, parameters);
			}
		}

		/// <summary>
		/// As the operation's formatter.
		/// </summary>
		public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result) { return m_oFormatter.SerializeReply(messageVersion, parameters, result); }

		/// <summary>
		/// Throws the deferred exception of the call, as an operation's exception; else invokes the operation.
		/// </summary>
		public object Invoke(object instance, object[] inputs, out object[] outputs)
		{
			GMonoDeferredFault deferred = Deferred;
			if (deferred != null)
			{
				throw new TargetInvocationException(deferred.m_oException);
			}
			// Mono's web operation selector falls back to the URI template of another HTTP method, so a CORS
			// preflight (OPTIONS) selects the POST operation, which .NET never selects for it: it is not invoked.
			if (OperationContext.Current?.Extensions.Find<GCorsPreflight>() != null)
			{
				outputs = new object[0];
				return null;
			}
			return m_oInvoker.Invoke(instance, inputs, out outputs);
		}

		/// <summary>
		/// Inputs of the operation.
		/// </summary>
		public object[] AllocateInputs() { return m_oInvoker.AllocateInputs(); }

		/// <summary>
		/// Begins an asynchronous operation.
		/// </summary>
		public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { return m_oInvoker.InvokeBegin(instance, inputs, callback, state); }

		/// <summary>
		/// Ends an asynchronous operation.
		/// </summary>
		public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { return m_oInvoker.InvokeEnd(instance, out outputs, result); }

		/// <summary>
		/// As the operation's invoker.
		/// </summary>
		public bool IsSynchronous { get { return m_oInvoker.IsSynchronous; } }

		void IExtension<OperationContext>.Attach(OperationContext owner) { }

		void IExtension<OperationContext>.Detach(OperationContext owner) { }
	}
}
