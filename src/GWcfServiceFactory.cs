/*
 * Builds WCF service hosts from a service class name. CreateServiceHost first resolves the class,
 * its [ServiceContract] interface and its Faze attribute, then creates the host. Only when the
 * description has no endpoints yet does it add SOAP or REST endpoints for the http and https base
 * addresses. Settings come from a configuration group that is read lazily using the Faze value, so
 * Initialize must run before any setting property is touched. Each setting is then cached for the
 * factory's lifetime. SOAP setup needs SetWsdlAccessibility to fill the WSDL flags before
 * CreateSoapEndpoint reads them, and each failure leaving CreateServiceHost is a GException.
 */
using Telvovio.General.ApplicationClient;
using Telvovio.General.ApplicationInterface;
using Telvovio.General.WcfInterface;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using static Telvovio.General.WcfInterface.GWcfCommon;

namespace Telvovio.General.WcfService {
	/// <summary>
	/// A mechanism for creating a ServiceHost and applying configuration options
	/// </summary>
	public class GWcfServiceFactory : ServiceHostFactory, IGObject {
#region Constants
		/// <summary>
		/// Error codes passed to GException; each step's catch block uses its own code, and the
		/// codes raised inside Initialize are wrapped again under INIT_SERVICE_FAILED.
		/// </summary>
		private const int CREATE_SERVICE_URI_WRONG = 23200121;
		private const int CREATE_SERVICE_CREATEHOST_FAILED = 23200034;
		private const int INIT_SERVICE_CLSNAME_INVALID = 23200035;
		private const int INIT_SERVICE_CLSNAME_NOTGORDIC = 23200036;
		private const int INIT_SERVICE_LOAD_ASSEMBLY_FAILED = 23200037;
		private const int INIT_SERVICE_GET_SERVICE_TYPE_FAILED = 23200038;
		private const int INIT_SERVICE_GET_INTERFACE_FAILED = 23200039;
		private const int INIT_SERVICE_FAZE_FAILED = 23200040;
		private const int INIT_SERVICE_FAILED = 23200041;
		private const int READ_ETC_CONFIG_NOT_FOUND = 23200042;
		private const int TEMP_DIR_NOT_FOUND = 23200146;
		private const int CONFIGURE_SECURITY_FAILED = 23200109;
		private const int CREATE_ENDPOINT_FAILED = 23200110;
		private const int GET_WSDL_URI_FAILED = 23200140;
		private const int GET_SOAP_BINDING_FAILED = 23200111;
		private const int WSDL_ACCESS_FAILED = 23200154;
		private const int CREATE_REST_BINDING_FAILED = 23200087;
		private const int GET_REST_BINDING_FAILED = 23200088;
		private const int CONFIGURE_REST_NOT_SUPPORT = 23200103;
		private const int CONFIGURE_REST_SECURITY_FAILED = 23200108;
#endregion Constants
#region Attributes
		/// <summary>
		/// Trimmed class name given to CreateServiceHost; it stays empty until Initialize runs.
		/// </summary>
		string m_sServiceClassName = string.Empty;
		/// <summary>
		/// Value of the service type's FazeAttribute; ReadConfiguration passes it to the reader, so
		/// it must be set before any setting is accessed.
		/// </summary>
		string m_sFaze = string.Empty;

