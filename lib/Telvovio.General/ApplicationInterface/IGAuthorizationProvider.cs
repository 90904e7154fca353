namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// Sign-in and sessions on the application server: profiles, accounts, sessions and login locks.
	/// </summary>
	public interface IGAuthorizationProvider {
		/// <summary>Names of the database profiles the server offers.</summary>
		string[] GetAvailableProfiles();
		/// <summary>The database description of profile <paramref name="profileName"/>.</summary>
		void GetProfile(string profileName, out GCommon.DatabaseType databaseType, out string database, out string dataSource, out string description, out GCommon.AuthenticationMode authenticationMode, out GCommon.ProviderType providerType, out bool useUnicode, out bool isAzure, out string providerName);
		/// <summary>Stores the database description of profile <paramref name="profileName"/>.</summary>
		void SetProfile(string profileName, GCommon.DatabaseType databaseType, string database, string dataSource, string description, GCommon.AuthenticationMode authenticationMode, GCommon.ProviderType providerType, bool useUnicode, bool isAzure, string providerName);
		/// <summary>Authorizes the process's login; gives the sessions the login may open.</summary>
		GCommon.AuthorizationResult Authorize(out IGSessionInfo[] sessionInfo);
		/// <summary>Opens the process's chosen session.</summary>
		void OpenSession();
		/// <summary>Closes the process's session; <paramref name="keepSession"/> keeps its state on the server.</summary>
		void CloseSession(bool keepSession);
		/// <summary>The web-service account of the process's user: login, covered password, ixsExt and ixsIns.</summary>
		void AuthenticateWebService(out string login, out string pdb, out string ixsExt, out string ixsIns);
		/// <summary>Verifies the login's ticket; gives the ixsIns it belongs to.</summary>
		void VerifyTicket(out string ixsIns);
		/// <summary>Wakes up the database of profile <paramref name="profileName"/>.</summary>
		void WakeUp(string profileName, out string ldb, out string pdb);
		/// <summary>True when <paramref name="sessionInfo"/> is still valid for the application and login.</summary>
		bool VerifySession(IGApplicationInfo applicationInfo, IGLoginInfo loginInfo, IGSessionInfo sessionInfo);
		/// <summary>True when the LDAP directory accepts the login's user and password.</summary>
		bool AuthenticateLdapUser(IGLoginInfo loginInfo);
		/// <summary>True when the user of the profile is locked after wrong logins.</summary>
		bool CheckWrongLoginLock(string profile, string user);
		/// <summary>Records a login attempt of the user of the profile.</summary>
		void SetWrongLoginAttempts(string profile, string user, bool validPassword);
	}
}
