/*
 * Plugs password-digest tokens into WCF security. The manager returns the digest authenticator
 * only for the digest token type and leaves other token types to the standard WCF handling. It
 * always returns GPasswordDigestTokenSerializer as the serializer. After a token is read, the
 * authenticator turns it into a single Name claim wrapped in GPasswordDigestAuthorizationPolicy,
 * which WCF then uses for authorization.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.ServiceModel.Security;

using Telvovio.General.WcfInterface;

namespace Telvovio.General.WcfService
{
	/// <summary>
	/// Implémentation de la création des authentifications associées au jeton de type=UsernameToken et mode={http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest}.
	/// </summary>
	public class GPasswordDigestTokenManager : ServiceCredentialsSecurityTokenManager
	{
		/// <summary>
		/// Actifs associés (sous-système d'authentification).
		/// </summary>
		private GPasswordDigestCredentials m_oCredentials = null;

		/// <summary>
		/// Constructeur par défaut d'une enveloppe.
		/// </summary>
		/// <param name="credentials">Actifs associés (sous-système d'authentification).</param>
		public GPasswordDigestTokenManager(GPasswordDigestCredentials credentials) : base(credentials) { m_oCredentials = credentials; }

		/// <summary>
		/// Crée un jeton d'autorisation à appliquer à un authentifiant.
		/// </summary>
		/// <param name="tokenRequirement">Exigences nécessaires à la création du jeton.</param>
		/// <param name="outOfBandTokenResolver">Résolveur du jeton (normalement non présent).</param>
		/// <returns>Authentifiant du jeton requis.</returns>
		public override SecurityTokenAuthenticator CreateSecurityTokenAuthenticator(SecurityTokenRequirement tokenRequirement, out SecurityTokenResolver outOfBandTokenResolver)
		{
			// Token types are matched by comparing their type strings. Any requirement that does
			// not match falls through to the base manager.
			if (tokenRequirement.TokenType == GPasswordDigestToken.TokenType)
			{
				// The digest authenticator needs no out-of-band resolver, so null is returned
				// through the out parameter.
				outOfBandTokenResolver = null;
				return new GPasswordDigestAuthenticator();
			}
			else
			{
				return base.CreateSecurityTokenAuthenticator(tokenRequirement, out outOfBandTokenResolver);
			}
		}

		/// <summary>
		/// Crée un jeton d'autorisation à appliquer à un sérialisateur.
		/// </summary>
		/// <param name="version">Version du jeton (normalement non utilisé).</param>
		/// <returns>Sérialisateur du jeton requis.</returns>
		public override SecurityTokenSerializer CreateSecurityTokenSerializer(SecurityTokenVersion version)
		{
			// The version argument is ignored, so this serializer is used for every token version.
			return new GPasswordDigestTokenSerializer();
		}
	}

	/// <summary>
	/// Implémentation de la validation des jetons d'authentification de type=UsernameToken et mode={http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest}.
	/// </summary>
	class GPasswordDigestAuthenticator : SecurityTokenAuthenticator
	{
		/// <summary>
		/// Indique si un jeton est acceptable pour le support de cette implémentation.
		/// </summary>
		/// <param name="token">Jeton reçu.</param>
		/// <returns>Information d'acceptation.</returns>
		protected override bool CanValidateTokenCore(System.IdentityModel.Tokens.SecurityToken token)
		{
			// Only digest tokens are accepted. Because the base class checks this before it calls
			// ValidateTokenCore, the cast below always has a digest token to work on.
			return token is GPasswordDigestToken;
		}

		/// <summary>
		/// Crée une politique d'authentification à partir d'un jeton reçu. Cette politique sera prise en compte pour l'autorisation.
		/// </summary>
		/// <param name="token">Jeton reçu.</param>
		/// <returns>Politique créée.</returns>
		protected override ReadOnlyCollection<IAuthorizationPolicy> ValidateTokenCore(System.IdentityModel.Tokens.SecurityToken token)
		{
			// The method checks no password. It only turns the token's User into a Name claim with
			// the PossessProperty right. For example, a token with User "alice" gives one claim:
			// Name "alice".
			DefaultClaimSet claimSet = new DefaultClaimSet(new Claim(ClaimTypes.Name, (token as GPasswordDigestToken).User, Rights.PossessProperty));

			// The result is a read-only list holding exactly one policy.
			return new List<IAuthorizationPolicy>(1) { new GPasswordDigestAuthorizationPolicy(claimSet) }.AsReadOnly();
		}
	}
}