		Type m_oServiceType;
		/// <summary>
		/// Interface of the service type that carries [ServiceContract]; it is the contract of
		/// every endpoint added here.
		/// </summary>
		Type m_oServiceInterfaceType;
		/// <summary>
		/// Parameters of MainConfigGroup; null until the Configuration property first reads them.
		/// </summary>
		Hashtable m_oConfiguration;
		/// <summary>
		/// Setting caches: a nullable without a value, or a null string, means the setting has not
		/// been read yet, while an empty string is a read result meaning unset or unusable.
		/// </summary>
		GCommon.AuthenticationType? m_eAuthenticationType;
		bool? m_bRequestSecurity;
		bool? m_bRestMode;
		GRestWebHttpBehavior m_oRestWebHttpBehavior;
		GRestEndpointBehavior m_oRestEndpointBehavior;
		bool? m_bArchiveRawData;
		string m_sArchivePath;
		string m_sSchemaPath;
		int? m_nMaxMessageSize;
		bool? m_bUseMtom;
		bool? m_bImportSchemas;
		string m_sSchemaUrl;
		TransportSecurityType? m_eTransportSecurity;
		string m_sMtomPath;
		bool? m_bForceSecureConnection;
		/// <summary>
		/// Whether WSDL may be fetched over http or https; these are set only by
		/// SetWsdlAccessibility and stay false for services it skips.
		/// </summary>
		bool m_bWsdlUseHttp;
		bool m_bWsdlUseHttps;
		bool? m_bUseMtomOnly;
#endregion Attributes
#region Constructors
		/// <summary>
		/// Constructor. 
		/// </summary>
		public GWcfServiceFactory() : base() {
		} //GWcfServiceFactory()
#endregion Constructors

#region Overrides
		/// <summary>
		/// Creates a <see cref="System.ServiceModel.ServiceHost"/> for a specified
		/// type of service with a  specific base address.
		/// </summary>
		/// <param name="serviceClassName">A name of the service class</param>
		/// <param name="baseAddresses">Base address(es)</param>
		/// <returns><see cref="System.ServiceModel.ServiceHost"/> for the type of service specified.</returns>
		public override ServiceHostBase CreateServiceHost(string serviceClassName, Uri[] baseAddresses) {
			try {
// パラメータの確認
				Initialize(serviceClassName);
				// OnCreateServiceHost is the hook for subclasses that need another ServiceHost
				// type; ServiceType was set by Initialize just above.
				ServiceHost serviceHost = OnCreateServiceHost(ServiceType, baseAddresses);
				// Mono applies no IServiceBehavior attribute of the service class but [ServiceBehavior], so the
				// message inspector's behaviour is added to the description when it is missing.
				if (serviceHost.Description.Behaviors.Find<GWcfServiceBehavior>() == null) serviceHost.Description.Behaviors.Add(new GWcfServiceBehavior());
// サービスエンドポイントの設定
				if (serviceHost.Description.Endpoints.Count == 0) {
					// The scheme comparison ignores case, and schemes other than http and https
					// are ignored, so a host whose addresses use only other schemes fails below.
					bool useHttp = false;
					bool useHttps = false;
					if (baseAddresses != null && baseAddresses.Length > 0) {
						foreach (Uri uri in baseAddresses) {
							if (string.Compare(uri.Scheme, "http", true) == 0) {
								useHttp=true;
							} else if (String.Compare(uri.Scheme, "https", true) ==0) {
								useHttps =true;
							}
						}
					}

					// Without an http or https base address no endpoint could be built, so the
					// host is rejected instead of being returned without endpoints.
					if (!useHttp && !useHttps) {
						throw new GException(CREATE_SERVICE_URI_WRONG, ThisAssembly);
					} else {
// テンポラリディレクトリーの設定
						SetTempDirectory();
						// SetTempDirectory has run just before this point, which matters because
						// ArchivePath and MtomPath cache paths taken from
						// GTempFiles.GetTempDirectory the first time a binding reads them.
						if (RestMode) {
							// With Force-secure-connection set, REST is served over https only, so
							// a host with only http addresses gets no endpoint from this block.
							if (useHttp && !ForceSecureConnection) {
								CreateRestEndpoint(serviceHost, false);
							}
							if (useHttps) {
								CreateRestEndpoint(serviceHost, true);
							}
						} else {
// WS-Security プロトコルの設定
							ConfigureSoapSecurity(serviceHost);
// WSDL アクセサビリティの設定(XRG Server)
							SetWsdlAccessibility(serviceHost);
// Bindingとしての設定
							if (useHttp) {
								// An http SOAP endpoint is still added under
								// Force-secure-connection when WSDL is published over http,
								// because CreateSoapEndpoint builds the http WSDL from that
								// endpoint's address.
								if (WsdlUseHttp || !ForceSecureConnection) {
									CreateSoapEndpoint(serviceHost, false);
								}
							}
							if (useHttps) {
								CreateSoapEndpoint(serviceHost, true);
							}
						}
					}
				}
				// The host is returned unopened; when the description already had endpoints, none
				// of the steps above ran, including the temp-directory and security setup.
				return serviceHost;
			} catch (Exception ex) {
				// GExceptions, including every failure from Initialize, pass through unchanged;
				// any other exception is wrapped together with the trimmed class name, or an empty
				// string when the name was null.
				if (!(ex is GException)) {
					ex=new GException(CREATE_SERVICE_CREATEHOST_FAILED, ThisAssembly, ex, serviceClassName == null ? string.Empty : serviceClassName.Trim());
				}
				throw ex;
			}
		} //CreateServiceHost(string serviceClassName, Uri[] baseAddresses)

