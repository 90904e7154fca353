using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Linq;
using System.Security.Principal;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// Authorization policy of a validated password digest token: adds its claim set and the identity of the user it names.
	/// </summary>
	public class GPasswordDigestAuthorizationPolicy : IAuthorizationPolicy {
		private readonly ClaimSet m_oClaimSet;

		/// <summary>The policy of <paramref name="claimSet"/> (with a Name claim of the user).</summary>
		public GPasswordDigestAuthorizationPolicy(DefaultClaimSet claimSet) {
			m_oClaimSet = claimSet;
		}

		/// <summary>Unique id of the policy.</summary>
		public string Id { get; } = Guid.NewGuid().ToString();
		/// <summary>Issuer of the claim set.</summary>
		public ClaimSet Issuer => m_oClaimSet.Issuer;

		/// <summary>Adds the claim set and the user's identity to <paramref name="evaluationContext"/>.</summary>
		public bool Evaluate(EvaluationContext evaluationContext, ref object state) {
			evaluationContext.AddClaimSet(this, m_oClaimSet);
			string user = m_oClaimSet.FindClaims(ClaimTypes.Name, Rights.PossessProperty).Select(c => c.Resource as string).FirstOrDefault();
			if (user != null)
				evaluationContext.Properties["Identities"] = new List<IIdentity> { new GenericIdentity(user, "PasswordDigest") };
			return true;
		}
	}
}
