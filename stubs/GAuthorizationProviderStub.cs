// Stands in for the application server's authorization provider: profiles and their database descriptions,
// web-service accounts, the sessions of each account, the wrong-login lock, ticket and session checks and the
// LDAP check, all answered from the stand-in's data file (GStubData).
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Telvovio.General.ApplicationClient;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.Stubs {
	/// <summary>Stand-in authorization provider of the application server.</summary>
	public class GAuthorizationProviderStub : IGAuthorizationProvider {
		private readonly GUserProcess m_oProcess;

		private static Assembly ThisAssembly => typeof(GAuthorizationProviderStub).Assembly;

		private string User => m_oProcess.LoginInfo.User.BaseValueTrimmed;

		/// <summary>Creates the provider for a process.</summary>
		public GAuthorizationProviderStub(GUserProcess process) {
			m_oProcess = process;
		}

		/// <summary>Names of the profiles in the data.</summary>
		public string[] GetAvailableProfiles() => GStubData.Use(m_oProcess, d => d.Elements("profile").Select(p => p.Attr("name")).ToArray());

		/// <summary>The database description of a profile.</summary>
		public void GetProfile(string profileName, out GCommon.DatabaseType databaseType, out string database, out string dataSource, out string description, out GCommon.AuthenticationMode authenticationMode, out GCommon.ProviderType providerType, out bool useUnicode, out bool isAzure, out string providerName) {
			XElement p = GStubData.Use(m_oProcess, d => GStubData.FindProfile(d, profileName));
			databaseType = GCommon.ParseEnum(p.Attr("databaseType"), true, GCommon.DatabaseType.Unknown);
			database = p.Attr("database");
			dataSource = p.Attr("dataSource");
			description = p.Attr("description");
			authenticationMode = GCommon.ParseEnum(p.Attr("authenticationMode"), true, GCommon.AuthenticationMode.Windows);
			providerType = GCommon.ParseEnum(p.Attr("providerType"), true, GCommon.ProviderType.Natural);
			useUnicode = (bool?)p.Attribute("useUnicode") ?? false;
			isAzure = (bool?)p.Attribute("isAzure") ?? false;
			providerName = p.Attr("providerName");
		}

		/// <summary>Adds or changes a profile in the data.</summary>
		public void SetProfile(string profileName, GCommon.DatabaseType databaseType, string database, string dataSource, string description, GCommon.AuthenticationMode authenticationMode, GCommon.ProviderType providerType, bool useUnicode, bool isAzure, string providerName) {
			GStubData.Use(m_oProcess, d => {
				XElement p = d.Elements("profile").FirstOrDefault(x => GStubData.Same(x.Attr("name"), profileName));
				if (p == null) {
					d.Add(p = new XElement("profile", new XAttribute("name", profileName)));
				}
				p.SetAttributeValue("databaseType", databaseType);
				p.SetAttributeValue("database", database);
				p.SetAttributeValue("dataSource", dataSource);
				p.SetAttributeValue("description", description);
				p.SetAttributeValue("authenticationMode", authenticationMode);
				p.SetAttributeValue("providerType", providerType);
				p.SetAttributeValue("useUnicode", useUnicode);
				p.SetAttributeValue("isAzure", isAzure);
				p.SetAttributeValue("providerName", providerName);
				return p;
			}, true);
		}

		/// <summary>The sessions of the logged-in account; counts the call in the data's state.</summary>
		public GCommon.AuthorizationResult Authorize(out IGSessionInfo[] sessionInfo) {
			XElement account = null;
			sessionInfo = GStubData.Use(m_oProcess, d => {
				Count(d, "authorized");
				account = GStubData.FindAccount(d, User);
				return account?.Elements("session").Select(ToSessionInfo).ToArray() ?? new IGSessionInfo[0];
			}, true);
			return account == null ? GCommon.AuthorizationResult.BadCredentials : sessionInfo.Length == 0 ? GCommon.AuthorizationResult.Rejected : GCommon.AuthorizationResult.Granted;
		}

		/// <summary>Records an opened session in the data's state.</summary>
		public void OpenSession() => GStubData.Use(m_oProcess, d => Count(d, "opened"), true);

		/// <summary>Records an ended session in the data's state, unless it is kept.</summary>
		public void CloseSession(bool keepSession) => GStubData.Use(m_oProcess, d => keepSession ? 0 : Count(d, "ended"), !keepSession);

		/// <summary>The logged-in account's login, covered password, ixsExt and ixsIns (empty when unknown).</summary>
		public void AuthenticateWebService(out string login, out string pdb, out string ixsExt, out string ixsIns) {
			XElement a = GStubData.Use(m_oProcess, d => GStubData.FindAccount(d, User));
			login = a.Attr("login");
			pdb = a.Attr("password");
			ixsExt = a.Attr("ixsExt");
			ixsIns = a.Attr("ixsIns");
		}

		/// <summary>The ixsIns of the session that the login's ticket names; throws when none does.</summary>
		public void VerifyTicket(out string ixsIns) {
			GTicket ticket = m_oProcess.LoginInfo.Ticket as GTicket;
			XElement s = ticket == null ? null : GStubData.Use(m_oProcess, d => d.Elements("account").Elements("session").FirstOrDefault(x =>
				x.Attr("licAdr") == ticket.Licence?.Trim() && x.Attr("logPorCislo") == Convert.ToString(ticket.LogPorCislo)));
			ixsIns = s?.Attr("ixsIns") ?? throw new GException(23140004, ThisAssembly, m_oProcess.LoginInfo.Ticket?.ToString());
		}

		/// <summary>The login and password database of a profile.</summary>
		public void WakeUp(string profileName, out string ldb, out string pdb) {
			XElement p = GStubData.Use(m_oProcess, d => GStubData.FindProfile(d, profileName));
			ldb = p.Attr("ldb");
			pdb = p.Attr("pdb");
		}

		/// <summary>True when the login's account still has that session.</summary>
		public bool VerifySession(IGApplicationInfo applicationInfo, IGLoginInfo loginInfo, IGSessionInfo sessionInfo) {
			return GStubData.Use(m_oProcess, d => GStubData.FindAccount(d, loginInfo.User.BaseValueTrimmed)?.Elements("session").Any(x =>
				x.Attr("licAdr") == sessionInfo.LicAdr.BaseValueTrimmed && x.Attr("logPorCislo") == Convert.ToString(sessionInfo.LogPorCislo.BaseValue)) ?? false);
		}

		/// <summary>Plain stand-in of the LDAP check: an LDAP account whose ldapPassword is the given password.</summary>
		public bool AuthenticateLdapUser(IGLoginInfo loginInfo) {
			XElement a = GStubData.Use(m_oProcess, d => GStubData.FindAccount(d, loginInfo.User.BaseValueTrimmed));
			return (bool?)a?.Attribute("ldap") == true && a.Attr("ldapPassword") == loginInfo.SecurePassword.Secret;
		}

		/// <summary>True when the wrong logins of the profile and user reached the data's wrongLoginLimit.</summary>
		public bool CheckWrongLoginLock(string profile, string user) {
			return GStubData.Use(m_oProcess, d => {
				int limit = (int?)d.Attribute("wrongLoginLimit") ?? 0;
				return limit > 0 && ((int?)WrongLogin(d, profile, user)?.Attribute("count") ?? 0) >= limit;
			});
		}

		/// <summary>Counts a wrong login of the profile and user, or clears the count after a valid one.</summary>
		public void SetWrongLoginAttempts(string profile, string user, bool validPassword) {
			GStubData.Use(m_oProcess, d => {
				XElement w = WrongLogin(d, profile, user);
				if (validPassword) {
					w?.Remove();
				}
				else {
					if (w == null) {
						d.Add(w = new XElement("wrongLogin", new XAttribute("profile", profile), new XAttribute("user", user)));
					}
					w.SetAttributeValue("count", ((int?)w.Attribute("count") ?? 0) + 1);
				}
				return w;
			}, true);
		}

		private static XElement WrongLogin(XElement data, string profile, string user) {
			return data.Elements("wrongLogin").FirstOrDefault(w => GStubData.Same(w.Attr("profile"), profile) && GStubData.Same(w.Attr("user"), user));
		}

		private static int Count(XElement data, string name) {
			XElement state = data.Element("state");
			if (state == null) {
				data.Add(state = new XElement("state"));
			}
			int n = ((int?)state.Attribute(name) ?? 0) + 1;
			state.SetAttributeValue(name, n);
			return n;
		}

		private static IGSessionInfo ToSessionInfo(XElement s) {
			GSessionInfo info = new GSessionInfo();
			info.IxsFun.DbValue = s.Attr("ixsFun");
			info.LicAdr.DbValue = s.Attr("licAdr");
			info.LogPorCislo.DbValue = (int?)s.Attribute("logPorCislo");
			info.DatLogin.DbValue = (DateTime?)s.Attribute("datLogin");
			info.IxsSu.DbValue = s.Attr("ixsSu");
			info.IxsRef.DbValue = s.Attr("ixsRef");
			info.IxsIns.DbValue = s.Attr("ixsIns");
			info.IxsOrj.DbValue = s.Attr("ixsOrj");
			info.IxsZmp.DbValue = s.Attr("ixsZmp");
			info.VerzeDb.DbValue = (int?)s.Attribute("verzeDb");
			info.SubVerzeDb.DbValue = (int?)s.Attribute("subVerzeDb");
			info.TypAg.DbValue = (int?)s.Attribute("typAg");
			info.TypInst.DbValue = (int?)s.Attribute("typInst");
			info.PrizD.DbValue = (int?)s.Attribute("prizD") ?? 0;
			info.ErrCode.DbValue = (int?)s.Attribute("errCode") ?? 0;
			return info;
		}
	}
}
