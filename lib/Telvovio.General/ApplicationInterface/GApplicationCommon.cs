using System.Reflection;

namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// Setting names (as the settings file spells them) and helpers shared by applications.
	/// </summary>
	public static class GApplicationCommon {
		private static Assembly ThisAssembly => typeof(GApplicationCommon).Assembly;

		/// <summary>Setting: authentication type of the service.</summary>
		public const string AuthenticationType = "Authentication-type";
		/// <summary>Setting: database profile used when the request names none.</summary>
		public const string DefaultProfile = "Default-profile";
		/// <summary>Setting: cache authorizations.</summary>
		public const string AuthCache = "Auth-cache";
		/// <summary>Setting: minutes a cached authorization lives.</summary>
		public const string AuthCacheExpiration = "Auth-cache-expiration";
		/// <summary>Setting: seconds a session being authorized stays locked.</summary>
		public const string AuthCacheLockdown = "Auth-cache-lockdown";
		/// <summary>Setting: end the session after each call.</summary>
		public const string AlwaysEndSession = "Always-end-session";
		/// <summary>Setting: validate requests against their schema.</summary>
		public const string ValidateRequest = "Validate-request";
		/// <summary>Setting: validate responses against their schema.</summary>
		public const string ValidateResponse = "Validate-response";
		/// <summary>Setting: trust applications by a credentials header.</summary>
		public const string AuthServiceTrust = "Auth-service-trust";
		/// <summary>Setting: service mode (1-4).</summary>
		public const string DefaultRezim = "Default-rezim";
		/// <summary>Setting: external system id.</summary>
		public const string IxsExt = "Ixs-ext";
		/// <summary>Setting: directory of the schemas.</summary>
		public const string SchemaPath = "Schema-path";
		/// <summary>Setting: require a secure connection.</summary>
		public const string CheckSecureConnection = "Check-secure-connection";
		/// <summary>Setting: largest message size.</summary>
		public const string MaxMessageSize = "Max-message-size";
		/// <summary>Setting: directory of temporary files.</summary>
		public const string TempPath = "Temp-path";
		/// <summary>Setting: write elements of null values.</summary>
		public const string DumpNullElements = "Dump-null-elements";
		/// <summary>Setting: leave out empty tables.</summary>
		public const string SkipEmptyTables = "Skip-empty-tables";
		/// <summary>Setting: report a missing record as such.</summary>
		public const string UseRecordNotFound = "Use-record-not-found";
		/// <summary>Query-string key of the endpoint URL that selects the profile.</summary>
		public const string ProfileQueryString = "profile";
		/// <summary>Setting naming the class of a service's logic (for GUserProcess.CreateObject).</summary>
		public const string ProcessInterfaceSerializationName = "Service-logic";

		/// <summary>
		/// Throws the error of a refused authorization <paramref name="result"/>, with <paramref name="text"/> and the
		/// error code of <paramref name="sessionInfo"/> (if any). Granted and Success return without throwing.
		/// </summary>
		public static void ThrowPostAuthorizationException(GCommon.AuthorizationResult result, IGSessionInfo sessionInfo, string text) {
			string errCode = sessionInfo == null || sessionInfo.ErrCode.IsNull ? string.Empty : sessionInfo.ErrCode.ToString();
			switch (result) {
				case GCommon.AuthorizationResult.BadCredentials:
					throw new GException(23120004, ThisAssembly, text, errCode);
				case GCommon.AuthorizationResult.Rejected:
					throw new GException(23120005, ThisAssembly, text, errCode);
			}
		}
	}
}
