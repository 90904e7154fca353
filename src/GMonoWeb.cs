using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Telvovio.General.WcfService
{
	/// <summary>
	/// Mono 6.8 differences of the REST (web) endpoint: Mono selects the operation only after the message inspectors and
	/// sets no "HttpOperationName" property, which .NET sets before them.
	/// </summary>
	internal static class GMonoWeb
	{
		private const string m_csHttpOperationName = "HttpOperationName";
		private const string m_csUriMatched = "UriMatched";

		/// <summary>
		/// Names the operation of a web request as .NET does before the inspectors: asks the endpoint's operation
		/// selector and keeps the name in the incoming "HttpOperationName" property. The selector's "UriMatched"
		/// property is removed again, as Mono's own selection refuses a message that already has it.
		/// </summary>
		internal static void NameOperation(Message message)
		{
			OperationContext context = OperationContext.Current;
			if (context == null || context.EndpointDispatcher == null || message.Version != MessageVersion.None || context.IncomingMessageProperties.ContainsKey(m_csHttpOperationName))
			{
				return;
			}
			string name = context.EndpointDispatcher.DispatchRuntime.OperationSelector.SelectOperation(ref message);
			message.Properties.Remove(m_csUriMatched);
			context.IncomingMessageProperties[m_csHttpOperationName] = name;
			// .NET's selector also keeps the matched request URI (the REST fault's faultactor).
			if (name != string.Empty)
			{
				WebOperationContext.Current.IncomingRequest.UriTemplateMatch = new UriTemplateMatch { RequestUri = message.Headers.To };
			}
		}

		/// <summary>
		/// Gives a reply's HTTP status the value .NET gives a new HttpResponseMessageProperty (200 OK), where Mono's
		/// formatter leaves it 0 (which the process would take for a fault).
		/// </summary>
		internal static void SetDefaultStatus(Message message)
		{
			object property;
			if (message.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property) && property is HttpResponseMessageProperty && ((HttpResponseMessageProperty)property).StatusCode == 0)
			{
				((HttpResponseMessageProperty)property).StatusCode = HttpStatusCode.OK;
			}
		}
	}
}