		/// <summary>
		/// Makes a specific ServiceHost.
		/// </summary>
		/// <param name="serviceType">Service type</param>
		/// <param name="baseAddresses">Base address(es)</param>
		/// <returns>ServiceHostBase</returns>
		protected virtual ServiceHost OnCreateServiceHost(Type serviceType, Uri[] baseAddresses) {
			return new ServiceHost(serviceType, baseAddresses);
		} //OnCreateServiceHost(Type serviceType, Uri[] baseAddresses)
#endregion Overrides

#region Private properties
		string ServiceClassName { get { return m_sServiceClassName; } }
		Type ServiceType { get { return m_oServiceType; } }
		Type ServiceInterfaceType { get { return m_oServiceInterfaceType; } }
		string Faze { get { return m_sFaze; } }
		/// <summary>
		/// Reading is deferred to first use and depends on Faze, so touching this before Initialize
		/// would pass an empty Faze to the reader.
		/// </summary>
		Hashtable Configuration {
			get {
				if (m_oConfiguration == null) {
					ReadConfiguration();
				}
				return m_oConfiguration;
			}
		}
		/// <summary>
		/// Overridable. An empty setting means None; otherwise the value is passed through
		/// ToUpperFirstLetter and then resolved by GCommon.GetAuthenticationType.
		/// </summary>
		protected virtual GCommon.AuthenticationType AuthenticationType {
			get {
				if (!m_eAuthenticationType.HasValue) {
					string sAuthenticationType = GetConfigurationParameter(GApplicationCommon.AuthenticationType);
					m_eAuthenticationType = (sAuthenticationType == string.Empty) ? GCommon.AuthenticationType.None :
						GCommon.GetAuthenticationType(sAuthenticationType.ToUpperFirstLetter());
				}
				return m_eAuthenticationType.Value;
			}
		}
		/// <summary>
		/// Defaults to true, unlike the other flags; it is passed inverted to GetBinding and also
		/// decides whether ConfigureSoapSecurity installs password-digest credentials.
		/// </summary>
		bool RequestSecurity {
			get {
				if (!m_bRequestSecurity.HasValue) {
					m_bRequestSecurity = GetConfigurationParameter("Request-security", true);
				}
				return m_bRequestSecurity.Value;
			}
		}	//RequestSecurity
		/// <summary>
		/// Overridable; chooses REST endpoints instead of SOAP for the whole host.
		/// </summary>
		protected virtual bool RestMode {
			get {
				if (!m_bRestMode.HasValue) {
					m_bRestMode = GetConfigurationParameter("Rest-mode", false);
				}
				return m_bRestMode.Value;
			}
		} //RestMode
		/// <summary>
		/// Both behaviour properties create one instance per factory, so the http and https REST
		/// endpoints share the same objects.
		/// </summary>
		GRestWebHttpBehavior RestWebHttpBehavior {
			get {
				if (m_oRestWebHttpBehavior == null) {
					m_oRestWebHttpBehavior = new GRestWebHttpBehavior();
				}
				return m_oRestWebHttpBehavior;
			}
		} //RestWebHttpBehavior
		GRestEndpointBehavior RestEndpointBehavior {
			get {
				if (m_oRestEndpointBehavior == null) {
					m_oRestEndpointBehavior = new GRestEndpointBehavior();
				}
				return m_oRestEndpointBehavior;
			}
		} //RestEndpointBehavior
		bool ArchiveRawData {
			get {
				if (!m_bArchiveRawData.HasValue) {
					m_bArchiveRawData = GetConfigurationParameter("Archive-raw-data", false);
				}
				return m_bArchiveRawData.Value;
			}
		} // ArchiveRawData
		/// <summary>
		/// Resolved once. A relative value such as "raw" is combined with the application base
		/// directory. An empty value falls back to the temp directory only when the account name,
		/// key and container name are all set, and any path whose directory does not exist becomes
		/// empty.
		/// </summary>
		string ArchivePath {
			get {
				if (m_sArchivePath == null) {
					m_sArchivePath = GetConfigurationParameter("Archive-path");
					if (m_sArchivePath == string.Empty) {
// アーカイブパス(ArchivePath)が指定されていない場合かつ、
// アーカイブアカウント名(ArchiveAccountName),アーカイブアカウントキー(ArchiveAccountKey),
// アーカイブコンテナー名(ArchiveContainerName)が
// 指定されている場合、テンポラリディレクトリーをアーカイブパスとする
						if (GetConfigurationParameter("Archive-account-name") != string.Empty &&
							GetConfigurationParameter("Archive-account-key") != string.Empty &&
							GetConfigurationParameter("Archive-container-name") != string.Empty) {
							m_sArchivePath = GTempFiles.GetTempDirectory();
						}
					} else if (!Path.IsPathRooted(m_sArchivePath)) {
						m_sArchivePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m_sArchivePath);
					}
					// ディレクトリの存在をチェック
					if (m_sArchivePath != string.Empty && !Directory.Exists(m_sArchivePath)) {
						// The empty result is cached as well, so later calls neither retry the
						// settings nor recheck the directory.
						m_sArchivePath = string.Empty;
					}

				}
				return m_sArchivePath;
			}
		} // ArchivePath
		/// <summary>
		/// Defaults to 0 when absent; it is passed unchanged to the SOAP bindings and encoders, and
		/// through GetMaxMessageSize for REST.
		/// </summary>
		public int MaxMessageSize {
			get {
				if (!m_nMaxMessageSize.HasValue) {
					m_nMaxMessageSize = GetConfigurationParameter(GApplicationCommon.MaxMessageSize, 0);
				}
				return m_nMaxMessageSize.Value;
			}
		} //MaxMessageSize
		/// <summary>
		/// Read together with UseMtomOnly by CreateSoapEndpoint to decide which SOAP endpoints get
		/// MTOM encoding.
		/// </summary>
		bool UseMtom {
			get {
				if (!m_bUseMtom.HasValue) {
					m_bUseMtom = GetConfigurationParameter("Use-mtom", false);
				}
				return m_bUseMtom.Value;
			}
		} //UseMtom
		/// <summary>
		/// Overridable; forwarded to GXrgWsdl.CreateWsdl together with SchemaPath and SchemaUrl.
		/// </summary>
		protected virtual bool ImportSchemas {
			get {
				if (!m_bImportSchemas.HasValue) {
					m_bImportSchemas = GetConfigurationParameter("Wsdl-import-xsd", false);
				}
				return m_bImportSchemas.Value;
			}
		} //ImportSchemas
		string SchemaPath {
			get {
				if (m_sSchemaPath == null) {
					m_sSchemaPath = GetConfigurationParameter(GApplicationCommon.SchemaPath);
				}
				return m_sSchemaPath;
			}
		} //SchemaPath
		/// <summary>
		/// Besides WSDL generation, GetWsdlAddress takes its host and port from this value when no
		/// external metadata location exists.
		/// </summary>
		string SchemaUrl {
			get {
				if (m_sSchemaUrl == null) {
					m_sSchemaUrl = GetConfigurationParameter("Wsdl-xsd-location");
				}
				return m_sSchemaUrl;
			}
		} //SchemaUrl
		/// <summary>
		/// Parsed from the string setting, with default(TransportSecurityType) as the fallback; in
		/// REST mode with Token authentication it picks the HTTP credential type.
		/// </summary>
		TransportSecurityType TransportSecurity {
			get {
				if (!m_eTransportSecurity.HasValue) {
					m_eTransportSecurity = GCommon.ParseEnum<TransportSecurityType>(GetConfigurationParameter("Transport-security"), true, default(TransportSecurityType));
				}
				return m_eTransportSecurity.Value;
			}
		} //TransportSecurity
		/// <summary>
		/// Set only when Use-mtom-files is on: the temp directory, made absolute against the
		/// application base directory and blanked if it does not exist; otherwise empty.
		/// </summary>
		string MtomPath {
			get {
				if (m_sMtomPath == null) {
					if (GetConfigurationParameter("Use-mtom-files", false)) {
						m_sMtomPath = GTempFiles.GetTempDirectory();
						if (!Path.IsPathRooted(m_sMtomPath)) {
							m_sMtomPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m_sMtomPath);
						}
						if (!Directory.Exists(m_sMtomPath)) {
							m_sMtomPath = string.Empty;
						}
					} else {
						m_sMtomPath = string.Empty;
					}
				}
				return m_sMtomPath;
			}
		} //MtomPath
		bool ForceSecureConnection {
			get {
				if (!m_bForceSecureConnection.HasValue) {
					m_bForceSecureConnection = GetConfigurationParameter("Force-secure-connection", false);
				}
				return m_bForceSecureConnection.Value;
			}
		} //ForceSecureConnection
		bool WsdlUseHttp { get { return m_bWsdlUseHttp; } }
		bool WsdlUseHttps { get { return m_bWsdlUseHttps; } }
		bool UseMtomOnly {
			get {
				if (!m_bUseMtomOnly.HasValue) {
					m_bUseMtomOnly = GetConfigurationParameter("Use-mtom-only", false);
				}
				return m_bUseMtomOnly.Value;
			}
		} //UseMtomOnly

		/// <summary>
		/// サービスのアセンブリを返す
		/// </summary>
		private static Assembly ThisAssembly {
			get {
				// Passed as the source assembly to every GException raised in this class.
				return typeof(GWcfServiceFactory).Assembly;
			}
		}//ThisAssembly
