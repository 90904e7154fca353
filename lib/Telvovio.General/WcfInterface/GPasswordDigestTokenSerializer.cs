using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel.Security;
using System.Xml;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// WS-Security token serializer that reads and writes a wsse:UsernameToken with a digest password as a
	/// <see cref="GPasswordDigestToken"/>; other tokens are left to the standard serializer.
	/// </summary>
	public class GPasswordDigestTokenSerializer : WSSecurityTokenSerializer {
		private const string m_csWsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
		private const string m_csWsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
		private const string m_csBase64 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

		/// <summary>Reads the UsernameToken and the standard tokens.</summary>
		protected override bool CanReadTokenCore(XmlReader reader) => reader.IsStartElement("UsernameToken", m_csWsse) || base.CanReadTokenCore(reader);

		/// <summary>A GPasswordDigestToken for a UsernameToken whose Password has the PasswordDigest type, else the standard token.</summary>
		protected override SecurityToken ReadTokenCore(XmlReader reader, SecurityTokenResolver tokenResolver) {
			if (!reader.IsStartElement("UsernameToken", m_csWsse))
				return base.ReadTokenCore(reader, tokenResolver);
			XmlElement token = (XmlElement)new XmlDocument().ReadNode(reader);
			XmlElement password = token["Password", m_csWsse];
			if (password == null || password.GetAttribute("Type") != GPasswordDigestToken.TokenType) {
				using (XmlReader tokenReader = new XmlNodeReader(token)) {
					tokenReader.MoveToContent();
					return base.ReadTokenCore(tokenReader, tokenResolver);
				}
			}
			return new GPasswordDigestToken(token["Username", m_csWsse]?.InnerText.Trim(), password.InnerText.Trim(), token["Nonce", m_csWsse]?.InnerText.Trim(),
				(token["Created", m_csWsu] ?? token["Created", m_csWsse])?.InnerText.Trim(), token.GetAttribute("Id", m_csWsu));
		}

		/// <summary>Writes GPasswordDigestToken and the standard tokens.</summary>
		protected override bool CanWriteTokenCore(SecurityToken token) => token is GPasswordDigestToken || base.CanWriteTokenCore(token);

		/// <summary>Writes a GPasswordDigestToken as a UsernameToken with a digest password, other tokens as standard.</summary>
		protected override void WriteTokenCore(XmlWriter writer, SecurityToken token) {
			if (!(token is GPasswordDigestToken digest)) {
				base.WriteTokenCore(writer, token);
				return;
			}
			writer.WriteStartElement("wsse", "UsernameToken", m_csWsse);
			writer.WriteAttributeString("wsu", "Id", m_csWsu, digest.Id);
			writer.WriteElementString("wsse", "Username", m_csWsse, digest.User);
			writer.WriteStartElement("wsse", "Password", m_csWsse);
			writer.WriteAttributeString("Type", GPasswordDigestToken.TokenType);
			writer.WriteString(digest.Password);
			writer.WriteEndElement();
			writer.WriteStartElement("wsse", "Nonce", m_csWsse);
			writer.WriteAttributeString("EncodingType", m_csBase64);
			writer.WriteString(digest.Nonce);
			writer.WriteEndElement();
			writer.WriteElementString("wsu", "Created", m_csWsu, digest.Created);
			writer.WriteEndElement();
		}
	}
}
