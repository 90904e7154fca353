using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security.Tokens;
using System.Text;
using System.Xml;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// Bindings, SOAP namespaces and message sizes of the WCF services.
	/// </summary>
	public static class GWcfCommon {
		/// <summary>The framework's default maximal message size.</summary>
		private const long m_cnDefaultMaxMessageSize = 65536;

		/// <summary>HTTP client credential asked for by the Token authentication (setting Transport-security).</summary>
		public enum TransportSecurityType { Windows, None, Basic, Digest }

		/// <summary>The envelope namespace of <paramref name="version"/> ("" for EnvelopeVersion.None).</summary>
		public static string GetSoapNamespace(EnvelopeVersion version) {
			if (version == EnvelopeVersion.Soap11)
				return "http://schemas.xmlsoap.org/soap/envelope/";
			if (version == EnvelopeVersion.Soap12)
				return "http://www.w3.org/2003/05/soap-envelope";
			return string.Empty;
		}

		/// <summary>The maximal received message size: <paramref name="maxMessageSize"/> bytes, or the framework's default 65536 when not positive.</summary>
		public static long GetMaxMessageSize(int maxMessageSize) => maxMessageSize > 0 ? maxMessageSize : m_cnDefaultMaxMessageSize;

		/// <summary>
		/// The SOAP 1.1 binding of a service (or of its client with <paramref name="isClient"/>): HTTP or HTTPS transport with the
		/// client credential of <paramref name="authenticationType"/> and <paramref name="transportSecurity"/>; for Sql and Ldap
		/// without <paramref name="disableRequestSecurity"/>, WS-Security over the transport with a UserName token (plain or password
		/// digest); the text or MTOM encoder, or with <paramref name="useCustomEncoder"/> the GMessageEncodingBindingElement built
		/// from the remaining arguments.
		/// </summary>
		public static Binding GetBinding(bool isClient, GCommon.AuthenticationType authenticationType, TransportSecurityType transportSecurity,
			bool useHttps, bool disableRequestSecurity, bool useCustomEncoder, bool archiveRawData, string archivePath, int maxMessageSize,
			bool useMtom, string mtomPath) {
			BindingElementCollection elements = new BindingElementCollection();
			if (!disableRequestSecurity && authenticationType.In(GCommon.AuthenticationType.Sql, GCommon.AuthenticationType.Ldap))
				elements.Add(CreateUserNameSecurity(!useHttps));
			elements.Add(useCustomEncoder ? new GMessageEncodingBindingElement(false, isClient, archiveRawData, archivePath, maxMessageSize, useMtom, mtomPath)
				: CreateEncodingElement(false, useMtom, maxMessageSize));
			HttpTransportBindingElement transport = useHttps ? new HttpsTransportBindingElement() : new HttpTransportBindingElement();
			transport.MaxReceivedMessageSize = GetMaxMessageSize(maxMessageSize);
			transport.MaxBufferSize = (int)Math.Min(int.MaxValue, transport.MaxReceivedMessageSize);
			transport.AuthenticationScheme = GetAuthenticationScheme(authenticationType, transportSecurity);
			elements.Add(transport);
			// Mono 6.8 takes a CustomBinding's scheme from the elements given to its constructor.
			return new CustomBinding(elements);
		}

		/// <summary>The encoding element of a binding: web (JSON/XML) in REST mode, else SOAP 1.1 text or MTOM, with the largest reader quotas.</summary>
		internal static MessageEncodingBindingElement CreateEncodingElement(bool restMode, bool useMtom, int maxMessageSize) {
			if (restMode) {
				WebMessageEncodingBindingElement web = new WebMessageEncodingBindingElement();
				XmlDictionaryReaderQuotas.Max.CopyTo(web.ReaderQuotas);
				return web;
			}
			if (useMtom) {
				MtomMessageEncodingBindingElement mtom = new MtomMessageEncodingBindingElement(MessageVersion.Soap11, Encoding.UTF8);
				mtom.MaxBufferSize = (int)Math.Min(int.MaxValue, GetMaxMessageSize(maxMessageSize));
				XmlDictionaryReaderQuotas.Max.CopyTo(mtom.ReaderQuotas);
				return mtom;
			}
			TextMessageEncodingBindingElement text = new TextMessageEncodingBindingElement(MessageVersion.Soap11, Encoding.UTF8);
			XmlDictionaryReaderQuotas.Max.CopyTo(text.ReaderQuotas);
			return text;
		}

		// Token: the credential of Transport-security (any other value than Basic, Digest or None is Windows); Integrated: Windows.
		private static AuthenticationSchemes GetAuthenticationScheme(GCommon.AuthenticationType authenticationType, TransportSecurityType transportSecurity) {
			if (authenticationType == GCommon.AuthenticationType.Integrated)
				return AuthenticationSchemes.Negotiate;
			if (authenticationType != GCommon.AuthenticationType.Token)
				return AuthenticationSchemes.Anonymous;
			switch (transportSecurity) {
				case TransportSecurityType.Basic:
					return AuthenticationSchemes.Basic;
				case TransportSecurityType.Digest:
					return AuthenticationSchemes.Digest;
				case TransportSecurityType.None:
					return AuthenticationSchemes.Anonymous;
				default:
					return AuthenticationSchemes.Negotiate;
			}
		}

		// UserName over transport, as SecurityBindingElement.CreateUserNameOverTransportBindingElement builds it, except that the
		// UserName token is optional and a password digest token (GPasswordDigestToken) is accepted in its place. Plain HTTP is
		// allowed: the process refuses a plain password over it (GWcfServiceUserProcess.CheckSecureConnection).
		// Mono 6.8 does not implement TransportSecurityBindingElement: a host with it fails at Open (a separate method, so that
		// the other bindings never compile it).
		private static SecurityBindingElement CreateUserNameSecurity(bool allowInsecureTransport) {
			TransportSecurityBindingElement security = new TransportSecurityBindingElement();
			security.OptionalEndpointSupportingTokenParameters.SignedEncrypted.Add(new UserNameSecurityTokenParameters());
			security.OptionalEndpointSupportingTokenParameters.SignedEncrypted.Add(new GPasswordDigestTokenParameters());
			security.AllowInsecureTransport = allowInsecureTransport;
			return security;
		}

		// Supporting token parameters whose requirement has the token type GPasswordDigestToken.TokenType, for which
		// GPasswordDigestTokenManager creates the GPasswordDigestAuthenticator.
		private class GPasswordDigestTokenParameters : SecurityTokenParameters {
			public GPasswordDigestTokenParameters() {
				RequireDerivedKeys = false;
			}
			private GPasswordDigestTokenParameters(GPasswordDigestTokenParameters other) : base(other) { }
			protected override bool HasAsymmetricKey => false;
			protected override bool SupportsClientAuthentication => true;
			protected override bool SupportsClientWindowsIdentity => false;
			protected override bool SupportsServerAuthentication => false;
			protected override SecurityTokenParameters CloneCore() => new GPasswordDigestTokenParameters(this);
			protected override SecurityKeyIdentifierClause CreateKeyIdentifierClause(SecurityToken token, SecurityTokenReferenceStyle referenceStyle) => new LocalIdKeyIdentifierClause(token.Id);
			protected override void InitializeSecurityTokenRequirement(SecurityTokenRequirement requirement) {
				requirement.TokenType = GPasswordDigestToken.TokenType;
				requirement.RequireCryptographicToken = false;
			}
		}
	}
}