#endregion Private properties

#region Private tool methods
		private void Initialize(string serviceClassName) {
			try {
// サービスクラス名のチェック
				if (serviceClassName == null || (m_sServiceClassName=serviceClassName.Trim()) == string.Empty) {
					// Null or blank names are rejected; the trimmed value is stored in
					// m_sServiceClassName as a side effect of the check in the condition above.
					throw new GArgumentNullException(INIT_SERVICE_CLSNAME_INVALID, "serviceClass");
				}
// サービスクラス名が「Telvovio」で始まっているかを確認
				if (ServiceClassName.Length < 8 || !ServiceClassName.StartsWith("Telvovio.")) {
					// Raised when the name does not start with the required namespace prefix.
					throw new GException(INIT_SERVICE_CLSNAME_NOTGORDIC, ThisAssembly, ServiceClassName);
				}
// サービスアセンブリのロード
				int nLastIndex = ServiceClassName.LastIndexOf('.');
				// The assembly name is everything before the last dot, so a class Ns.Sub.Service
				// is loaded from an assembly named Ns.Sub; the class must live in an assembly
				// named after its namespace.
				Assembly serviceAssembly = Assembly.Load(ServiceClassName.Substring(0, nLastIndex));
				if (serviceAssembly == null) {
					throw new GException(INIT_SERVICE_LOAD_ASSEMBLY_FAILED, ThisAssembly, serviceAssembly);
				}
// サービス型(Type)の取得
				m_oServiceType = serviceAssembly.GetType(ServiceClassName);
				// Assembly.GetType with only a name returns null rather than throwing when the
				// type is absent, hence the explicit check.
				if (ServiceType == null) {
					throw new GException(INIT_SERVICE_GET_SERVICE_TYPE_FAILED, ThisAssembly, ServiceClassName);
				}
// サービスインターフェースの確認
				foreach (Type t in m_oServiceType.GetInterfaces()) {
					// Only an attribute declared directly on the interface counts, and the first
					// match ends the search; with several contract interfaces, the choice follows
					// the order GetInterfaces returns.
					if (t.IsDefined(typeof(ServiceContractAttribute), false)) {
						m_oServiceInterfaceType = t;
						break;
					}
				}
				if (ServiceInterfaceType == null) {
					throw new GException(INIT_SERVICE_GET_INTERFACE_FAILED, ThisAssembly);
				}
// サービスのFaze属性の取得
				foreach (Attribute a in ServiceType.GetCustomAttributes(typeof(FazeAttribute), true)) {
					// Inherited Faze attributes count as well; if more than one is returned, the
					// last one read wins.
					if (a is FazeAttribute) {
						m_sFaze = ((FazeAttribute)a).Faze;
					}
				}
				// A missing or blank Faze is fatal because ReadConfiguration cannot locate the
				// settings without it.
				if (String.IsNullOrWhiteSpace(Faze)) {
					throw new GException(INIT_SERVICE_FAZE_FAILED, ThisAssembly);
				}
			} catch (Exception ex) {
				// Every failure, including the specific GExceptions above, is wrapped once more
				// under the general initialisation code, so callers see those codes only as inner
				// exceptions.
				throw new GException(INIT_SERVICE_FAILED, ThisAssembly, ex, ServiceClassName);
			}
		} //Initialize(string serviceClassName)
		
		private void ReadConfiguration() {
			try {
				// The reader is selected by the service configuration type and Faze, and only
				// MainConfigGroup is kept; any failure here becomes the configuration-not-found
				// error.
				GCfgPrmReader oCfgReader = new GCfgPrmReader(GCfgPrmReader.CfgType.Service, Faze);
				oCfgReader.ReadParams();
				GParams oParams = oCfgReader.Params;
				oParams.ThisGroup("MainConfigGroup");
				m_oConfiguration = oParams.ActiveGroup();
			} catch (Exception ex) {
				throw new GException(READ_ETC_CONFIG_NOT_FOUND, ThisAssembly, ex);
			}
		} //ReadConfiguration()
		/// <summary>
		/// Whitespace-only values are treated as absent and return the default; other values come
		/// back trimmed.
		/// </summary>
		private string GetConfigurationParameter(string name, string defaultValue="") {
			if (Configuration.ContainsKey(name)) {
				return string.IsNullOrWhiteSpace(Configuration[name].ToString()) ? defaultValue :
					Configuration[name].ToString().Trim();
			}
			return defaultValue;
		} //GetConfigurationParameter(string name, string defaultValue)

		/// <summary>
		/// 指定したパラメータの Boolean 値を返す
		/// </summary>
		/// <param name="name">パラメータ名</param>
		/// <param name="defaultValue">パラメータ名が見つからなかった場合のデフォルト値</param>
		/// <returns>Boolean</returns>
		private bool GetConfigurationParameter(string name, bool defaultValue) {
			// Blank and missing settings both reach the parser as an empty string, with
			// defaultValue passed as the fallback.
			return GCommon.Parse(GetConfigurationParameter(name), defaultValue);
		} // GetConfigurationParameter(string name, bool defaultValue)

		/// <summary>
		/// 指定したパラメータの int 値を返す
		/// </summary>
		/// <param name="name">パラメータ名</param>
		/// <param name="defaultValue">パラメータ名が見つからなかった場合のデフォルト値</param>
		/// <returns>int</returns>
		private int GetConfigurationParameter(string name, int defaultValue) {
			// Same pattern for integers; MaxMessageSize uses it with 0 as the fallback.
			return GCommon.Parse(GetConfigurationParameter(name), defaultValue);
		} // GetConfigurationParameter(string name, int defaultValue)

		/// <summary>
		/// テンポラリディレクトリーを設定する
		/// </summary>
		private void SetTempDirectory() {
			// An unset temp path leaves the GTempFiles directory as it was; a relative one is
			// resolved against the application base directory.
			string sTempPath = GetConfigurationParameter(GApplicationCommon.TempPath);
			if (sTempPath != string.Empty) {
				if (!Path.IsPathRooted(sTempPath)) {
					sTempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sTempPath);
				}
				if (Directory.Exists(sTempPath)) {
					GTempFiles.SetTempDirectory(sTempPath);
				} else {
					// Unlike the archive and MTOM paths, which are blanked when missing, a
					// configured but missing temp directory stops host creation.
					throw new GException(TEMP_DIR_NOT_FOUND, ThisAssembly, sTempPath);
				}
			}
		} // SetTempDirectory()
		private void ConfigureSoapSecurity(ServiceHost serviceHost) {
			try {
// Faze=GSSAUT01の場合、GSハンドラが無いためメッセージチェックは行わないものとする。
				if (Faze != "GSSAUT01" && RequestSecurity) {
					// Skipped for the Faze named in the condition and when Request-security is
					// off. Any existing ServiceCredentials behaviour is removed before the digest
					// credentials are added.
					GPasswordDigestCredentials credentials = new GPasswordDigestCredentials();
					serviceHost.Description.Behaviors.Remove(typeof(ServiceCredentials));
					serviceHost.Description.Behaviors.Add(credentials);
				}
			} catch (Exception ex) {
				if (!(ex is GException)) {
					ex=new GException(CONFIGURE_SECURITY_FAILED, ThisAssembly, ex);
				}
				throw ex;
			}
		} //ConfigureSoapSecurity(ServiceHost serviceHost)
		private void CreateSoapEndpoint(ServiceHost serviceHost, bool useHttps) {
			try {
				// The base-address endpoint uses MTOM only when both Use-mtom and Use-mtom-only
				// are on. With Use-mtom alone it stays text-encoded, and a second MTOM endpoint is
				// added at the relative address "mtom".
				ServiceEndpoint normalEndpoint = serviceHost.AddServiceEndpoint(ServiceInterfaceType, GetSoapBinding(useHttps, UseMtom && UseMtomOnly), string.Empty);
				if (UseMtom && !UseMtomOnly) {
					serviceHost.AddServiceEndpoint(ServiceInterfaceType, GetSoapBinding(useHttps, true), "mtom");
				}
				// WSDL is generated only for a scheme whose metadata GET is enabled; those flags
				// are true only when SetWsdlAccessibility found a ServiceMetadataBehavior, so
				// behavior is not null here.
				if (!useHttps && WsdlUseHttp || useHttps && WsdlUseHttps) {
					ServiceMetadataBehavior behavior = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
					// The address is computed before ExternalMetadataLocation is filled in, so on
					// the first call it comes from SchemaUrl or the endpoint itself; an https
					// endpoint built after an http one uses the location the http call stored.
					Uri serviceUri = GetWsdlAddress(normalEndpoint.Address.Uri, behavior.ExternalMetadataLocation);
					if (behavior.ExternalMetadataLocation == null) {
						// Points the published metadata at wsdl.ashx next to the service: for a
						// WSDL address ending in /app/Svc.svc, the location becomes the same URI
						// up to /app/ followed by wsdl.ashx.
						behavior.ExternalMetadataLocation = new Uri(serviceUri.ToString().Substring(0, serviceUri.ToString().LastIndexOf('/') + 1) + "wsdl.ashx", UriKind.Absolute);
					}
					GXrgWsdl.CreateWsdl(serviceUri, normalEndpoint.Contract, ImportSchemas, SchemaPath, SchemaUrl);
				}
			} catch (Exception ex) {
				if (!(ex is GException)) {
					ex=new GException(CREATE_ENDPOINT_FAILED, ThisAssembly, ex);
				}
				throw ex;
			}
		} //CreateSoapEndpoint(ServiceHost serviceHost, bool useHttps)
		private Uri GetWsdlAddress(Uri serviceUri, Uri externalUri) {
			string sHost = null;
			int nPort = 0;

			try {
				// Host and port come from the external location if set, else from SchemaUrl;
				// otherwise the service URI is returned as is. A source on its default port leaves
				// the service port alone, so a service on host A port 8080 with a source on host B
				// at its default port gives host B port 8080.
				if (externalUri != null) {
					sHost = externalUri.Host;
					if (!externalUri.IsDefaultPort) {
						nPort = externalUri.Port;
					}
				} else if (!string.IsNullOrEmpty(SchemaUrl)) {
					Uri uriXsd = new Uri(SchemaUrl);
					sHost = uriXsd.Host;
					if (!uriXsd.IsDefaultPort) {
						nPort = uriXsd.Port;
					}
				}
				if (string.IsNullOrWhiteSpace(sHost)) {
					return serviceUri;
				} else {
					UriBuilder builder = new UriBuilder(serviceUri);
					builder.Host = sHost;
					if (nPort > 0) {
						builder.Port = nPort;
					}
					return builder.Uri;
				}			
			} catch (Exception ex) {
				// A malformed SchemaUrl makes the Uri constructor throw, and that ends up here as
				// the WSDL-address error.
				throw new GException(GET_WSDL_URI_FAILED, ThisAssembly, ex);
			}
		} //GetWsdlAddress(Uri serviceUri, Uri externalUri)
		private Binding GetSoapBinding(bool useHttps, bool useMtom) {
			try {
				// RequestSecurity is passed inverted, and the archive, size and MTOM settings are
				// forwarded so that the binding from GetBinding gets the same values as the
				// replacement encoder below.
				Binding binding = GetBinding(false, AuthenticationType, TransportSecurity, useHttps, !RequestSecurity, false,
					ArchiveRawData, ArchivePath, MaxMessageSize, useMtom, MtomPath);

				// The encoder is replaced when authentication is anything other than None or Gss,
				// or when Request-security is off on an https endpoint; for example, None over
				// https with Request-security on keeps the binding exactly as GetBinding returned
				// it.
				if (!AuthenticationType.In(GCommon.AuthenticationType.None, GCommon.AuthenticationType.Gss) || !RequestSecurity && useHttps) {
// SOAPレベルのセキュリティを行わない場合は、通常の生文字列Encode方式で転送する。
					BindingElementCollection bindingElements = binding.CreateBindingElements();
					MessageEncodingBindingElement encodingElement = null;
					if (useMtom) {
						encodingElement = bindingElements.Find<MtomMessageEncodingBindingElement>();
					} else {
						encodingElement = bindingElements.Find<TextMessageEncodingBindingElement>();
					}
					if (encodingElement != null) {
						// The replacement goes in at the same index, so the encoder keeps its
						// position relative to the transport element; which element is searched
						// for follows the useMtom flag.
						int nIndex = bindingElements.IndexOf(encodingElement);
						bindingElements.RemoveAt(nIndex);
						bindingElements.Insert(nIndex, new GMessageEncodingBindingElement(false, false,
							ArchiveRawData, ArchivePath, MaxMessageSize, useMtom, MtomPath));
					}
					// The binding is rebuilt as a CustomBinding even when no encoder matched, and
					// then keeps the original binding's elements.
					binding = new CustomBinding(bindingElements);
				}
				return binding;
			} catch (Exception ex) {
				if (!(ex is GException)) {
					ex=new GException(GET_SOAP_BINDING_FAILED, ThisAssembly, ex);
				}
				throw ex;
			}
		} //GetSoapBinding(bool useHttps, bool useMtom)
		private void SetWsdlAccessibility(ServiceHost serviceHost) {
			try {
				// do this only for services that implement GXrgService<>
				if (serviceHost.Description.ServiceType.BaseType.IsGenericType &&
					(serviceHost.Description.ServiceType.BaseType.GetGenericTypeDefinition().IsAssignableFrom(typeof(GXrgService<>)))) {
					// Reached only when the direct base type is generic and its definition is
					// assignable from GXrgService<>; other services, and services with no metadata
					// behaviour, keep both WSDL flags false.
					ServiceMetadataBehavior metadataBehavior = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
					if (metadataBehavior != null) {
						m_bWsdlUseHttp = metadataBehavior.HttpGetEnabled;
						m_bWsdlUseHttps = metadataBehavior.HttpsGetEnabled;
					}
				}
			} catch (Exception ex) {
				if (!(ex is GException)) {
					ex=new GException(WSDL_ACCESS_FAILED, ThisAssembly, ex);
				}
				throw ex;
			}
		} //SetWsdlAccessibility(ServiceHost serviceHost)
		private void CreateRestEndpoint(ServiceHost serviceHost, bool useHttps) {
			try {
				// REST endpoints sit at the base address with no relative path, so the http and
				// https endpoints differ only in base address and binding security.
				ServiceEndpoint oEndpoint = serviceHost.AddServiceEndpoint(
					ServiceInterfaceType,
					GetRestBinding(useHttps),
					string.Empty
				);
				if (oEndpoint != null) {
					// The same two behaviour instances are attached to every REST endpoint of this
					// host, the endpoint behaviour first.
					oEndpoint.Behaviors.Add(RestEndpointBehavior);
					oEndpoint.Behaviors.Add(RestWebHttpBehavior);
				}
			} catch (Exception ex) {
				if (!(ex is GException)) {
					ex=new GException(CREATE_REST_BINDING_FAILED, ThisAssembly, ex);
				}
				throw ex;
			}
		} //CreateRestEndpoint(ServiceHost serviceHost, bool useHttps)
		private Binding GetRestBinding(bool useHttps) {
			try {
				WebHttpBinding webHttpBinding = new WebHttpBinding();
// MaxReceivedMessageSizeを設定する
				webHttpBinding.MaxReceivedMessageSize = GetMaxMessageSize(MaxMessageSize);
// セキュリティの設定
				ConfigureRestSecurity(webHttpBinding, useHttps);
				// Size and security are set on the WebHttpBinding before its elements are created,
				// so the copied elements carry them. The web encoder is then swapped in place for
				// GMessageEncodingBindingElement, with its first flag true and MTOM off.
				BindingElementCollection bindingElements = webHttpBinding.CreateBindingElements();
// WebMessageEncodingBindingElementをGMessageEncodingBindingElementに変更
				WebMessageEncodingBindingElement webMessageEncodingElement = bindingElements.Find<WebMessageEncodingBindingElement>();
				if (webMessageEncodingElement != null) {
					int nIndex = bindingElements.IndexOf(webMessageEncodingElement);
					bindingElements.RemoveAt(nIndex);
					bindingElements.Insert(nIndex, new GMessageEncodingBindingElement(true, false, ArchiveRawData, ArchivePath,
						MaxMessageSize, false, string.Empty));
				}
				return new CustomBinding(bindingElements);
			} catch (Exception ex) {
				if (!(ex is GException)) {
					ex=new GException(GET_REST_BINDING_FAILED, ThisAssembly, ex);
				}
				throw ex;
			}
		} //GetRestBinding(bool useHttps)
		private void ConfigureRestSecurity(WebHttpBinding binding, bool useHttps) {
			try {
				// For None, Certificate and Gss, HTTP stays unsecured and HTTPS uses transport
				// security with no client credential.
				// Anonymous, Sql and Ldap carry no transport credential either: SQL and LDAP logins come in the
				// REST header (GWcfServiceUserProcess.GetRestSecurityToken).
				if (AuthenticationType.In(GCommon.AuthenticationType.None, GCommon.AuthenticationType.Certificate, GCommon.AuthenticationType.Gss,
					GCommon.AuthenticationType.Anonymous, GCommon.AuthenticationType.Sql, GCommon.AuthenticationType.Ldap)) {

					// Over plain http, these types leave the binding's default security mode
					// untouched.
					if (useHttps) {
						binding.Security.Mode = WebHttpSecurityMode.Transport;
						binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
					}
				} else if (AuthenticationType == GCommon.AuthenticationType.Token) {
					// Token always uses HTTP authentication: Transport over https and
					// TransportCredentialOnly over http, with the credential type taken from
					// Transport-security; any value other than Basic, Digest or None maps to
					// Windows.
					binding.Security.Mode = useHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.TransportCredentialOnly;
					switch (TransportSecurity) {
						case TransportSecurityType.Basic:
							binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
							break;
						case TransportSecurityType.Digest:
							binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Digest;
							break;
						case TransportSecurityType.None:
							binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
							break;
						default:
							binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
							break;
					} //switch
				} else {
					// Any other authentication type cannot be served in REST mode and aborts host
					// creation.
					throw new GNotImplementedException(CONFIGURE_REST_NOT_SUPPORT);
				}
			} catch (Exception ex) {
				if (!(ex is GException)) {
					ex=new GException(CONFIGURE_REST_SECURITY_FAILED, ThisAssembly, ex);
				}
				throw ex;
			}
		} //ConfigureRestSecurity(WebHttpBinding binding, bool useHttps)
#endregion Private tool methods
	} // class GWcfServiceFactory
} // namespace Telvovio.General.WcfService
