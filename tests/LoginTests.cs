/*
 * Runs login and session scenarios over HTTP against a stub application server whose state is kept
 * in etc/stub-data.xml. Each test builds a ServiceStand, which writes a per-phase settings file,
 * removes Auth cache entries and opens a GWcfServiceFactory host on a fresh local port; some tests
 * use ExampleHost for the example service instead. LoginService turns the elements of a Prihlaseni
 * request into SetTicket, OpenSession and EndSession steps and echoes the session's identity as
 * attributes, so a test reads its outcome from one attribute or from a fault code. On Dispose the
 * stand restores its settings and stub data and closes its host, and this keeps the tests
 * independent. The counters from ExampleHost.StubState persist across tests, so they are always
 * compared as differences.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Net.Http;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Telvovio.General.ApplicationInterface;
using Telvovio.General.WcfInterface;
using Xunit;

namespace Telvovio.General.WcfService.Tests {
	/// <summary>Contract of the tests' own login service.</summary>
	[ServiceContract(Namespace = LoginService.Namespace)]
	public interface ILoginService {
		/// <summary>Opens a session as the request says and tells who is signed in.</summary>
		[OperationContract(Name = "Prihlaseni", Action = LoginService.Namespace + "/Prihlaseni", ReplyAction = LoginService.Namespace + "/Prihlaseni-response")]
		XmlElement Prihlaseni(XmlElement requestXml);

		/// <summary>Keeps the data session alive.</summary>
		[OperationContract(Name = "Wake-up", Action = LoginService.Namespace + "/Wake-up", ReplyAction = LoginService.Namespace + "/Wake-up-response")]
		void WakeUp();
	}

	/// <summary>
	/// A service of the tests' own: Prihlaseni sets the ticket of its request's Ticket, the IxsExtRequired flag for
	/// PovinnyIxsExt, opens the session with OpenSession(Login, Heslo), with the login name Uzivatel and no password,
	/// or as configured, and ends it for Konec (as End-session does); it answers with the login, ixsIns, ixsFun,
	/// ixsExt and ticket of the session (the one CreateTicket issues for Vydat).
	/// </summary>
	[Faze("XRGLOG01")]
	public class LoginService : GWcfService, ILoginService {
		/// <summary>Namespace of the contract; the request's is Namespace + ":request".</summary>
		public const string Namespace = "urn:telvovio:xrg:login";

		/// <inheritdoc/>
		public XmlElement Prihlaseni(XmlElement requestXml) {
			// Finds a child element in the request's own namespace and gives its text, or null
			// when that element or the whole request is missing. Vydat, Konec and PovinnyIxsExt
			// matter only by being present, so an empty element counts.
			string Value(string name) => requestXml?[name, requestXml.NamespaceURI]?.InnerText;
			try {
				// Initialize and the Release in finally bracket every step, so a fault thrown by
				// OpenSession still releases.
				Initialize(false);
				// The ticket is set before any OpenSession call, so the session is opened with
				// that ticket. AnonymousSessionsAreCachedUnderTheTicketThatCreateTicketGives
				// relies on this.
				if (Value("Ticket") != null) SetTicket(Value("Ticket"));
				IxsExtRequired = Value("PovinnyIxsExt") != null;
				// Uzivatel sets the user name directly and opens the session without a password.
				// Login with Heslo goes through the credential check. With neither element, the
				// session opens with the configured login.
				if (Value("Uzivatel") != null) {
					UserProcess.LoginInfo.User.DbValue = Value("Uzivatel");
					OpenSession();
				}
				else if (Value("Login") != null) OpenSession(Value("Login"), Value("Heslo"));
				else OpenSession();
				// Konec only sets the flag. The attributes below are still read from the session
				// that has just been opened.
				if (Value("Konec") != null) UserProcess.EndSession = true;
				// The root is Xrg in Namespace + ":response". The ticket is a newly issued one
				// when Vydat is present and the session's current ticket otherwise;
				// ServiceStand.Login reads this attribute by default.
				XElement response = new XElement(XName.Get("Xrg", Namespace + ":response"),
					new XAttribute("user", UserProcess.LoginInfo.User.BaseValueTrimmed),
					new XAttribute("ixsIns", UserProcess.LoginInfo.IxsIns.BaseValueTrimmed),
					new XAttribute("ixsFun", UserProcess.SessionInfo.IxsFun.BaseValueTrimmed),
					new XAttribute("ixsExt", UserProcess.Configuration.IxsExt),
					new XAttribute("ticket", (Value("Vydat") != null ? CreateTicket() : UserProcess.Ticket).ToString()));
				// The XElement is parsed again into an XmlDocument because the contract returns an
				// XmlElement.
				XmlDocument document = new XmlDocument();
				document.LoadXml(response.ToString());
				return document.DocumentElement;
			}
			finally {
				Release();
			}
		}
	}

	/// <summary>The login service in a phase that trusts applications by their credentials header.</summary>
	[Faze("GWSAUT03")]
	public class TrustService : LoginService { }

	/// <summary>
	/// Opens a service class through GWcfServiceFactory on 127.0.0.1 with the example's stand-in settings and settings
	/// of the test's own (etc/&lt;Faze&gt;.cfg), an empty authorization cache and an archive in a fresh folder (a REST
	/// host is only built); the stand-in's data and the settings file are restored on Dispose.
	/// </summary>
	internal sealed class ServiceStand : IDisposable {
		private static readonly string s_sBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
		private static readonly string s_sDataFile = Path.Combine(s_sBaseDirectory, "etc", "stub-data.xml");
		/// <summary>
		/// Only the Stub- and IG lines of the example's configuration are copied into each stand's
		/// settings. This lets every test reach the same stub as the example without taking the
		/// rest of the example's configuration.
		/// </summary>
		private static readonly string[] s_asStubSettings = File.ReadAllLines(Path.Combine(s_sBaseDirectory, "etc", "XRGEXA01.cfg"))
			.Where(l => l.StartsWith("Stub-") || l.StartsWith("IG")).ToArray();
		/// <summary>
		/// Starts at a random number from 40000 to 49999 and is raised with Interlocked once per
		/// stand. Each stand therefore gets its own port, even when stands are created on different
		/// threads.
		/// </summary>
		private static int s_nPort = new Random().Next(40000, 50000);
		private readonly string m_sSettingsFile;
		private readonly string m_sSettings;
		/// <summary>
		/// Snapshot of the stub data taken when the stand is created. Dispose writes it back, so
		/// ChangeData and records the stub writes (such as wrongLogin) don't carry over into later
		/// tests.
		/// </summary>
		private readonly string m_sData = File.ReadAllText(s_sDataFile);
		private readonly HttpClient m_oClient = new HttpClient();
		private readonly ServiceHostBase m_oHost;

		/// <summary>Base address of the service.</summary>
		public readonly string Url = "http://127.0.0.1:" + System.Threading.Interlocked.Increment(ref s_nPort) + "/login.svc";
		/// <summary>Folder of the archive.</summary>
		public readonly string ArchivePath = Path.Combine(Path.GetTempPath(), "xrg-archive-" + Guid.NewGuid().ToString("N"));

		public ServiceStand(Type service, params string[] settings) : this(new GWcfServiceFactory(), service, settings) { }

		public ServiceStand(GWcfServiceFactory factory, Type service, params string[] settings) {
			// The phase picks the settings file: etc/XRGLOG01.cfg for LoginService and
			// etc/GWSAUT03.cfg for TrustService. A type without FazeAttribute makes the cast give
			// null, and this line then throws NullReferenceException.
			string faze = ((FazeAttribute)Attribute.GetCustomAttribute(service, typeof(FazeAttribute))).Faze;
			m_sSettingsFile = Path.Combine(s_sBaseDirectory, "etc", faze + ".cfg");
			// An existing file is kept in memory so that Dispose can restore it. Null means no
			// file existed, and Dispose deletes the one written here.
			m_sSettings = File.Exists(m_sSettingsFile) ? File.ReadAllText(m_sSettingsFile) : null;
			Directory.CreateDirectory(ArchivePath);
			// Lines are written in this order: the section header, the archive folder, the stub
			// lines, then the test's own settings. For example, Sql adds Authentication-type=Sql,
			// Request-security=false and so on after the Stub- lines.
			File.WriteAllLines(m_sSettingsFile, new[] { "[MainConfigGroup]", "Archive-path=" + ArchivePath }.Concat(s_asStubSettings).Concat(settings));
			// Removes every entry of the process-wide MemoryCache whose key starts with Auth, so a
			// session authorized under an earlier test can't be reused here.
			foreach (string key in MemoryCache.Default.Select(i => i.Key).Where(k => k.StartsWith("Auth")).ToArray()) MemoryCache.Default.Remove(key);
			m_oHost = factory.CreateServiceHost(service.FullName, new[] { new Uri(Url) });
			// A host without endpoints is not opened. With Rest-mode=true, which is checked only
			// as that exact string, the host is only built, so that tests can inspect
			// Host.Description.
			if (m_oHost.Description.Endpoints.Count > 0 && !settings.Contains("Rest-mode=true")) m_oHost.Open();
		}

		/// <summary>The host, opened when it has endpoints.</summary>
		public ServiceHostBase Host => m_oHost;

		/// <summary>The stand-in's data.</summary>
		public static XElement Data() => XDocument.Load(s_sDataFile).Root;

		/// <summary>Changes the stand-in's data (restored on Dispose).</summary>
		public static void ChangeData(Action<XElement> change) {
			// Loads, changes and saves the whole file in one step. Dispose later restores the
			// constructor's snapshot, not the state before this call.
			XDocument data = XDocument.Load(s_sDataFile);
			change(data.Root);
			data.Save(s_sDataFile);
		}

		/// <summary>Posts a SOAP 1.1 call and returns the first element of the body (the response or the fault).</summary>
		public XElement Call(string ns, string operation, string requestXml, out HttpStatusCode status, string header = "", string query = "") {
			// The query is appended after the service path, as in Url + "?profile=JINY". The
			// header text is passed on as given.
			return ExampleHost.Call(m_oClient, Url + query, ns, operation, requestXml, out status, header);
		}

		/// <summary>
		/// Calls Prihlaseni with the root's attributes and the request's elements ("Login=demo;Heslo=x"); gives the
		/// fault's error code, or the response's attribute <paramref name="answer"/>.
		/// </summary>
		public string Login(string elements, string rootAttributes = "", string answer = "ticket", string header = "") {
			// Builds one child per ';'-separated item and splits each item at its first '=' only,
			// so "Login=demo;Heslo=x" gives <Login>demo</Login><Heslo>x</Heslo>. An item without
			// '=', such as Vydat, gives an empty element through ElementAtOrDefault. An empty
			// string gives no children, and values are inserted without escaping.
			string request = $"<Xrg xmlns=\"{LoginService.Namespace}:request\" {rootAttributes}>" + string.Concat(elements.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(e => e.Split(new[] { '=' }, 2)).Select(p => $"<{p[0]}>{p.ElementAtOrDefault(1)}</{p[0]}>")) + "</Xrg>";
			XElement body = Call(LoginService.Namespace, "Prihlaseni", request, out HttpStatusCode status, header);
			// A fault code takes precedence. Otherwise exactly one descendant named Xrg must
			// exist, and a missing attribute gives null through the string cast.
			return Code(body) ?? (string)body.Descendants().Single(e => e.Name.LocalName == "Xrg").Attribute(answer);
		}

		/// <summary>The error code of a fault (null for a response that is none).</summary>
		public static string Code(XElement body) => (string)body.Descendants(ExampleHost.Chyba + "Kod").FirstOrDefault();

		public void Dispose() {
			// Only an opened host is closed. Hosts in Rest mode and hosts without endpoints were
			// never opened.
			if (m_oHost.State == CommunicationState.Opened) m_oHost.Close();
			m_oClient.Dispose();
			// Restores the settings file exactly as it was, or deletes it when none existed, and
			// then restores the stub data snapshot.
			if (m_sSettings == null) File.Delete(m_sSettingsFile);
			else File.WriteAllText(m_sSettingsFile, m_sSettings);
			File.WriteAllText(s_sDataFile, m_sData);
		}
	}

	/// <summary>
	/// Logins, profiles, sessions and their cache, over HTTP against the stand-in application server: the example
	/// service for what it shows, else the tests' own LoginService (SQL logins with Request-security off, because
	/// Mono has no WS-Security over the transport).
	/// </summary>
	public class LoginTests {
		/// <summary>
		/// The login and password the stub accepts. The first row of LoginIsChecked... shows them
		/// answered with user demo.
		/// </summary>
		private const string SqlLogin = "Login=demo;Heslo=Demo.1234";
		/// <summary>
		/// The ticket that CreateTicket issues for an anonymous session with these settings.
		/// </summary>
		private const string AnonymousTicket = "LIC-0001|1001|2024-01-02T08:00:00";
		private static readonly string[] Sql = { "Authentication-type=Sql", "Request-security=false", "Default-profile=DEMO", "Ixs-ext=DEMOEXT00001" };
		private static readonly string[] Anonymous = { "Authentication-type=Anonymous", "Default-profile=DEMO", "Ixs-ext=ANONEXT00001" };

		private static string[] With(string[] settings, params string[] more) => settings.Concat(more).ToArray();

		// Cena-polozek of the example: the fault's code, else the response's ixsExt.
		private static string Price(ExampleHost host, string rootAttributes = "", string query = "") {
			// Posts a Cena-polozek request for two of item A-100 to the example host.
			// rootAttributes goes onto the Xrg root, and query goes after the URL.
			XElement body = host.Call("Cena-polozek", $"<Xrg xmlns=\"urn:telvovio:xrg:example:cena-polozek:request\" {rootAttributes}><Polozka><Kod>A-100</Kod><Mnozstvi>2</Mnozstvi></Polozka></Xrg>", out HttpStatusCode status, query: query);
			return ServiceStand.Code(body) ?? (string)body.Descendants().First(e => e.Name.LocalName == "Xrg").Attribute("ixsExt");
		}

		/// <summary>
		/// A default of DEMO with ?profile=demo succeeds, so the match ignores case. With no
		/// default, ?profile=DEMO succeeds, while a missing profile and ?profile=JINY each fail
		/// with their own code, and DEMO with ?profile=JINY fails with a third.
		/// </summary>
		[Theory]
		[InlineData("DEMO", "?profile=demo", "ANONEXT00001")]
		[InlineData("", "?profile=DEMO", "ANONEXT00001")]
		[InlineData("DEMO", "?profile=JINY", "23200011")]
		[InlineData("", "", "23200012")]
		[InlineData("", "?profile=JINY", "23200013")]
		public void ProfileComesFromTheSettingOrTheUrlQuery(string defaultProfile, string query, string expected) {
			using (ExampleHost host = new ExampleHost("Default-profile=" + defaultProfile)) {
				Assert.Equal(expected, Price(host, query: query));
			}
		}

		/// <summary>
		/// A wrong password and an unknown login give the same code. Uzivatel without a password is
		/// refused under Sql, and an empty login and an empty password each have their own code.
		/// Ldap fails here, and None opens the anonymous session without any check.
		/// </summary>
		[Theory]
		[InlineData("Sql", SqlLogin, "demo")]
		[InlineData("Sql", "Login=demo;Heslo=Hj83NXRraGlu", "23200015")]
		[InlineData("Sql", "Login=nikdo;Heslo=Demo.1234", "23200015")]
		[InlineData("Sql", "Uzivatel=demo", "23200016")]
		[InlineData("Sql", "Login=;Heslo=Demo.1234", "23200017")]
		[InlineData("Sql", "Login=demo;Heslo=", "23200018")]
		[InlineData("Ldap", "Login=demo;Heslo=Ldap.1234", "23200142")]
		[InlineData("None", "", "anonymous")]
		public void LoginIsCheckedByTheStandInAgainstTheUncoveredStoredPassword(string authenticationType, string request, string expected) {
			// Skip(1) drops Sql's own Authentication-type, so the row's type is the only one
			// written.
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), With(Sql.Skip(1).ToArray(), "Authentication-type=" + authenticationType))) {
				Assert.Equal(expected, stand.Login(request, answer: "user"));
			}
		}

		/// <summary>
		/// With Ixs-ext set, a bare login demo is sent as ANONEXT00001\demo, which the stub refuses
		/// and records as the wrong login's user. A login that already carries a prefix is accepted
		/// as it is. An empty Ixs-ext fails with no wrongLogin record.
		/// </summary>
		[Theory]
		[InlineData("ANONEXT00001", "demo", "23200015", "ANONEXT00001\\demo")]
		[InlineData("ANONEXT00001", "DEMOEXT00001\\demo", "demo", null)]
		[InlineData("", "demo", "23200021", null)]
		public void OpenSessionPrefixesTheLoginWithTheConfiguredIxsExt(string ixsExt, string login, string expected, string wrongLoginUser) {
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), "Authentication-type=Anonymous", "Default-profile=DEMO", "Ixs-ext=" + ixsExt)) {
				Assert.Equal(expected, stand.Login($"Login={login};Heslo=Demo.1234", answer: "user"));
				Assert.Equal(wrongLoginUser, (string)ServiceStand.Data().Element("wrongLogin")?.Attribute("user"));
			}
		}

		[Fact]
		public void WrongLoginsAreCountedUntilTheStandInsLimitLocksTheLogin() {
			// The stub's counter is traced: two wrong passwords give a count of 2, and the right
			// one removes the record. Three more wrong passwords give a count of 3, after which
			// even the right password is refused with another code and the count stays at 3.
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), Sql)) {
				string Login(string password) => stand.Login("Login=demo;Heslo=" + password, answer: "user");
				string WrongLogins() => (string)ServiceStand.Data().Element("wrongLogin")?.Attribute("count");
				Assert.Equal("23200015", Login("x"));
				Assert.Equal("23200015", Login("x"));
				Assert.Equal("2", WrongLogins());
				Assert.Equal("demo", Login("Demo.1234"));
				Assert.Null(WrongLogins());
				for (int i = 0; i < 3; i++) {
					Assert.Equal("23200015", Login("x"));
				}
				Assert.Equal("23200153", Login("Demo.1234"));
				Assert.Equal("3", WrongLogins());
			}
		}

		[Fact]
		public void IxsFunChoosesTheSessionAndIxsExtOfSqlLoginsMustBeTheAccounts() {
			// The same ixsFun login is made twice and answers ADMIN both times, and an unknown
			// ixsFun is refused. Under Sql the requested ixsExt must equal the account's, so
			// DEMOEXT00001 passes and ANONEXT00001 is refused.
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), Sql)) {
				Assert.Equal("ADMIN", stand.Login(SqlLogin, "ixsFun=\"ADMIN\"", "ixsFun"));
				Assert.Equal("ADMIN", stand.Login(SqlLogin, "ixsFun=\"ADMIN\"", "ixsFun"));
				Assert.Equal("23200119", stand.Login(SqlLogin, "ixsFun=\"NEZNAMA\""));
				Assert.Equal("DEMOEXT00001", stand.Login(SqlLogin, "ixsExt=\"DEMOEXT00001\"", "ixsExt"));
				Assert.Equal("23200026", stand.Login(SqlLogin, "ixsExt=\"ANONEXT00001\""));
			}
		}

		[Fact]
		public void IxsExtOfOtherLoginsIsLookedUpAndTakesTheArchiveIntoItsFolder() {
			using (ExampleHost host = new ExampleHost()) {
				// An unknown ixsExt faults, and its request and fault are archived in the archive
				// root. A known ixsExt whose folder exists under the archive receives that call's
				// request and response.
				string folder = Directory.CreateDirectory(Path.Combine(host.ArchivePath, "DEMOEXT00001")).FullName;
				Assert.Equal("23200129", Price(host, "ixsExt=\"NEZNAMY\""));
				Assert.Equal("DEMOEXT00001", Price(host, "ixsExt=\"DEMOEXT00001\""));
				// In the dot-split full path, index 5 is the kind:
				// XRGEXA01.Cena-polozek.NNNNNN.NNNNNN.NNN.Request.json gives Request. This holds
				// only when the temporary folder's path contains no dots.
				Assert.Equal(new[] { "Request", "Response" }, Directory.GetFiles(folder).Select(f => f.Split('.')[5]).OrderBy(t => t));
				Assert.Equal(new[] { "Fault", "Request" }, Directory.GetFiles(host.ArchivePath).Select(f => f.Split('.')[5]).OrderBy(t => t));
			}
		}

		[Fact]
		public void RequiredIxsExtIsObtainedFromTheAccountOrRefused() {
			// PovinnyIxsExt sets IxsExtRequired. Without an Ixs-ext setting, the value comes from
			// the account's ixsExt attribute in the stub data, and once that attribute is removed
			// the login is refused.
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), "Authentication-type=Anonymous", "Default-profile=DEMO")) {
				Assert.Equal("ANONEXT00001", stand.Login("PovinnyIxsExt", answer: "ixsExt"));
				ServiceStand.ChangeData(d => d.Element("account").Attribute("ixsExt").Remove());
				Assert.Equal("23200025", stand.Login("PovinnyIxsExt"));
			}
		}

		/// <summary>
		/// Counts the stub's authorizations and ends across two identical logins. With the cache
		/// on, or with the lockdown setting, the second login isn't authorized again and nothing
		/// ends. With the cache off, or with Always-end-session, both logins authorize and both
		/// sessions end. With the cache off and Vydat, both authorize but neither ends.
		/// </summary>
		[Theory]
		[InlineData("Auth-cache=true", "", 1, 0)]
		[InlineData("Auth-cache-lockdown=5", "", 1, 0)]
		[InlineData("Auth-cache=false", "", 2, 2)]
		[InlineData("Always-end-session=true", "", 2, 2)]
		[InlineData("Auth-cache=false", ";Vydat", 2, 0)]
		public void SecondLoginIsAuthorizedFromTheCacheUnlessItIsOffOrSessionsEnd(string setting, string request, int authorized, int ended) {
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), With(Sql, setting))) {
				int authorizedBefore = ExampleHost.StubState("authorized"), endedBefore = ExampleHost.StubState("ended");
				// Both logins answer the same ticket, whichever way the session was obtained.
				Assert.Equal("LIC-0001|1002|2024-01-02T09:00:00", stand.Login(SqlLogin + request));
				Assert.Equal("LIC-0001|1002|2024-01-02T09:00:00", stand.Login(SqlLogin + request));
				Assert.Equal(authorized, ExampleHost.StubState("authorized") - authorizedBefore);
				Assert.Equal(ended, ExampleHost.StubState("ended") - endedBefore);
			}
		}

		[Fact]
		public void EndingTheSessionDropsItFromTheCache() {
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), Sql)) {
				// The first login fills the cache. Ending the session counts one end, and the next
				// identical login must be authorized again, so an ended session isn't reused.
				stand.Login(SqlLogin);
				int authorized = ExampleHost.StubState("authorized"), ended = ExampleHost.StubState("ended");
				stand.Login(SqlLogin + ";Konec");
				Assert.Equal(ended + 1, ExampleHost.StubState("ended"));
				stand.Login(SqlLogin);
				Assert.Equal(authorized + 1, ExampleHost.StubState("authorized"));
			}
		}

		[Theory]
		[InlineData("Ticket=x", "23200130")]
		[InlineData("Ticket=LIC-0001|1003|", "INS-ADMIN")]
		[InlineData("Ticket=LIC-0009|1|", "23140004")]
		public void SetTicketGivesIxsInsThroughTheStandInsTicketCheck(string request, string expected) {
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), Anonymous)) {
				Assert.Equal(expected, stand.Login(request, answer: "ixsIns"));
			}
		}

		[Fact]
		public void AnonymousSessionsAreCachedUnderTheTicketThatCreateTicketGives() {
			using (ServiceStand stand = new ServiceStand(typeof(LoginService), Anonymous)) {
				// Vydat authorizes and issues the ticket, and an empty request authorizes again,
				// giving +2. Logging in with that ticket, and again with Konec, reuses the cached
				// session, so the count stays at +2. After Konec has dropped it, the same ticket
				// must be authorized anew, giving +3.
				int authorized = ExampleHost.StubState("authorized");
				Assert.Equal(AnonymousTicket, stand.Login("Vydat"));
				stand.Login("");
				Assert.Equal(authorized + 2, ExampleHost.StubState("authorized"));
				stand.Login("Ticket=" + AnonymousTicket);
				stand.Login("Ticket=" + AnonymousTicket + ";Konec");
				Assert.Equal(authorized + 2, ExampleHost.StubState("authorized"));
				stand.Login("Ticket=" + AnonymousTicket);
				Assert.Equal(authorized + 3, ExampleHost.StubState("authorized"));
			}
		}

		[Fact]
		public void TrustPhasesCheckTheApplicationsCredentialsHeader() {
			// The GWSAUT03 phase of TrustService needs the Credentials header for Prihlaseni: a
			// call without it is refused, the token 123456 is accepted and 654321 is refused.
			string Credentials(string token) => $"<Credentials xmlns=\"urn:telvovio:xrg:credentials\"><User>demo-app</User><Token>{token}</Token></Credentials>";
			using (ServiceStand stand = new ServiceStand(typeof(TrustService), Anonymous)) {
				Assert.Equal("23200151", stand.Login(""));
				// Wake-up with a null body and no header still answers 200 without a fault.
				Assert.Null(ServiceStand.Code(stand.Call(LoginService.Namespace, "Wake-up", null, out HttpStatusCode status)));
				Assert.Equal(HttpStatusCode.OK, status);
				Assert.Equal("anonymous", stand.Login("", answer: "user", header: Credentials("123456")));
				Assert.Equal("23200149", stand.Login("", header: Credentials("654321")));
			}
		}

		// Adds what the example's App.config gives its host (serviceMetadata httpGetEnabled), which the tests' process lacks.
		private class MetadataFactory : GWcfServiceFactory {
			/// <summary>
			/// The metadata behavior is added to the description before ServiceStand opens the
			/// host, because a WCF description can't be changed once the host is open.
			/// </summary>
			protected override ServiceHost OnCreateServiceHost(Type serviceType, Uri[] baseAddresses) {
				ServiceHost host = base.OnCreateServiceHost(serviceType, baseAddresses);
				host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true });
				return host;
			}
		}

		[Fact]
		public void ForcedSecureConnectionRefusesPlainHttpAndLeavesRestWithoutHttpEndpoint() {
			// With Force-secure-connection, a SOAP call over plain HTTP is refused with a fault
			// code.
			using (ServiceStand stand = new ServiceStand(new MetadataFactory(), typeof(Telvovio.Xrg.Example.XrgExample), With(Anonymous, "Force-secure-connection=true"))) {
				Assert.Equal("23200155", ServiceStand.Code(stand.Call(ExampleHost.Service.NamespaceName, "Wake-up", null, out HttpStatusCode status)));
			}
			foreach (bool force in new[] { false, true }) {
				using (ServiceStand stand = new ServiceStand(typeof(Telvovio.Xrg.Example.XrgExample), "Rest-mode=true", "Authentication-type=None", "Force-secure-connection=" + force)) {
					// In Rest mode the host is only built, and the flag leaves it with no
					// endpoint, compared with one endpoint without the flag.
					Assert.Equal(force ? 0 : 1, stand.Host.Description.Endpoints.Count);
				}
			}
		}
	

		[Fact]
		public void SoapDigestTokensAreReadAndAuthenticatedAndPlainTokensGoToTheValidator() {
			const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
			const string Profile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0";
			// The nonce is the 16 bytes of a new Guid in Base64, and created is the current UTC
			// time to the second. The digest is Base64(SHA-1(nonce bytes + UTF-8 of created and
			// password)), the PasswordDigest form of the WS-Security username token.
			string nonce = Convert.ToBase64String(Guid.NewGuid().ToByteArray()), created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			string digest;
			using (SHA1 sha1 = SHA1.Create())
				digest = Convert.ToBase64String(sha1.ComputeHash(Convert.FromBase64String(nonce).Concat(Encoding.UTF8.GetBytes(created + "Demo.1234")).ToArray()));
			// Builds a wsse:UsernameToken whose password type follows '#' in the profile URI. Only
			// the digest form carries Nonce and Created.
			string Token(string type, string password) => $"<wsse:UsernameToken xmlns:wsse=\"{Wsse}\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" wsu:Id=\"t1\">"
				+ $"<wsse:Username>demo</wsse:Username><wsse:Password Type=\"{Profile}#{type}\">{password}</wsse:Password>"
				+ (type == "PasswordDigest" ? $"<wsse:Nonce>{nonce}</wsse:Nonce><wsu:Created>{created}</wsu:Created>" : "") + "</wsse:UsernameToken>";
			GPasswordDigestCredentials credentials = new GPasswordDigestCredentials();
			// the runtime works on a clone, which keeps the configured settings
			credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
			Assert.Equal(X509CertificateValidationMode.None, Assert.IsType<GPasswordDigestCredentials>(credentials.Clone()).ClientCertificate.Authentication.CertificateValidationMode);
			// The serializer of the manager reads the raw token XML, and the digest form comes
			// back as GPasswordDigestToken. Its ValidatePassword accepts the right password and
			// refuses it with one extra character.
			SecurityTokenManager manager = credentials.CreateSecurityTokenManager();
			SecurityTokenSerializer serializer = manager.CreateSecurityTokenSerializer(MessageSecurityVersion.Default.SecurityTokenVersion);

			GPasswordDigestToken token = Assert.IsType<GPasswordDigestToken>(serializer.ReadToken(XmlReader.Create(new StringReader(Token("PasswordDigest", digest))), null));
			Assert.True(token.ValidatePassword("Demo.1234"));
			Assert.False(token.ValidatePassword("Demo.12345"));
			// The authenticator for GPasswordDigestToken.TokenType returns a single policy, whose
			// claim sets hold demo as the Name claim.
			SecurityTokenAuthenticator authenticator = manager.CreateSecurityTokenAuthenticator(new RecipientServiceModelSecurityTokenRequirement { TokenType = GPasswordDigestToken.TokenType }, out SecurityTokenResolver resolver);
			IAuthorizationPolicy policy = Assert.IsType<GPasswordDigestAuthorizationPolicy>(authenticator.ValidateToken(token).Single());
			AuthorizationContext context = AuthorizationContext.CreateDefaultAuthorizationContext(new[] { policy });
			Assert.Equal("demo", context.ClaimSets.SelectMany(c => c.FindClaims(ClaimTypes.Name, Rights.PossessProperty)).Single().Resource);

			// A PasswordText token takes the framework's UserNameSecurityToken path instead, and
			// its name and password go to GUserNamePasswordValidator, which must not throw for the
			// right password.
			UserNameSecurityToken plain = Assert.IsType<UserNameSecurityToken>(serializer.ReadToken(XmlReader.Create(new StringReader(Token("PasswordText", "Demo.1234"))), null));
			Assert.Equal(new[] { "demo", "Demo.1234" }, new[] { plain.UserName, plain.Password });
			Assert.IsType<GUserNamePasswordValidator>(credentials.UserNameAuthentication.CustomUserNamePasswordValidator).Validate(plain.UserName, plain.Password);
		}
	}
}
