using System;
using System.Collections;
using System.Reflection;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.ApplicationClient {
	/// <summary>
	/// The work of one application process with the application server: initialization and settings, sign-in and
	/// session, the server's objects and the log. A derived class supplies the application info and the sign-in.
	/// </summary>
	public abstract class GUserProcess : IGObject {
		private const string m_csExceptionStackTrace = "Exception-stack-trace";
		private const string m_csMainConfigGroup = "MainConfigGroup";
		private static readonly IGLogger m_coLogger = GLogManager.CurrentClassLogger();

		private IGApplicationInfo m_oApplicationInfo;
		private GConfiguration m_oConfiguration;
		private GLoginInfo m_oLoginInfo;
		private IGSessionInfo m_oSessionInfo;
		private IGAuthorizationProvider m_oAuthorizationProvider;
		private IGCoreServerLogic m_oCoreServerLogic;
		private General.GCommon.AuthenticationType m_eAuthenticationType;
		private bool m_bIsInitialized;
		private bool m_bIsAuthorized;

		private static Assembly ThisAssembly => typeof(GUserProcess).Assembly;

		/// <summary>A process of an application of type <paramref name="applicationType"/>.</summary>
		protected GUserProcess(General.GCommon.ApplicationType applicationType) {
			ApplicationType = applicationType;
		}

		/// <summary>Type of the application.</summary>
		protected General.GCommon.ApplicationType ApplicationType { get; }
		/// <summary>True once Initialize has run (until Release).</summary>
		public bool IsInitialized => m_bIsInitialized;
		/// <summary>True while a session is open.</summary>
		public bool IsAuthorized => m_bIsAuthorized;
		/// <summary>True to add stack traces to error texts (setting Exception-stack-trace overrides it at Initialize).</summary>
		public bool ExceptionStackTrace { get; set; }
		/// <summary>The application info (set by Initialize).</summary>
		public IGApplicationInfo ApplicationInfo => m_oApplicationInfo;
		/// <summary>The settings (set by Initialize).</summary>
		public GConfiguration Configuration => m_oConfiguration;
		/// <summary>How callers are authenticated (setting Authentication-type; None when empty).</summary>
		public General.GCommon.AuthenticationType AuthenticationType => m_eAuthenticationType;
		/// <summary>The login of the process.</summary>
		public GLoginInfo LoginInfo => m_oLoginInfo ?? (m_oLoginInfo = new GLoginInfo());
		/// <summary>The open session, or null.</summary>
		public IGSessionInfo SessionInfo => m_oSessionInfo;

		/// <summary>A ticket of the open session (null without one).</summary>
		public IGTicket Ticket => !IsAuthorized || SessionInfo == null ? null : new GTicket {
			Licence = SessionInfo.LicAdr.BaseValueTrimmed,
			LogPorCislo = SessionInfo.LogPorCislo.BaseValue,
			DatumPrihlaseni = SessionInfo.DatLogin.BaseValue
		};

		/// <summary>The authorization provider, got through GetAuthorizationProvider until released.</summary>
		protected IGAuthorizationProvider AuthorizationProvider => m_oAuthorizationProvider ?? (m_oAuthorizationProvider = GetAuthorizationProvider());

		/// <summary>The core logic of the application server (the class the setting IGCoreServerLogic names).</summary>
		protected IGCoreServerLogic CoreServerLogic => m_oCoreServerLogic ?? (m_oCoreServerLogic = (IGCoreServerLogic)CreateObject(typeof(IGCoreServerLogic)));

		/// <summary>Reads the application info and the settings; does nothing when already initialized.</summary>
		public void Initialize() {
			if (IsInitialized)
				return;
			m_oApplicationInfo = OnCreateApplicationInfo();
			m_oConfiguration = new GConfiguration(OnLoadConfiguration(ApplicationInfo));
			ExceptionStackTrace = Configuration.GetParameter(m_csExceptionStackTrace, ExceptionStackTrace);
			string authenticationType = Configuration.GetParameter(GApplicationCommon.AuthenticationType);
			m_eAuthenticationType = authenticationType == string.Empty ? General.GCommon.AuthenticationType.None : General.GCommon.GetAuthenticationType(authenticationType.ToUpperFirstLetter());
			m_bIsInitialized = true;
		}

		/// <summary>Signs in and opens a session (OnAuthorize).</summary>
		public void OpenSession() {
			if (!IsInitialized)
				throw new GException(23120006, ThisAssembly);
			OnAuthorize();
		}

		/// <summary>Closes the open session (OnCloseSession), then OnRelease; the next call starts anew.</summary>
		public void Release() {
			try {
				if (IsAuthorized)
					OnCloseSession();
			} finally {
				try {
					OnRelease();
				} finally {
					m_oApplicationInfo = null;
					m_oConfiguration = null;
					m_oLoginInfo = null;
					m_oSessionInfo = null;
					m_oAuthorizationProvider = null;
					m_oCoreServerLogic = null;
					m_eAuthenticationType = General.GCommon.AuthenticationType.None;
					m_bIsInitialized = m_bIsAuthorized = false;
				}
			}
		}

		/// <summary>Creates the server object for <paramref name="type"/>: for an interface the class the setting of its simple name names, else the type itself.</summary>
		public object CreateObject(Type type) => CreateObject(type != null && type.IsInterface ? type.Name : null, type);

		/// <summary>
		/// Creates the class that setting <paramref name="name"/> names ("Namespace.Class, Assembly"), or <paramref name="type"/>
		/// when the setting is missing; a constructor taking the process gets it, else the parameterless one is used.
		/// </summary>
		public object CreateObject(string name, Type type) {
			if (type == null)
				throw new GArgumentNullException(23120001, nameof(type));
			try {
				string className = name == null ? string.Empty : Configuration?.GetParameter(name) ?? string.Empty;
				Type classType = className == string.Empty ? type : Type.GetType(className, true);
				if (classType.IsInterface || classType.IsAbstract)
					throw new GException(23120007, ThisAssembly, name ?? type.FullName);
				ConstructorInfo constructor = classType.GetConstructor(new[] { typeof(GUserProcess) });
				return constructor != null ? constructor.Invoke(new object[] { this }) : Activator.CreateInstance(classType);
			} catch (Exception e) when (!(e is GException)) {
				throw new GException(23120008, ThisAssembly, e, name ?? type.FullName);
			}
		}

		/// <summary>Writes <paramref name="exception"/> to the log, as an error or as information.</summary>
		public void WriteToLog(Exception exception, bool isError) {
			if (exception is GException gException)
				WriteToLog(gException, isError, ExceptionStackTrace);
			else
				WriteToLog(exception?.ToString(), isError);
		}

		/// <summary>Writes <paramref name="exception"/> to the log, as an error or as information, with or without its stack trace.</summary>
		public void WriteToLog(GException exception, bool isError, bool stackTrace) {
			WriteToLog(exception == null ? null : stackTrace ? exception.LongMessage + Environment.NewLine + exception.StackTrace : exception.LongMessage, isError);
		}

		/// <summary>The long message of <paramref name="exception"/>, with its stack trace when ExceptionStackTrace is on.</summary>
		public string GetExceptionDetailedText(GException exception) {
			return ExceptionStackTrace ? exception.LongMessage + Environment.NewLine + exception.StackTrace : exception.LongMessage;
		}

		/// <summary>Sets the open session.</summary>
		protected void SetSessionInfo(IGSessionInfo sessionInfo) {
			m_oSessionInfo = sessionInfo;
		}

		/// <summary>Marks the session open or closed.</summary>
		protected void SetIsAuthorizedFlag(bool isAuthorized) {
			m_bIsAuthorized = isAuthorized;
		}

		/// <summary>Drops the authorization provider; the next use gets a new one.</summary>
		protected void ReleaseAuthorizationProvider() {
			m_oAuthorizationProvider = null;
		}

		/// <summary>Drops the server objects kept for the session.</summary>
		protected void ReleaseCachedSessionItems() {
			m_oCoreServerLogic = null;
		}

		/// <summary>The Windows login of the process ("domain\user").</summary>
		protected string GetWindowsLogin() => Environment.UserDomainName + "\\" + Environment.UserName;

		/// <summary>The name of the computer.</summary>
		protected string GetComputerName() => Environment.MachineName;

		/// <summary>Loads settings kept in the database of the session; the application server here keeps none.</summary>
		protected virtual void OnLoadDatabaseConfiguration() { }

		/// <summary>Creates the application info.</summary>
		protected abstract IGApplicationInfo OnCreateApplicationInfo();

		/// <summary>The directory of the application (the application domain's base directory).</summary>
		protected virtual string OnGetApplicationPath() => AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>The settings of the phase: group [MainConfigGroup] of etc/&lt;Faze&gt;.cfg under the base directory.</summary>
		protected virtual Hashtable OnLoadConfiguration(IGApplicationInfo applicationInfo) {
			GCfgPrmReader reader = new GCfgPrmReader(GCfgPrmReader.CfgType.Service, applicationInfo.Faze.BaseValueTrimmed);
			reader.ReadParams();
			reader.Params.ThisGroup(m_csMainConfigGroup);
			return reader.Params.ActiveGroup();
		}

		/// <summary>Signs in and opens a session.</summary>
		protected abstract void OnAuthorize();

		/// <summary>Fills in and gives the login.</summary>
		protected abstract IGLoginInfo OnGetLoginInfo(General.GCommon.AuthorizationResult authorizationResult);

		/// <summary>Chooses the session to open.</summary>
		protected abstract IGSessionInfo OnOpenSession(IGSessionInfo[] availableSessions);

		/// <summary>Closes the open session.</summary>
		protected abstract void OnCloseSession();

		/// <summary>Runs after a session has opened.</summary>
		protected virtual void OnRunApplication() { }

		/// <summary>The authorization provider: the class the setting IGAuthorizationProvider names.</summary>
		protected virtual IGAuthorizationProvider GetAuthorizationProvider() => CreateObject(typeof(IGAuthorizationProvider)) as IGAuthorizationProvider;

		/// <summary>Releases what the process holds; runs at the end of Release.</summary>
		protected virtual void OnRelease() { }

		private static void WriteToLog(string text, bool isError) {
			if (isError)
				m_coLogger.Error(text);
			else
				m_coLogger.Info("{0}", text);
		}
	}
}
