/*
 * Service credentials that make WCF use the custom password-digest token handling. Creating the
 * token manager hands authentication to GPasswordDigestTokenManager. Plain user-name tokens are
 * still checked by GUserNamePasswordValidator.
 */
using System.IdentityModel.Selectors;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

using Telvovio.General.WcfInterface;

namespace Telvovio.General.WcfService
{
	/// <summary>
	/// Spécialisation d'un sous-système d'authentification associé à un service Wcf pour un jeton de type=UsernameToken et mode={http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest}.
	/// </summary>
	public class GPasswordDigestCredentials : ServiceCredentials
	{
		/// <summary>
		/// Plain UserName tokens go to GUserNamePasswordValidator (the process checks the password) instead of Windows.
		/// </summary>
		public GPasswordDigestCredentials()
		{
			// Custom mode is required for WCF to call the validator set on the next line instead
			// of its built-in check.
			UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
			UserNameAuthentication.CustomUserNamePasswordValidator = new GUserNamePasswordValidator();
		}

		/// <summary>
		/// Copie un sous-système d'authentification avec ses paramètres.
		/// </summary>
		/// <param name="other">Sous-système copié.</param>
		protected GPasswordDigestCredentials(GPasswordDigestCredentials other) : base(other)
		{
		}

		/// <summary>
		/// Crée un gestionnaire de jeton à partir du sous-système d'authentification associé.
		/// </summary>
		/// <returns>Gestionnaire créé.</returns>
		public override SecurityTokenManager CreateSecurityTokenManager()
		{
			// A new manager is built on each call and is given these credentials as its base
			// settings.
			return new GPasswordDigestTokenManager(this);
		}

		/// <summary>
		/// Clone le sous-système d'authentification associé.
		/// </summary>
		/// <returns>Sous-système cloné.</returns>
		protected override ServiceCredentials CloneCore()
		{
			// Cloning goes through the copy constructor, so the clone is still this type and still
			// creates the digest token manager.
			return new GPasswordDigestCredentials(this);
		}
	}
}
