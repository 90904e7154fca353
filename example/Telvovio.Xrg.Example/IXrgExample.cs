using System.ServiceModel;
using System.Xml;

namespace Telvovio.Xrg.Example {
	/// <summary>
	/// Contract of the example XRG service.
	/// </summary>
	[ServiceContract(Namespace = XrgExample.ServiceNamespace)]
	public interface IXrgExample {
		/// <summary>
		/// Basic information about the service and its data session.
		/// </summary>
		[OperationContract(Name = "Ws-info", Action = XrgExample.ServiceNamespace + "/Ws-info", ReplyAction = XrgExample.ServiceNamespace + "/Ws-info-response")]
		XmlElement WsInfo(XmlElement requestXml);

		/// <summary>
		/// Keeps the data session alive.
		/// </summary>
		[OperationContract(Name = "Wake-up", Action = XrgExample.ServiceNamespace + "/Wake-up", ReplyAction = XrgExample.ServiceNamespace + "/Wake-up-response")]
		void WakeUp();

		/// <summary>
		/// Ends the data session.
		/// </summary>
		[OperationContract(Name = "End-session", Action = XrgExample.ServiceNamespace + "/End-session", ReplyAction = XrgExample.ServiceNamespace + "/End-session-response")]
		void EndSession();

		/// <summary>
		/// Prices the requested items.
		/// </summary>
		[OperationContract(Name = "Cena-polozek", Action = XrgExample.ServiceNamespace + "/Cena-polozek", ReplyAction = XrgExample.ServiceNamespace + "/Cena-polozek-response")]
		XmlElement CenaPolozek(XmlElement requestXml);
	}
}
