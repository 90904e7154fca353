using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// A WS-Security UsernameToken whose password is a digest (UsernameToken Profile 1.0):
	/// Password = Base64(SHA-1(nonce bytes + Created + password)), the nonce being Base64.
	/// </summary>
	public class GPasswordDigestToken : SecurityToken {
		private readonly string m_sId;
		private readonly DateTime m_dtEffectiveTime = DateTime.UtcNow;

		/// <summary>Token type of the password digest (the type of the requirement GPasswordDigestTokenManager answers).</summary>
		public static string TokenType => "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest";

		/// <summary>User name.</summary>
		public string User { get; }
		/// <summary>The password digest (Base64).</summary>
		public string Password { get; }
		/// <summary>The nonce (Base64).</summary>
		public string Nonce { get; }
		/// <summary>The creation time as sent.</summary>
		public string Created { get; }

		/// <summary>A token of <paramref name="user"/> with the digest <paramref name="password"/>.</summary>
		public GPasswordDigestToken(string user, string password, string nonce, string created) : this(user, password, nonce, created, null) { }

		/// <summary>A token with the wsu:Id <paramref name="id"/> (a new one when empty).</summary>
		internal GPasswordDigestToken(string user, string password, string nonce, string created, string id) {
			User = user ?? string.Empty;
			Password = password ?? string.Empty;
			Nonce = nonce ?? string.Empty;
			Created = created ?? string.Empty;
			m_sId = string.IsNullOrEmpty(id) ? "uuid-" + Guid.NewGuid() : id;
		}

		/// <summary>The token's id.</summary>
		public override string Id => m_sId;
		/// <summary>No keys.</summary>
		public override ReadOnlyCollection<SecurityKey> SecurityKeys => new ReadOnlyCollection<SecurityKey>(new SecurityKey[0]);
		/// <summary>When the token was made.</summary>
		public override DateTime ValidFrom => m_dtEffectiveTime;
		/// <summary>No end of validity.</summary>
		public override DateTime ValidTo => DateTime.MaxValue;

		/// <summary>True when <see cref="Password"/> is the digest of the plain <paramref name="password"/>.</summary>
		public bool ValidatePassword(string password) {
			byte[] nonce;
			try {
				nonce = Convert.FromBase64String(Nonce);
			} catch (FormatException) {
				return false;
			}
			using (SHA1 sha1 = SHA1.Create())
				return Password != string.Empty && Convert.ToBase64String(sha1.ComputeHash(nonce.Concat(Encoding.UTF8.GetBytes(Created + password)).ToArray())) == Password;
		}
	}
}
