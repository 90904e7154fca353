using System.Xml;
using Telvovio.General.ApplicationInterface;
using Telvovio.General.WcfService;

namespace Telvovio.Xrg.Example {
	/// <summary>
	/// The example XRG service: Ws-info, Wake-up and End-session from GWcfService, Cena-polozek through its logic.
	/// </summary>
	[Faze("XRGEXA01")]
	[GWcfServiceBehavior]
	public class XrgExample : GXrgService<XrgExampleLogic>, IXrgExample {
		/// <summary>
		/// Namespace of the service contract.
		/// </summary>
		public const string ServiceNamespace = "urn:telvovio:xrg:example";

		/// <summary>
		/// Prices the requested items.
		/// </summary>
		public XmlElement CenaPolozek(XmlElement requestXml) {
			return ProcessRequest(requestXml);
		}
	}
}
