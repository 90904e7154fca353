using System.Xml.XPath;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// The SOAP header by which a trusted application names itself:
	/// &lt;Credentials xmlns="urn:telvovio:xrg:credentials"&gt;&lt;User&gt;…&lt;/User&gt;&lt;Token&gt;…&lt;/Token&gt;&lt;/Credentials&gt;.
	/// </summary>
	public static class GCredentialsMessageHeader {
		private const string m_csName = "Credentials";
		private const string m_csNamespace = "urn:telvovio:xrg:credentials";

		/// <summary>
		/// Finds the header among the children of <paramref name="soapHeader"/> (soap:Header); false when absent.
		/// <paramref name="user"/> and <paramref name="token"/> are its trimmed User and Token ("" when missing).
		/// </summary>
		public static bool Find(XPathNavigator soapHeader, out string user, out string token) {
			user = token = string.Empty;
			XPathNodeIterator headers = soapHeader?.SelectChildren(m_csName, m_csNamespace);
			if (headers == null || !headers.MoveNext())
				return false;
			user = GetChild(headers.Current, "User");
			token = GetChild(headers.Current, "Token");
			return true;
		}

		private static string GetChild(XPathNavigator header, string name) {
			XPathNodeIterator children = header.SelectChildren(name, m_csNamespace);
			return children.MoveNext() ? children.Current.Value.Trim() : string.Empty;
		}
	}
}
