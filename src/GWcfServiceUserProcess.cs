using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Web;
using System.Reflection;
using System.Runtime.Caching;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Xml.Schema;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using Telvovio.General.ApplicationClient;
using Telvovio.General.WcfInterface;
using Telvovio.General.ApplicationInterface;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using OperationContext = System.ServiceModel.OperationContext;

namespace Telvovio.General.WcfService
{
	/// <summary>
    /// Pomocná třída pro WCF služby.
	/// Přiřazuje na vlákno instanci serveru a zajišťuje autorizaci klienta.
	/// </summary>

	public class GWcfServiceUserProcess : GUserProcess, IExtension<OperationContext>
	{
		/// <summary>
		/// Returns the instance stored as an extension of the current OperationContext, so every
		/// call within one operation sees the same object and the same per-request fields. When no
		/// instance is stored yet, a host implementing IGWcfServiceHost may supply a subclass
		/// through CreateUserProcess; otherwise a plain instance is built, and either one is added
		/// to the context. Attach does nothing, so all set-up has already happened by then. Without
		/// an OperationContext, each call returns a new instance that is not stored.
		/// </summary>
		public static GWcfServiceUserProcess Current
		{
			get
			{
				GWcfServiceUserProcess result = null;
				OperationContext context = OperationContext.Current;
				if (context != null)
				{
					result = context.Extensions.Find<GWcfServiceUserProcess>();
				}
				if (result == null)
				{
					if (context != null && context.Host is IGWcfServiceHost)
					{
						result = ((IGWcfServiceHost)context.Host).CreateUserProcess();
					}
					if (result == null)
					{
						result = new GWcfServiceUserProcess();
					}
					if (context != null)
					{
						context.Extensions.Add(result);
					}
				}
				return result;
			}
		}

		#region Konstanty

		// Přípona souboru se záznamem o žádosti při archivaci
		private const string m_csArchiveRequestFileExtension = ".Request";

		// Přípona souboru s odpovědí při archivaci
		private const string m_csArchiveResponseFileExtension = ".Response";

		// Přípona souboru s chybou při archivaci
		private const string m_csArchiveFaultFileExtension = ".Fault";
		
		// Název klíče pro protokol "ContractMethodInfo"
		private const string m_csContractMethodInfo = "ContractMethodInfo";

		// Název klíče v IncomingMessageProperties pro protokol "Http" (název v operaci Obsluha - POST - Dotazy v souboru "AptService"))
		private const string m_csHttpOperationName = "HttpOperationName";

		// Název elementu v JSON pro binární data
		private const string m_csBinaryElementName = "Binary";

		// Název atributu "type"
		private const string m_csType = "type";

		// Název atributu "type" pro objekt
		private const string m_csObject = "object";

		// Název atributu "type" pro řetězec
		private const string m_csString = "string";

		// Název atributu "type" pro číslo
		private const string m_csNumber = "number";

		// Název atributu "type" pro pole
		private const string m_csArray = "array";

		// Název atributu "type" pro položku pole
		private const string m_csItem = "item";

		// Prefix atributu v JSON
		private const string m_csAtributePrefix = "Atribut_";

		// Skupina v cache pro informace o aplikaci
		private const string m_csApplicationInfo = "ApplicationInfo";

		// Skupina v cache pro konfiguraci
		private const string m_csConfigurationHashtable = "ConfigurationHashtable";

		// Název kořenového elementu XRG
		private const string m_csXrg = "Xrg";

		// Velikost datového souboru pro mtom, od které je s datovým souborem nakládáno speciálním způsobem
		public static int BigDataLimit { get; } = 2097152;

        #endregion
		#region Proměnné

		// Zámek pro statické prvky
		private static readonly object m_coStaticLock = new object();

		// Počítadlo requestů
		private static readonly GRequestCounter m_coRequestCounter = new GRequestCounter();

		/// <summary>
		/// The compiled XPath expressions and the SOAP namespace manager are static. The properties
		/// below build each one on first use, and every instance then reuses it.
		/// </summary>
		private static XPathExpression m_oChildNodesXPath = null;
		private static XPathExpression m_oChildElementsXPath = null;
		private static XPathExpression m_oAttributesXPath = null;
		private static XPathExpression m_oItemsXPath = null;
		private static XmlNamespaceManager m_oSoapNamespaceManager = null;
		private static XPathExpression m_oSoap11HeaderXPath = null;
		private static XPathExpression m_oSoap12HeaderXPath = null;
		private static XPathExpression m_oSoap11BodyXPath = null;
		private static XPathExpression m_oSoap12BodyXPath = null;
		private static XPathExpression m_oRestHeaderXPath = null;
		
		// Cesta k archivu
		private string m_sArchivePath;

		// Klíč archivu (base)
		private string m_sArchiveKey = string.Empty;

		// Flag pro archivaci raw dat
		private Nullable<bool> m_bArchiveRawData;

		// Flag pro archivaci binární dat
		private Nullable<bool> m_bArchiveBinaryData;

		// Flag pro archivaci v multinájemnickém režimu
		private Nullable<bool> m_bArchiveMultitenantMode;

		// Flag pro archivaci v ixs ext režimu
		private Nullable<bool> m_bArchiveIxsExtMode;

		// Flag pro provedení autorizace s použitím cache
		private Nullable<bool> m_bAuthCache;

		// Flag pro uzavření session
		private Nullable<bool> m_bEndSession;

		// Flag o povinné hlavičce ixsExt v Light WCF službě
		private bool m_bIxsExtRequired;

		// Flag o vrácení hlavičky ixsExt v Light WCF službě
		private bool m_bIxsExtReturned = true;

		// Poskytuje funkce volané serverem webových služeb (PROGRES)
		private IGWebServiceServerLogic m_oWebServiceServerLogic;

		// Adresa aplikace volající webovou službu
		private string m_sRemoteEndpointAddress;

		// Jméno volané služby (operace)
		private string m_sMethodName;

		// Informace o tříde a metodě kontraktu odpovídající volané službě
		private ContractMethodInfo m_oContractMethodInfo;

		// Hlavička ixsZmpe
		private SecurityToken m_oRequestSecurityToken;

		// Hlavička ixsExt 
		private string m_sRequestIxsExt = string.Empty;

		// Hlavička ixsFun
		private string m_sRequestIxsFun = string.Empty;

		// SOAP namespace použitá v requestu
		private string m_sSoapNamespace = string.Empty;

		// Service namespace získaná z requestu
		private string m_sServiceNamespace = string.Empty;

		// Request namespace získaná z requestu
		private string m_sRequestNamespace = string.Empty;

		// Response namespace získaná z requestu nebo sestavená z názvu služby
		private string m_sResponseNamespace = string.Empty;

		// Flag pro filtraci nepodporovaných znaků
		private Nullable<bool> m_bFilterUnsupportedChars;

		// Flag pro REST mód
		private Nullable<bool> m_bRestMode;

		// REST data z requestu
		private XmlElement m_oRestRequestData;

		// Flag zabezpečeného připojení
		private Nullable<bool> m_bSecureConnection;

		// Aktuální Url služby tzn. úplná cesta k svc souboru
		private Uri m_oEndpointAddress;

		// Klíč endpointu tzn. Url služby bez http(s), queryString, hostname a slashe na konci v lowercase
		private string m_sEndpointKey;

		// Flag pro jméno storage účtu
		private string m_sAzureStorageAccountName;

		// Flag pro klíč storage účtu
		private string m_sAzureStorageAccountKey;

		// Flag pro jméno storage kontejneru
		private string m_sAzureStorageContainerName;

		// Flag pro jméno storage kontejneru suffix
		private string m_sAzureStorageContainerNameSuffix;

		// Složka, kam se ukládají soubory v Azure Storage Blob
		private string AzureStorageFolder { get; set; } = string.Empty;

		// Flag pro použití Azure Storage Blob
		private Nullable<bool> m_bUseAzureStorage;

		// Azure Storage Blob Container
		private CloudBlobContainer m_oAzureStorageContainer;

		// Flag  indikující zda se odpověď posílá v rámci CORS
		private bool m_bIsCors;

		// Ticket ke sdílení informaci o uživatelské session
		private IGTicket m_oIssuedTicket;

		// Soubor archivu requestu
		private string m_sRequestArchiveFile;

		/// <summary>
		/// Null means the MTOM decision has not been made yet; UseMtom reads configuration and the
		/// endpoint path once per request and keeps the result here.
		/// </summary>
		private Nullable<bool> m_bUseMtom;

		/// <summary>
		/// Path of a temporary file that holds the serialized request when it exceeds BigDataLimit
		/// (2,097,152 bytes). CreateBigDataFile sets it, ReloadBigData reads it and
		/// DeleteBigDataFile clears it.
		/// </summary>
		private string m_sBigDataFile;

        #endregion
        #region Vlastnosti

        // Cesta k archivu
        internal string ArchivePath
        {
			// Resolved once through GetArchivePath. An empty string means no folder archive is
			// configured, which is what UseAzureStorage and the write methods test.
			// MoveArchiveToIxsExt can later overwrite the cached value with the ixsExt subfolder.
			get
            {
				if (m_sArchivePath == null)
                {
					m_sArchivePath = GetArchivePath();
				}
				return m_sArchivePath;
			}
		}

		// Klíč archivu (base)
		private string ArchiveKey { get { return m_sArchiveKey; } }

		// Flag pro archivaci raw dat
		internal bool ArchiveRawData
		{
			// The configuration flags in this region share one pattern: on first read the Nullable
			// field is filled from the named parameter, using the given default, and kept for the
			// rest of the request. Archive-raw-data defaults to false.
			get
			{
				if (!m_bArchiveRawData.HasValue)
                {
					m_bArchiveRawData = Configuration.GetParameter("Archive-raw-data", false);
				}
				return m_bArchiveRawData.Value;
            }
		}

		// Flag pro archivaci binární dat 
		private bool ArchiveBinaryData
		{
			get
			{
				if (!m_bArchiveBinaryData.HasValue)
				{
					// Defaults to true. The flag is passed to GWebServiceArchiveWriter for every
					// SOAP archive and every big data file.
					m_bArchiveBinaryData = Configuration.GetParameter("Archive-binary-data", true);
				}
				return m_bArchiveBinaryData.Value;
			}
		}

		// Flag pro archivaci v multinájemnickém režimu
		private bool ArchiveMultitenantMode
		{
            get
            {
				if (!m_bArchiveMultitenantMode.HasValue)
                {
					// When true, GetArchivePath adds a profile subfolder, and
					// GetAzureStorageContainer adds the profile to the container name and uses the
					// phase as a blob folder.
					m_bArchiveMultitenantMode = Configuration.GetParameter("Archive-multitenant-mode", false);
				}
				return m_bArchiveMultitenantMode.Value;
			}
		}

		// Flag pro archivaci v ixs ext režimu
		private bool ArchiveIxsExtMode
        {
			get
            {
				if (!m_bArchiveIxsExtMode.HasValue)
				{
					// Defaults to true, so OnRunApplication moves the request archive under the
					// ixsExt area unless Archive-ixs-ext-mode turns this off.
					m_bArchiveIxsExtMode = Configuration.GetParameter("Archive-ixs-ext-mode", true);
				}
				return m_bArchiveIxsExtMode.Value;
			}
		}

		// Číslo requestu
		private int RequestCounter { get { return m_coRequestCounter.Counter; } }

		// Flag pro provedení autorizace s použitím cache
		public bool AuthCache
        {
			get
            {
				if (!m_bAuthCache.HasValue)
				{
					// Defaults to true. It decides whether GetAuthorizationProvider wraps the
					// provider in GWcfServiceAutorizationProvider, and, through EndSession,
					// whether session state is kept after the call.
					m_bAuthCache = Configuration.GetParameter(GApplicationCommon.AuthCache, true);
                }
				return m_bAuthCache.Value;
            }
		}

		// Flag pro uzavření session
		public bool EndSession
		{
			get
            {
				if (!m_bEndSession.HasValue)
                {
					// Before initialization the answer is false and is not cached, so a read after
					// initialization still consults configuration.
					if (!IsInitialized) return false;
					// AlwaysEndSession forces the session to end. Otherwise the session ends
					// exactly when authorization caching is off: with AuthCache true, EndSession
					// is false.
					if (Configuration.GetParameter(GApplicationCommon.AlwaysEndSession, false))
					{
						m_bEndSession = true;
                    }
					else
                    {
						m_bEndSession = !AuthCache;
					}
				}
				return m_bEndSession.Value;
            }
			set
            {
                // Ending the session drops the issued ticket, so OnCloseSession no longer has a
                // ticket as a reason to save session state.
                if (value)
				{
					IssuedTicket = null;
                }
				m_bEndSession = value;
            }
		}

		// Flag o povinné hlavičce ixsExt v Light WCF službě
		public bool IxsExtRequired
		{
			// Set by the hosting service. When it is true and the request carried no ixsExt
			// attribute, VerifyIxsExt demands an ixsExt value.
			get { return m_bIxsExtRequired; }
			set { m_bIxsExtRequired = value; }
		}

		// Flag o vrácení hlavičky ixsExt v Light WCF službě
		public bool IxsExtReturned
        {
			get { return m_bIxsExtReturned;}
			set { m_bIxsExtReturned = value;}
        }

		// Hlavička ixsExt 
		private string RequestIxsExt { get { return m_sRequestIxsExt; } }

		// Hlavička ixsFun 
		private string RequestIxsFun { get { return m_sRequestIxsFun; } }

		// Hlavička ixsZmpe
		private SecurityToken RequestSecurityToken { get { return m_oRequestSecurityToken; } }

		// Poskytuje funkce volané serverem webových služeb (PROGRES)
		protected IGWebServiceServerLogic WebServiceServerLogic
        {
			get
            {
				// Created on first use through CreateObject and kept for the request. Logging,
				// error sending, ixsExt lookup and the Azure account key all go through this
				// object.
				if (m_oWebServiceServerLogic == null)
                {
					m_oWebServiceServerLogic = CreateObject(typeof(IGWebServiceServerLogic)) as IGWebServiceServerLogic;
				}
				return m_oWebServiceServerLogic;
            }
        }

		// Adresa aplikace volající webovou službu
		public string RemoteEndpointAddress
		{
			get
			{
				// Computed by SetRemoteEndpointAddress. If that leaves the field null, the lookup
				// runs again on the next read.
				if (m_sRemoteEndpointAddress == null)
				{
					SetRemoteEndpointAddress();
				}
				return m_sRemoteEndpointAddress;
			}
		}

		// Jméno volané služby (operace)
		public string MethodName
        {
			get
            {
				// Returns empty, without caching, until the process is initialized, because
				// RestMode reads configuration. After that, REST takes the name from the
				// HttpOperationName message property and SOAP takes it from the last segment of
				// the Action header.
				if (!IsInitialized)
                {
					return string.Empty;
                }
				if (m_sMethodName == null)
				{
					m_sMethodName = RestMode ? GetRestMethodName() : GetSoapMethodName();
                }
				return m_sMethodName;
            }
        }

		// SOAP namespace použitá v requestu
		public string SoapNamespace { get { return m_sSoapNamespace; } }

		// Service namespace získaná z requestu
		public string ServiceNamespace { get { return m_sServiceNamespace; } }

		// Request namespace získaná z requestu
		public string RequestNamespace { get { return m_sRequestNamespace; } }

		// Response namespace získaná z requestu nebo sestavená z názvu služby
		public string ResponseNamespace { get { return m_sResponseNamespace; } }

		// Jméno volané služby v kontraktu (bez mezer, spojovníků a začíná # velkým písmenem)
		protected string ContractMethodName
		{
			get
			{
				// ContractMethodName, RequestXmlElementName and ResponseXmlExpected share one
				// ContractMethodInfo. It is loaded on first use after initialization; before that,
				// these properties report empty or false.
				if (m_oContractMethodInfo == null && IsInitialized)
				{
					m_oContractMethodInfo = GetContractMethodInfo();
				}
				if (m_oContractMethodInfo != null)
				{
					return m_oContractMethodInfo.MethodName;
				}
				return string.Empty;
			}
		}

		// Jméno XML elementu requestu dle jména parametru nebo elementu metody kontraktu
		protected string RequestXmlElementName
		{
			get
			{
				if (m_oContractMethodInfo == null && IsInitialized)
				{
					m_oContractMethodInfo = GetContractMethodInfo();
				}
				if (m_oContractMethodInfo != null)
				{
					return m_oContractMethodInfo.RequestXmlElementName;
				}
				return string.Empty;
			}
		}

		// Flag určující, zda je u metody kontraktu platný request jako XmlElement - je zadáno název XML elementu u parametru
		protected bool RequestXmlExpected
		{
			// True exactly when the contract method takes a single XmlElement parameter. That
			// parameter's name is the element looked up in the SOAP request.
			get { return !string.IsNullOrEmpty(RequestXmlElementName); }
		}

		// Flag určující, zda je u metody kontraktu platný response jako XmlElement - je zadaný XML element jako návratová hodnota
		protected bool ResponseXmlExpected
		{
			get
			{
				if (m_oContractMethodInfo == null && IsInitialized)
				{
					m_oContractMethodInfo = GetContractMethodInfo();
				}
				return (m_oContractMethodInfo != null && m_oContractMethodInfo.ResponseXmlExpected);
			}
		}

		// Flag pro validaci requestu
		private bool ValidateRequest
		{
			// Read on every access, not cached. Defaults to true and gates ValidateRequestData.
			get
            {
				return Configuration.GetParameter(GApplicationCommon.ValidateRequest, true);
			}
		}

		// Flag pro validaci response
		private bool ValidateResponse
		{
			get
            {
				// Read on every access, not cached, and defaults to false. It gates
				// ValidateResponseData and, in GetSchema, the caching of a derived response schema
				// file name.
				return Configuration.GetParameter(GApplicationCommon.ValidateResponse, false);
			}
		}
		
		// Skupina v cache pro uchovávání narazu default schematu response pro request default schema
		internal static string DefaultResponseSchemaFileCacheGroup { get { return "DefaultResponseSchemaFile"; } }

		// Flag pro filtraci nepodporovaných znaků
		public bool FilterUnsupportedChars
        {
			get
            {
				if (!m_bFilterUnsupportedChars.HasValue)
                {
					m_bFilterUnsupportedChars = Configuration.GetParameter("Filter-unsupported-chars", false);
				}
				return m_bFilterUnsupportedChars.Value;
            }
		}

		// Flag pro REST mód
		public bool RestMode
        {
			get
            {
				// Rest-mode, default false, switches method name lookup, request parsing, archive
				// file format and response building between the SOAP and REST paths.
				if (!m_bRestMode.HasValue)
                {
					m_bRestMode = Configuration.GetParameter("Rest-mode", false);
                }
				return m_bRestMode.Value;
            }
		}

		// REST data z requestu
		internal XmlElement RestRequestData { get { return m_oRestRequestData; } }

		// XPath výraz pro prohledání child node elementů
		private static XPathExpression ChildNodesXPath
        {
			get
            {
				// Matches all element children. Used for REST objects outside an Xrg root and for
				// lists of response children.
				if (m_oChildNodesXPath == null)
                {
					m_oChildNodesXPath = XPathExpression.Compile("./*");
				}
				return m_oChildNodesXPath;
            }
		}

		// XPath výraz pro prohledání child nodes XRG elementů bez atributů
		private static XPathExpression ChildElementsXPath
        {
			get
            {
				// Matches element children whose names do not start with the attribute prefix.
				// Under an Xrg root this keeps the prefixed members, which carry attributes, from
				// being turned into elements.
				if (m_oChildElementsXPath == null)
                {
					m_oChildElementsXPath = XPathExpression.Compile(string.Format("./*[starts-with(name(),'{0}') = false()]", m_csAtributePrefix));
                }
				return m_oChildElementsXPath;
            }
		}

		// XPath výraz pro prohledání attributů
		private static XPathExpression AttributesXPath
        {
			get
            {
				if (m_oAttributesXPath == null)
                {
					// Matches all attributes of the current element; used when building the
					// attribute members of a REST response.
					m_oAttributesXPath = XPathExpression.Compile("@*");
				}
				return m_oAttributesXPath;
			}
		}
	
		// XPath výraz pro prohledání child nodes <item> elementů
		private static XPathExpression ItemsXPath
        {
			get
            {
				if (m_oItemsXPath == null)
                {
					// Matches the item children that the JSON reader produces for array entries.
					m_oItemsXPath = XPathExpression.Compile("./item");
				}
				return m_oItemsXPath;
            }
		}

		// XML NamespaceManager pro SOAP XPath výrazy pro SOAP 1.1 a SOAP 1.2
		internal static XmlNamespaceManager SoapNamespaceManager
        {
			get
            {
				// Binds the soap11 and soap12 prefixes that the four SOAP XPath expressions below
				// depend on, so it must exist before any of them is compiled.
				if (m_oSoapNamespaceManager == null)
                {
					m_oSoapNamespaceManager = GetSoapNamespaceManager();
                }
				return m_oSoapNamespaceManager;
            }
        }

		// XPath výraz pro prohledání SOAP 1.1 hlavičky
		private static XPathExpression Soap11HeaderXPath
        {
			get
			{
				if (m_oSoap11HeaderXPath == null)
				{
					// Selects the SOAP 1.1 Header element; ParseSoapHeaders searches it for
					// credentials.
					m_oSoap11HeaderXPath = XPathExpression.Compile("/soap11:Envelope/soap11:Header", SoapNamespaceManager);
				}
				return m_oSoap11HeaderXPath;
			}
		}

		// XPath výraz pro prohledání SOAP 1.2 hlavičky
		private static XPathExpression Soap12HeaderXPath
        {
			get
			{
				if (m_oSoap12HeaderXPath == null)
				{
					m_oSoap12HeaderXPath = XPathExpression.Compile("/soap12:Envelope/soap12:Header", SoapNamespaceManager);
				}
				return m_oSoap12HeaderXPath;
			}
		}

		// XPath výraz pro prohledání request dat SOAP 1.1 elementu
		private static XPathExpression Soap11BodyXPath
        {
			get
            {
				if (m_oSoap11BodyXPath == null)
                {
					// Selects the first element inside Body, which is the operation element of a
					// SOAP 1.1 request. The SOAP 1.2 expression below does the same for the other
					// envelope version.
					m_oSoap11BodyXPath = XPathExpression.Compile("/soap11:Envelope/soap11:Body/*[position() = 1]", SoapNamespaceManager);
				}
				return m_oSoap11BodyXPath;
            }
		}

		// XPath výraz pro prohledání request dat SOAP 1.2 elementu
		private static XPathExpression Soap12BodyXPath
        {
			get
            {
				if (m_oSoap12BodyXPath == null)
                {
					m_oSoap12BodyXPath = XPathExpression.Compile("/soap12:Envelope/soap12:Body/*[position() = 1]", SoapNamespaceManager);
				}
				return m_oSoap12BodyXPath;
            }
		}

		// XPath výraz pro prohledání hlavičky pro REST služby
		private static XPathExpression RestHeaderXPath
		{
			get
			{
				if (m_oRestHeaderXPath == null)
				{
					// Selects every child of the GRestHeader object in the JSON-derived XML;
					// ParseRestRequestHeader reads login and request names from them.
					m_oRestHeaderXPath = XPathExpression.Compile("/root/GRestHeader/*");
				}
				return m_oRestHeaderXPath;
			}
		}

		// Assembly obsahující objekt
		private static Assembly ThisAssembly
        {
			get
            {
				return typeof(GWcfServiceUserProcess).Assembly;
            }
        }

		// Flag zabezpečeného připojení
		public bool SecureConnection
		{
			get
			{
				// Decided once from the endpoint dispatcher's URI scheme. Without an
				// OperationContext the field stays null, the property returns false, and the check
				// runs again on the next read.
				if (!m_bSecureConnection.HasValue)
				{
					SetSecureConnection();
				}
				return (m_bSecureConnection.HasValue && m_bSecureConnection.Value);
			}
		}

		// Aktuální Url služby tzn. úplná cesta k svc souboru
		public Uri EndpointAddress
		{
			get
			{
				// Taken from the request's To header, or else from the ASP.NET request URL;
				// SetEndpointAddress throws when neither is available. EndpointKey, UseMtom and
				// the profile taken from the URL all rely on it, so they need a request context.
				if (m_oEndpointAddress == null)
				{
					SetEndpointAddress();
                }
				return m_oEndpointAddress;
			}
		}

		// Klíč endpointu tzn. Url služby bez http(s), queryString, hostname a slashe na konci v lowercase
		private string EndpointKey
		{
			get
			{
				// Keys the cached application info and configuration per endpoint. GetEndpointKey
				// keeps the scheme, host and path, lowercased, and drops the query, so one .svc
				// reached with different profile query strings shares a single cache entry.
				if (m_sEndpointKey == null)
                {
					m_sEndpointKey = GetEndpointKey();
				}
				return m_sEndpointKey;
			}
		}

		// Flag pro prohlížeč v režimu Cross Origin Resource Sharing
		internal bool IsCors
		{
			// Set by callers. When true, CreateRestResponseMessage adds an
			// Access-Control-Allow-Origin header of '*'.
			get { return m_bIsCors;}
			set { m_bIsCors = value;}
		}

		// Jméno Azure storage účtu
		private string AzureStorageAccountName
		{
			get
			{
				// Cached exactly as configuration returns it. The Azure archive is considered only
				// when ArchivePath is empty and the account name, account key and container name
				// are all non-empty.
				if (m_sAzureStorageAccountName == null)
				{
					m_sAzureStorageAccountName = Configuration.GetParameter("Archive-account-name");
                }
				return m_sAzureStorageAccountName;
			}
		}

		// Klíč Azure storage účtu
		private string AzureStorageAccountKey
		{
			get
			{
				if (m_sAzureStorageAccountKey == null)
				{
					// The account key comes from the server logic, not from configuration.
					m_sAzureStorageAccountKey = GetAzureStorageAccountKey();
				}
				return m_sAzureStorageAccountKey;
			}
		}

		// Jméno Azure storage kontejneru - tzn. jméno container na blob storage
		private string AzureStorageContainerName
		{
			get
			{
				if (m_sAzureStorageContainerName == null)
				{
					m_sAzureStorageContainerName = Configuration.GetParameter("Archive-container-name");
				}
				return m_sAzureStorageContainerName;
			}
		}

		// Jméno Azure storage kontejneru suffix - tzn. suffix jména container na blob storage
		private string AzureStorageContainerNameSuffix
		{
			get
			{
				if (m_sAzureStorageContainerNameSuffix == null)
				{
					// Leading and trailing hyphens are removed and the value is lowercased; for
					// example, '-Test-' becomes 'test', which the container name code then joins
					// with a single hyphen.
					m_sAzureStorageContainerNameSuffix = Configuration.GetParameter("Archive-container-suffix").TrimStart('-').TrimEnd('-').ToLower();
				}
				return m_sAzureStorageContainerNameSuffix;
			}
		}

		// Flag pro použití Azure Storage Blob
		private bool UseAzureStorage
		{
			get
			{
				if (!m_bUseAzureStorage.HasValue)
				{
					// Once a container exists, the answer is true whatever the settings say.
					// Otherwise the Azure archive applies only when no folder archive is
					// configured, so an Archive-path takes precedence.
					m_bUseAzureStorage = (m_oAzureStorageContainer != null) || ((ArchivePath == string.Empty) && (AzureStorageAccountName != string.Empty) && (AzureStorageAccountKey != string.Empty) && (AzureStorageContainerName != string.Empty));
				}
				return m_bUseAzureStorage.Value;
			}
		}

		// Azure Storage Blob Container
		private CloudBlobContainer AzureStorageContainer
		{
			get
			{
				if (m_oAzureStorageContainer == null)
				{
					// Built, and created in storage when missing, on first use by
					// GetAzureStorageContainer. MoveAzureStorageToIxsExt can later replace it with
					// the ixsExt container so that the response follows the request.
					m_oAzureStorageContainer = GetAzureStorageContainer();
				}
				return m_oAzureStorageContainer;
			}
		}

		// Ticket ke sdílení informaci o uživatelské session
		internal IGTicket IssuedTicket
        {
			get
            {
				// Set by other code. OnGetLoginInfo copies it into LoginInfo.Ticket, and a
				// non-null ticket makes OnCloseSession keep session state.
				return m_oIssuedTicket;
            }
			set
            {
				m_oIssuedTicket = value;
            }
        }

		/// <summary>
		/// True only when Use-mtom is set and either Use-mtom-only is set or the endpoint path ends
		/// with '.svc/mtom'. The query is dropped and trailing slashes are trimmed first, so a path
		/// ending in 'Service.svc/mtom/' qualifies. The result decides the .dat archive extension
		/// and affects big data handling.
		/// </summary>
		public bool UseMtom
		{
			get
			{
				if (!m_bUseMtom.HasValue)
				{
					m_bUseMtom = Configuration.GetParameter("Use-mtom", false) && (Configuration.GetParameter("Use-mtom-only", false) || EndpointAddress.GetLeftPart(UriPartial.Path).TrimEnd('/').EndsWith(".svc/mtom", StringComparison.OrdinalIgnoreCase));
				}
				return m_bUseMtom.Value;
			}
		}

		/// <summary>
		/// Temporary files registered for this request; DeleteTempFiles removes each one in
		/// OnRelease and then empties the list.
		/// </summary>
		public List<GTempFile> TempFiles { get; } = new List<GTempFile>();

		/// <summary>
		/// Whether the SOAP headers must carry application trust credentials. The default is true
		/// only for SOAP requests of an initialized process whose phase is one of the three listed
		/// values; once the process is initialized, the AuthServiceTrust parameter can override
		/// that default.
		/// </summary>
		private bool AuthServiceTrust
        {
			get
			{
				bool defaultValue = (!RestMode && IsInitialized && ApplicationInfo.Faze.BaseValueTrimmed.In("GSSAUT01", "GWSAUT03", "GWSAUT04"));
				if (!IsInitialized) return defaultValue;
				return Configuration.GetParameter(GApplicationCommon.AuthServiceTrust, defaultValue);
			}
        }

		/// <summary>
		/// True unless the process is initialized and its phase is one of the same three values.
		/// PrepareRequestBuffer copies large requests to a file only when this holds.
		/// </summary>
		private bool TreatBigData
        {
			get
            {
				return (!IsInitialized || !ApplicationInfo.Faze.BaseValueTrimmed.In("GSSAUT01", "GWSAUT03", "GWSAUT04"));
			}
        }

		#endregion
		#region Konstruktory

		///<summary>
        /// Konstruktor
        ///</summary>

		public GWcfServiceUserProcess()
			: base(GCommon.ApplicationType.WcfService)
		{
			// With stack traces off, REST faults carry the exception's LongMessage instead of the
			// detailed text.
			ExceptionStackTrace = false;
		}
		#endregion
		#region IExtension Members

		/// <summary>
		/// Metoda volaná při přidání rozšíření do OperationContext.
		/// </summary>

		public void Attach(OperationContext owner)
		{
			// Zde se neprovádí nic, protože je inicializace prováděna v metodě Current
		}

		/// <summary>
		/// Metoda volaná při odebrání rozšíření z OperationContext.
		/// </summary>

		public void Detach(OperationContext owner)
		{
			// Zde se neprovádí nic, protože je inicializace prováděna v metodě Current
		}
		#endregion
		#region Protected metody

		/// <summary>
		/// Vrací nově vytvořený objekt typu IGApplicationInfo obsahující informace o aplikaci.
		/// </summary>

		protected override IGApplicationInfo OnCreateApplicationInfo()
		{
			// Application info is shared across requests per endpoint key. The first request
			// builds it from the type of the service instance and the application base directory.
			GApplicationInfo applicationInfo = GetCacheItem<GApplicationInfo>(m_csApplicationInfo, EndpointKey);
			if (applicationInfo == null)
			{
				applicationInfo = new GApplicationInfo(OperationContext.Current.InstanceContext.GetServiceInstance().GetType(), OnGetApplicationPath());
				SetCacheItem(m_csApplicationInfo, EndpointKey, applicationInfo);
			}
			return applicationInfo;
		}

		/// <summary>
		/// Vrací cestu k výchozí konfiguraci.
		/// </summary>

		protected override string OnGetApplicationPath()
		{
			// The same base directory is the root for relative archive and schema paths.
			return AppDomain.CurrentDomain.BaseDirectory;
		}

		/// <summary>
		/// Metoda načítá ze souboru App.config všechny parametry z node ApplicationSettings/AnalyticArchive.Properties.Settings podchycené služby
		/// </summary>

		protected override Hashtable OnLoadConfiguration(IGApplicationInfo applicationInfo)
		{
			// The configuration table is cached per endpoint with an empty CacheItemPolicy. A
			// running service therefore sees later changes only through
			// LoadConfigurationWithoutCaching or after the cache item is removed.
			Hashtable configuration = GetCacheItem<Hashtable>(m_csConfigurationHashtable, EndpointKey);
			if (configuration == null)
			{
				configuration = base.OnLoadConfiguration(applicationInfo);
				SetCacheItem(m_csConfigurationHashtable, EndpointKey, configuration);
			}
			return configuration;
		}

		/// <summary>
		/// Metoda načítá ze souboru App.config všechny parametry z node ApplicationSettings/AnalyticArchive.Properties.Settings podchycené služby bez cachování
		/// </summary>

		protected Hashtable LoadConfigurationWithoutCaching(IGApplicationInfo applicationInfo)
        {
			return base.OnLoadConfiguration(applicationInfo);
		}

		/// <summary>
		/// Kontrola autorizace.
		/// </summary>

		protected override void OnAuthorize()
        {
			// The result starts as Rejected and is replaced only by the provider's answer. The
			// steps depend on each other: LoginInfo must be filled before Authenticate checks the
			// password, the ticket is verified before authorization, and the session chosen by
			// OnOpenSession is opened only after CheckAuthorizationResult has accepted the result.
			GCommon.AuthorizationResult authorizationResult = GCommon.AuthorizationResult.Rejected;
			IGSessionInfo[] availableSessions = null;
			try
            {
				OnGetLoginInfo(authorizationResult);
				Authenticate();
				VerifyTicket();
				authorizationResult = Authorize(out availableSessions);
      			CheckAuthorizationResult(authorizationResult, availableSessions);
				IGSessionInfo sessionInfo = OnOpenSession(availableSessions);
				SetSessionInfo(sessionInfo);
				AuthorizationProvider.OpenSession();
				SetIsAuthorizedFlag(true);
				OnLoadDatabaseConfiguration();
	        }
            finally
            {
				// The authorization provider is released whether authorization succeeded or threw;
				// an exception still propagates afterwards.
				ReleaseAuthorizationProvider();
            }
            // OnRunApplication, which checks ixsExt and moves the archive, runs only after a
            // successful authorization.
            if (IsAuthorized)
            {
				OnRunApplication();
            }
        }

		/// <summary>
		/// Kontrola autorizace.
		/// </summary>

		private GCommon.AuthorizationResult Authorize(out IGSessionInfo[] availableSessions)
		{
			// The password is swapped for an empty secure string while the provider authorizes,
			// and restored in finally. The provider call therefore never sees the password, and
			// the original is back even if the call throws.
			GSecureString securePassword = LoginInfo.SecurePassword;
			try
			{
				LoginInfo.SecurePassword = new GSecureString();
				return AuthorizationProvider.Authorize(out availableSessions);
			}
			finally
			{
				LoginInfo.SecurePassword = securePassword;
			}
		}

		/// <summary>
		/// Metoda vrací informace o přihlášení uživatele.
		/// </summary>

		protected override IGLoginInfo OnGetLoginInfo(GCommon.AuthorizationResult authorizationResult)
		{                                
			// LoginInfo is filled only while its profile is null, so repeated calls within one
			// request reuse the first result.
			if (LoginInfo.Profile.IsNull)
			{
				GCommon.DatabaseType databaseType = GCommon.DatabaseType.Unknown;
				string database = string.Empty;
				string dataSource = string.Empty;
				string ixsIns = string.Empty;
				GCommon.AuthenticationMode authenticationMode = GCommon.AuthenticationMode.Windows;
				GCommon.ProviderType providerType = GCommon.ProviderType.Natural;
				string providerName = "";
                bool useUnicode = false;
                bool isAzure = false;
                // The profile is resolved first because the provider's GetProfile returns the
                // database, data source, provider and Unicode settings for that profile.
                LoginInfo.Profile.DbValue = GetProfile();
				AuthorizationProvider.GetProfile(LoginInfo.Profile.Value, out databaseType, out database, out dataSource, out ixsIns, out authenticationMode, out providerType, out useUnicode, out isAzure, out providerName);
				if (LoginInfo.User.IsNull)
				{
					LoginInfo.User.DbValue = GetUserName();
				}
				// A password that is already set, for example by OpenSession, is kept; otherwise
				// the password comes from the request's security token.
				if (LoginInfo.SecurePassword.IsNullOrEmpty())
				{
					LoginInfo.SecurePassword = new GSecureString(GetPassword());
				}
				LoginInfo.Rezim.DbValue = GetRezim();
				LoginInfo.LoginWin.DbValue = GetWindowsLogin();
				LoginInfo.CompName.DbValue = GetComputerName();
				LoginInfo.IxsIns.DbValue = null;
				LoginInfo.IxsZmp.DbValue = null;
				LoginInfo.LoginAsDBA = false;
				LoginInfo.DatabaseType = databaseType;
				LoginInfo.Database.DbValue = database;
				LoginInfo.DataSource.DbValue = dataSource;
				LoginInfo.LoginDb.DbValue = null;
				LoginInfo.SecurePasswordDb = new GSecureString();
                // LDAP stays LDAP, and without a password the configured type stays. Any other
                // configured type becomes SQL once a password is present; for example, Integrated
                // with a token password is checked as SQL.
                LoginInfo.AuthenticationType = (AuthenticationType == GCommon.AuthenticationType.Ldap || LoginInfo.SecurePassword.IsNullOrEmpty()) ? AuthenticationType : GCommon.AuthenticationType.Sql;
				LoginInfo.ProviderType = providerType;
                LoginInfo.UseUnicode = useUnicode;
                LoginInfo.IsAzure = isAzure;
				LoginInfo.Ticket = IssuedTicket;
				LoginInfo.ProviderName = providerName;
			}
			return LoginInfo;
		}

		// Metoda vrací rezim obsluhy z configu
		protected virtual int GetRezim()
        {
			// Accepted values are 1 to 4. Anything else, including 0 and 5, falls back to 4, which
			// is also the default.
			int rezim = Configuration.GetParameter(GApplicationCommon.DefaultRezim, 4);
			if (rezim <= 0 || rezim >= 5)
            {
				return 4;
            }
			return rezim;
        }
		#endregion
		#region Private metody

		/// <summary>
		/// Ověření platnosti zadaného hesla.
		/// </summary>

		private void Authenticate()
		{
			// With a password present, it is verified against LDAP or against the stored service
			// password. Without one, only authentication types that need no password pass.
			if (!LoginInfo.SecurePassword.IsNullOrEmpty())
			{
                string user = string.Empty;
				string password = string.Empty;
				string ixsExt = string.Empty;                                                 
				string ixsIns = string.Empty;
				bool valid = false;

				// LDAP Autentizace
				if (AuthenticationType == GCommon.AuthenticationType.Ldap)
				{
					// LDAP needs the clear password, so only a UserNameSecurityToken is accepted
					// and a digest token is rejected.
					if (RequestSecurityToken as UserNameSecurityToken == null)
					{
						throw new GException(23200142, ThisAssembly);
					}
					valid = AuthorizationProvider.AuthenticateLdapUser(LoginInfo);
				}

				// SQL Autentizace
				else
				{
					// An account locked after wrong attempts is refused before the stored
					// credentials are read.
					if (AuthorizationProvider.CheckWrongLoginLock(LoginInfo.Profile.BaseValueTrimmed, LoginInfo.User.BaseValueTrimmed))
					{
						throw new GException(23200153, ThisAssembly);
					}

					// The provider returns the stored password in a form that GCover.Uncover turns
					// into plain text, together with optional overrides for the user, ixsExt and
					// ixsIns.
					AuthorizationProvider.AuthenticateWebService(out user, out password, out ixsExt, out ixsIns);
					// An empty stored password leaves valid false, so the request fails below.
					if (password != string.Empty)
					{
						string plainPassword = GCover.Uncover(password);
						// For a digest token, the uncovered password is checked against the
						// digest. On success it replaces the password in LoginInfo, so later steps
						// hold the clear value. A plain token is compared directly.
						if (RequestSecurityToken as GPasswordDigestToken != null)
						{
							valid = ((GPasswordDigestToken)RequestSecurityToken).ValidatePassword(plainPassword);
                            if (valid)
							{
								LoginInfo.SecurePassword = new GSecureString(plainPassword);
							}
						}
						else
						{
							valid = LoginInfo.SecurePassword.Secret == plainPassword;
						}
					}
					// Every SQL attempt that reached the password check reports its outcome to
					// SetWrongLoginAttempts.
					AuthorizationProvider.SetWrongLoginAttempts(LoginInfo.Profile.BaseValueTrimmed, LoginInfo.User.BaseValueTrimmed, valid);
				}

				if (valid)
				{
					// Non-empty values from the provider override the request's user, the
					// configured ixsExt and LoginInfo.IxsIns; empty values leave them unchanged.
					if (user != string.Empty)
                    {
						LoginInfo.User.DbValue = user;
					}
					if (ixsExt != string.Empty)
					{
						Configuration.SetParameter(GApplicationCommon.IxsExt, ixsExt);
                    }
					if (ixsIns != string.Empty)
					{
						LoginInfo.IxsIns.DbValue = ixsIns;
					}
				}
				else
				{
					throw new GException(23200015, ThisAssembly);
				}
			}
			else
			{
				// Without a password, SQL and LDAP fail, Integrated fails for an empty or
				// anonymous user, and any other type passes.
				if (AuthenticationType == GCommon.AuthenticationType.Sql || AuthenticationType == GCommon.AuthenticationType.Ldap)
				{
					throw new GException(23200016, ThisAssembly);
				}
				if (AuthenticationType == GCommon.AuthenticationType.Integrated && LoginInfo.User.BaseValue.In(string.Empty, GCommon.AnonymousLogin))
				{
					throw new GException(23200022, ThisAssembly);
				}
			}
		}

		/// <summary>
		/// Ověření ticketu
		/// </summary>

		private void VerifyTicket()
        {
			// The ticket is verified only when no IxsIns is known yet. A non-blank value returned
			// by the provider is stored trimmed.
			if (LoginInfo.Ticket != null && LoginInfo.IxsIns.IsNullOrEmpty)
            {
				string ixsIns;
				AuthorizationProvider.VerifyTicket(out ixsIns);
				if (!string.IsNullOrWhiteSpace(ixsIns))
				{
					LoginInfo.IxsIns.DbValue = ixsIns.Trim();
				}
			}
		}

		/// <summary>
		/// Kontrola vyhodnocení autorizace.
		/// </summary>

		protected void CheckAuthorizationResult(GCommon.AuthorizationResult authorizationResult, IGSessionInfo[] availableSessions)
		{
			// On any result other than Granted, the first available session, if there is one, is
			// passed to the exception helper.
			if (authorizationResult != GCommon.AuthorizationResult.Granted)
			{
				IGSessionInfo sessionInfo = null;
				if (availableSessions != null && availableSessions.Length > 0)
                {
					sessionInfo = availableSessions[0];
                }
				GApplicationCommon.ThrowPostAuthorizationException(authorizationResult, sessionInfo, GResources.GetResourceText(ThisAssembly, 23230001, true));
			}
		}

		/// <summary>
		/// Metoda je volána při inicializaci autorizace.
		/// </summary>

		protected override IGSessionInfo OnOpenSession(IGSessionInfo[] availableSessions)
		{
			// When the request has an ixsFun attribute, the session whose trimmed IxsFun matches
			// it exactly is required. Without that attribute the first available session is used.
			if (availableSessions == null || availableSessions.Length < 1)
			{
				throw new GException(23200014, ThisAssembly);
			}

			if (RequestIxsFun != string.Empty)
			{
				foreach (IGSessionInfo sInfo in availableSessions)
				{
					if (sInfo.IxsFun.BaseValueTrimmed == RequestIxsFun)
					{
						return sInfo;
					}
				}
				throw new GException(23200119, ThisAssembly);
			}
			return availableSessions[0];
		}

		/// <summary>
		/// Metoda je volána při ukončení session.
		/// </summary>

		protected override void OnCloseSession()
        {
			// Session state is saved when a ticket was issued or when the session should not end.
			// Only otherwise are the cached session items released before closing.
			bool saveSessionState = IssuedTicket != null || !EndSession;
			if (!saveSessionState)
			{
				ReleaseCachedSessionItems();
			}
			AuthorizationProvider.CloseSession(saveSessionState);
		}

        /// <summary>
        /// Spuštění aplikace.
        /// </summary>

        protected override void OnRunApplication()
        {
			// VerifyIxsExt may set the IxsExt configuration value. The archive move that follows
			// uses that value to name the target folder or container.
			base.OnRunApplication();
			VerifyIxsExt();
			if (ArchiveIxsExtMode)
			{
				if (UseAzureStorage)
				{
					MoveAzureStorageToIxsExt();
				}
				else
				{
					MoveArchiveToIxsExt();

				}
			}
		}

		/// <summary>
		/// Vrací připojení k databázi. Databázové připojení je open, pokud je open session.
		/// Poskytovatel je určen v metodě OnGetProvider.
		/// </summary>

		protected override IGAuthorizationProvider GetAuthorizationProvider()
		{
			// With AuthCache on, the base provider is wrapped in GWcfServiceAutorizationProvider;
			// otherwise it is used directly.
			IGAuthorizationProvider authorizationProvider = base.GetAuthorizationProvider();
			if (AuthCache)
			{
				authorizationProvider = new GWcfServiceAutorizationProvider(authorizationProvider);
			}
			return authorizationProvider;
		}
		#endregion
        #region Public metody

        // Metoda otevře session pro služby obsahující autorizaci v requestu, místo hlavičky 
        public void OpenSession(string login, string password)
        {
        	// Both values are trimmed and must be non-empty. The process must be initialized and
        	// not yet authorized.
        	login = (login == null ? string.Empty : login.Trim());
            if (login == string.Empty)
            {
                throw new GArgumentNullException(23200017, "login");
            }

            password = (password == null ? string.Empty : password.Trim());
            if (password == string.Empty)
            {
                throw new GArgumentNullException(23200018, "password");
            }

            if (!IsInitialized)
            {
                throw new GException(23200019, ThisAssembly);
            }

            if (IsAuthorized)
            {
                throw new GException(23200020, ThisAssembly);
            }

            if (login.Length < 14 || login[12] != '\\')
            {
                if (Configuration.IxsExt == string.Empty)
                {
                    throw new GException(23200021, ThisAssembly);
                }
                LoginInfo.User.DbValue = string.Concat(Configuration.IxsExt, '\\', login);
            }
            else
            {
                LoginInfo.User.DbValue = login;
            }
            // OnGetLoginInfo keeps a password set here, so OpenSession authenticates with it
            // instead of with a token.
            LoginInfo.SecurePassword = new GSecureString(password);
            OpenSession();
        }

		/// <summary>
		/// Deletes the big data file and the registered temporary files before the base release.
		/// </summary>
		protected override void OnRelease()
		{
			DeleteBigDataFile();
			DeleteTempFiles();
			base.OnRelease();
		}

		#endregion
		#region Internal metody

        // Metoda zpracovává request webové služby ze souboru
        internal MessageBuffer PrepareRequestBuffer(Message message)
        {
            // SetArchiveKey runs first because every archive file name is built from the key. When
            // the raw request file has been moved into the archive, it takes the place of the XML
            // archive of the request.
            try
            {
                SetArchiveKey();
                var moved = WriteRawRequestToArchive(message);

                // A Message can be read only once, so it is buffered, and each later consumer
                // creates its own copy from the buffer. int.MaxValue lets the buffer grow up to
                // that many bytes.
                MessageBuffer buffer = message.CreateBufferedCopy(int.MaxValue);

                if (!moved)
                {
                    WriteRequestToArchive(buffer.CreateMessage());
                }

                // Big data handling looks at the request archive file chosen above, so it has to
                // follow the archive write.
                if (TreatBigData)
                {
                    CreateBigDataFile(buffer);
                }
                
                return buffer;
            }
            catch (Exception exception)
            {
                // Errors other than GException are wrapped in one request-processing error, while
                // GExceptions pass through unchanged; the other methods use the same pattern with
                // their own codes.
                if (!(exception is GException))
                {
                    exception = new GException(23200113, ThisAssembly, exception);
                }
                throw exception;
            }
        }

        // Metoda zpracovává request webové služby
        internal XPathNavigator ParseRequestData(MessageBuffer buffer, EnvelopeVersion version)
        {
            try
            {
                XPathNavigator navigator = null;
                // REST reads the JSON body once through a reader, while SOAP parsing works on
                // navigators created from the buffer.
                if (RestMode)
                {
                    using (XmlDictionaryReader reader = buffer.CreateMessage().GetReaderAtBodyContents())
                    {
                        navigator = ParseRestRequestData(reader);
                    }
                }
                else
                {
                    navigator = ParseSoapRequestData(buffer, version);
                }

                // A contract method that takes an XmlElement needs request data; a null navigator
                // here means the body had no matching element.
                if (RequestXmlExpected && navigator == null)
                {
                    throw new GException(23200052, ThisAssembly);
                }

                // The ixsExt and ixsFun attributes are read from the payload root when it is an
                // Xrg element.
                GetRequestRootAttributes(navigator);

                return navigator;
            }
            catch (Exception exception)
            {
                if (!(exception is GException))
                {
                    exception = new GException(23200023, ThisAssembly, exception);
                }
                throw exception;
            }
        }

		// Metoda vrací response namespace
		private string GetResponseNamespace()
        {
			try
            {
                // Cached per method and request namespace. A null from the contract's
                // GetResponseNamespace is stored as an empty string, so the call is not repeated.
                string cacheGroup = "ResponseNamespace";
                string cacheKey = string.Join("#", MethodName, RequestNamespace);
                string responseNamespace = GetCacheItem<string>(cacheGroup, cacheKey);
                if (responseNamespace == null)
                {
                    responseNamespace = CallContractStaticMethod<string>("GetResponseNamespace", MethodName, RequestNamespace);
                    responseNamespace = (responseNamespace == null ? string.Empty : responseNamespace.Trim());
                    SetCacheItem(cacheGroup, cacheKey, responseNamespace);
                }
                return responseNamespace;
            }
            catch (Exception exception)
            {
                throw new GException(23200073, ThisAssembly, exception, MethodName);
            }
        }

		// Metoda parsuje request element service a vyhledá atributy pro login
		private void GetRequestRootAttributes(XPathNavigator navigator)
        {
            
			try
            {
                // Only an Xrg root carries login attributes; any other root leaves ixsExt and
                // ixsFun empty.
                if (navigator != null && navigator.LocalName == m_csXrg)
				{
					m_sRequestIxsExt = navigator.GetAttribute("ixsExt", string.Empty).Trim();
					m_sRequestIxsFun = navigator.GetAttribute("ixsFun", string.Empty).Trim();
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200024, ThisAssembly, exception);
            }
		}

		// Metoda provádí serializaci requestu
		private void CreateBigDataFile(MessageBuffer buffer)
        {
			string dataFile = null;
			try
			{
				// Only SOAP requests are copied out. A file is written when there is no request
				// archive file, or when the archive holds raw MTOM data (.dat), which
				// ReloadBigData does not load as XML.
				if (!RestMode)
				{
					if (string.IsNullOrEmpty(m_sRequestArchiveFile) || (UseMtom && ArchiveRawData))
					{
						// With raw MTOM data, a small archive file means a small request, so
						// serialization is skipped: a 500 KB .dat file writes nothing, while a 3
						// MB one leads to a temporary XML file.
						if (string.IsNullOrEmpty(m_sRequestArchiveFile) || new FileInfo(m_sRequestArchiveFile).Length > BigDataLimit)
						{
							dataFile = GTempFiles.CreateRegisteredTempFile();
							using (var writer = new GWebServiceArchiveWriter(dataFile, Encoding.UTF8, ArchiveBinaryData))
							{
								writer.Formatting = Formatting.Indented;
								writer.WriteStartDocument();
								buffer.CreateMessage().WriteMessage(writer);
							}
							// The file is kept only if the serialized XML itself exceeds 2,097,152
							// bytes; otherwise it is deleted at once.
							if (new FileInfo(dataFile).Length > BigDataLimit)
							{
								m_sBigDataFile = dataFile;
							}
							else
							{
								DeleteBigDataFile(dataFile);
							}
						}
					}
				}
			}
			catch (Exception exception)
			{
				// A partly written file is removed before the error is raised.
				DeleteBigDataFile(dataFile);
				throw new GException(23200147, ThisAssembly, exception);
			}
		}

		// Metoda maže zpracovávaly bigData file
		private void DeleteBigDataFile(string filePath = null)
		{
			try
			{
				// Without an argument, the current big data file is removed. The field is cleared
				// in finally either way, so a later ReloadBigData no longer finds the file.
				if (string.IsNullOrWhiteSpace(filePath))
				{
					filePath = m_sBigDataFile;
				}
				DeleteTempFile(filePath);
			}
			finally
			{
				m_sBigDataFile = null;
			}
		}

        // Metoda mazaí dočasné soubory
        private void DeleteTempFiles()
        {
            try
            {
                // The list is emptied in finally, so a second release does not touch the same
                // paths again.
                foreach (var tempFile in TempFiles)
                {
                    DeleteTempFile(tempFile.Path);
                }
            }
            finally
            {
                TempFiles.Clear();
            }
        }

        // Metoda maže dočasný soubory
        private void DeleteTempFile(string filePath)
        {
            try
            {
                // Missing paths are skipped, and any error from the deletion is caught here and
                // does not reach the caller.
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    GTempFiles.DeleteRegisteredTempFile(filePath);
                }
            }
            catch { }
        }

		// Metoda zapisuje request do archivu
		private bool WriteRawRequestToArchive(Message message)
        {
			try
			{
				bool moved = false;
				// The encoder may have written the raw request to a file and recorded its path in
				// the message properties. With Archive-raw-data on, that file is moved into the
				// folder archive, or uploaded to Azure and then deleted. Returning true tells the
				// caller to skip the XML archive.
				if (ArchiveRawData)
                {
					if (message != null && message.Properties != null && message.Properties.ContainsKey(GMessageEncoder.RawRequestFile))
                    {
						if (message.Properties[GMessageEncoder.RawRequestFile] is string rawRequestFile && File.Exists(rawRequestFile))
						{
							if (ArchivePath != string.Empty)
							{
								// Only the folder branch records the request file for
								// MoveArchiveToIxsExt and big data handling; the Azure branch
								// leaves m_sRequestArchiveFile unset.
								m_sRequestArchiveFile = GetRequestArchivePath();
								File.Move(rawRequestFile, m_sRequestArchiveFile);
								moved = true;
							}
							else if (UseAzureStorage)
							{
								MoveFileToAzureStorage(rawRequestFile, GetRequestArchivePath());
								moved = true;
							}
						}
					}
				}
				return moved;
			}
			catch (Exception exception)
			{
				throw new GException(23200112, 23200001, ThisAssembly, exception);
			}
		}

		// Metoda zapisuje request do archivu
		private void WriteRequestToArchive(Message message)
        {
			try
            {
				// The folder archive takes precedence over Azure; with neither configured, nothing
				// is written.
				if (ArchivePath != string.Empty)
				{
					m_sRequestArchiveFile = GetRequestArchivePath();
					WriteFileToArchive(message, m_sRequestArchiveFile);
				}
				else if (UseAzureStorage)
				{
					WriteToAzureStorage(message, GetRequestArchiveFile());
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200001, ThisAssembly, exception);
            }
		}

		// Metoda zapisuje odpověď do archivu
		internal void WriteResponseToArchive(Message message)
        {
            try
            {
				if (ArchivePath != string.Empty)
				{
					// A fault message gets the .Fault name instead of .Response, so both outcomes
					// of one request share the same archive key.
					WriteFileToArchive(message, GetResponseArchivePath(IsFaultMessage(message)));
				}
				else if (UseAzureStorage)
				{
					WriteToAzureStorage(message, GetResponseArchiveFile(IsFaultMessage(message)));
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200006, ThisAssembly, exception);
            }
        }

		// Metoda zapisuje SOAP nebo REST zprávu do souboru
		private void WriteFileToArchive(Message message, string filePath)
		{
			try
			{
				// REST bodies are stored as JSON. A Binary element carries the raw body as base64
				// and is written as decoded UTF-8 text; any other body is XML produced by the JSON
				// reader and is written back out as JSON.
				if (RestMode)
				{
					using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
					{
						reader.MoveToContent(); // Mono's GetReaderAtBodyContents starts before the body's element.
						if (reader.LocalName == m_csBinaryElementName)
						{
							reader.ReadStartElement(m_csBinaryElementName);
							using (StreamWriter writer = new StreamWriter(filePath))
							{
								writer.Write(Encoding.UTF8.GetString(reader.ReadContentAsBase64()));
							}
						}
						else
						{
							using (FileStream stream = new FileStream(filePath, FileMode.Create))
							using (XmlDictionaryWriter jsonWriter = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8))
							{
								jsonWriter.WriteNode(reader, false);
							}
						}
					}
				}
				else
				{
					// SOAP messages are written as indented XML by the archive writer, which
					// receives the binary data flag.
					using (GWebServiceArchiveWriter writer = new GWebServiceArchiveWriter(filePath, Encoding.UTF8, ArchiveBinaryData))
					{
						writer.Formatting = Formatting.Indented;
						writer.WriteStartDocument();
						message.WriteMessage(writer);
					}
				}
			}
			catch (Exception exception)
			{
				// A half-written file is deleted before the error is reported together with the
				// path.
				DeleteFile(filePath);
				throw new GException(23200002, ThisAssembly, exception, filePath);
			}
		}

		// Metoda maže soubor
		private void DeleteFile(string filePath)
		{
            try
            {
				if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
					File.Delete(filePath);
				}
			}
			catch {}
		}

		// Metoda vrací cestu, kam se zapíše request do archivu (v případě delete new .Request musí být v promněné)
		private string GetRequestArchivePath()
		{
			// Joins the archive folder with the request file name; for key K and a SOAP request
			// the file is K.Request.xml inside ArchivePath.
			return Path.Combine(ArchivePath, GetRequestArchiveFile());
		}

		// Metoda vrací cestu, kam se zapíše odpověď do archivu
		internal string GetResponseArchivePath(bool isFault)
		{
			return Path.Combine(ArchivePath, GetResponseArchiveFile(isFault));
		}

		// Metoda vrací jméno souboru, kam se zapíše request do archivu
		private string GetRequestArchiveFile()
        {
			// A name is key, kind and format extension: for key K, a SOAP request is
			// 'K.Request.xml', a raw MTOM request 'K.Request.dat' and a REST request
			// 'K.Request.json', while a SOAP fault is 'K.Fault.xml'.
			return string.Format("{0}{1}{2}", ArchiveKey, m_csArchiveRequestFileExtension, GetArchiveFileExtension(false));
		}

		// Metoda vrací jméno souboru, kam se zapíše odpověď do archivu
		private string GetResponseArchiveFile(bool isFault)
        {
			return string.Format("{0}{1}{2}", ArchiveKey, (isFault ? m_csArchiveFaultFileExtension : m_csArchiveResponseFileExtension), GetArchiveFileExtension(isFault));
		}

		// Metoda vrací jméno souboru, kam se zapíše zpráva do archivu
        // Pro dat soubor se vrací příponu .dat
		private string GetArchiveFileExtension(bool isFault)
        {
			// REST always uses .json. The .dat extension is used for non-fault names when raw MTOM
			// archiving is on; faults keep .xml.
			if (RestMode)
            {
				return ".json";
            }
			if (UseMtom && ArchiveRawData && !isFault)
			{
				return ".dat";
			}
			return ".xml";
		}

		/// <summary>
		/// Vrací cestu pro archiv.
		/// </summary>

		private string GetArchivePath()
		{
			// An empty Archive-path turns off the folder archive. A relative path is resolved
			// against the application base directory, and the folder must exist.
			string archivePath = Configuration.GetParameter("Archive-path");
			if (archivePath != string.Empty)
			{
				if (!Path.IsPathRooted(archivePath))
				{
					archivePath = Path.Combine(OnGetApplicationPath(), archivePath);
				}
				if (!Directory.Exists(archivePath))
				{
					// The field is set before throwing, so after one failure the archive path
					// reads as empty for the rest of the request.
					m_sArchivePath = string.Empty;
					throw new GException(23200003, ThisAssembly, archivePath);
				}
				// In multitenant mode, a subfolder named after the profile is used only if it
				// already exists; otherwise files stay in the base folder.
				if (ArchiveMultitenantMode)
                {
					string profile = LoginInfo.Profile.BaseValueTrimmed;
					if (profile == string.Empty)
                    {
						profile = FindProfile();
                    }
					if (profile != string.Empty)
                    {
						string profilePath = Path.Combine(archivePath, profile);
						if (Directory.Exists(profilePath))
                        {
							archivePath = profilePath;
                        }
					}
				}
			}
			return archivePath;
		}

		// Metoda vytváří klíč archivu
		private void SetArchiveKey()
        {
            try
            {
				// The key is the phase, the method name with invalid file name characters
				// replaced, the local time and a request counter. For example, phase F, method
				// Get-data and counter 7 give 'F.Get-data.yyMMdd.HHmmss.007' with the current date
				// and time filled in; a counter of 1234 keeps all four digits.
				m_sArchiveKey = (string)ApplicationInfo.Faze;
				if (MethodName != string.Empty)
				{
					m_sArchiveKey += ".";
					m_sArchiveKey += GetArchiveFileNamePart(MethodName);
                }
				m_sArchiveKey += DateTime.Now.ToString(".yyMMdd.HHmmss.");
				m_sArchiveKey += RequestCounter.ToString("000");
			}
			catch (Exception exception)
            {
				throw new GException(23200005, ThisAssembly, exception);
            }
		}

		// Metoda nahrazuje znaky, které nejsou platné ve jménu souboru
		private static string GetArchiveFileNamePart(string value)
		{
			char[] invalidChars = Path.GetInvalidFileNameChars();
			StringBuilder result = new StringBuilder(value.Length);
			foreach (char chr in value)
			{
				// Each character that is invalid in a file name becomes '_', so 'a/b' becomes
				// 'a_b' wherever '/' is invalid.
				result.Append(Array.IndexOf(invalidChars, chr) >= 0 ? '_' : chr);
			}
			return result.ToString();
		}

		// Metoda přesouvá soubor archivu requestu a odpovědi do podsložky ixsExt
		private void MoveArchiveToIxsExt()
        {
            try
            {
				// Runs only when this request wrote a folder archive file and an ixsExt is known,
				// and only if the ixsExt subfolder already exists. The archive path is then
				// switched to that folder, so the response file lands next to the request.
				if (m_sRequestArchiveFile != null && Configuration.IxsExt != string.Empty)
				{
					string ixsExtPath = Path.Combine(ArchivePath, Configuration.IxsExt);
					if (Directory.Exists(ixsExtPath))
                    {
						File.Move(m_sRequestArchiveFile, Path.Combine(ixsExtPath, Path.GetFileName(m_sRequestArchiveFile)));
						m_sArchivePath = ixsExtPath;
                    }
				}
            }
			catch (Exception exception)
            {
				throw new GException(23200141, ThisAssembly, exception);
            }
			finally
            {
				// The request file reference is cleared whether or not the move happened.
				m_sRequestArchiveFile = null;
            }
		}

		#region Azure storage

		// Metoda vrací Azure storage account key
		private string GetAzureStorageAccountKey()
		{
			try
			{
				return WebServiceServerLogic.GetAzureStorageAccountKey();
			}
			catch (Exception exception)
			{
				throw new GException(23200127, ThisAssembly, exception);
			}
		}

		// Metoda vrací Azure blob storage client
		private CloudBlobClient GetAzureStorageClient()
		{
			try
			{
				// Setting Archive-blob-endpoint points the archive at another blob service (e.g. Azurite)
				string blobEndpoint = Configuration.GetParameter("Archive-blob-endpoint");
				// Both connection strings use the same account name and key; only the endpoint
				// part differs.
				if (blobEndpoint != string.Empty)
				{
					return CloudStorageAccount.Parse(string.Format("AccountName={0};AccountKey={1};BlobEndpoint={2}", AzureStorageAccountName, AzureStorageAccountKey, blobEndpoint)).CreateCloudBlobClient();
				}

				return CloudStorageAccount.Parse(string.Format("DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1};EndpointSuffix=core.windows.net", AzureStorageAccountName, AzureStorageAccountKey)).CreateCloudBlobClient();
			}
			catch (Exception exception)
			{
				throw new GException(23200156, ThisAssembly, exception);
			}
		}

		// Metoda vrací Azure storage blob container (navázáno jméno profilu na jméno container)
		private CloudBlobContainer GetAzureStorageContainer()
		{
			CloudBlobContainer container = null;

			try
			{
				var blobClient = GetAzureStorageClient();

				// Multitenant mode appends the lowercased profile to the container name and puts
				// blobs under a folder named after the phase. The suffix goes after the profile,
				// so container 'arch', profile 'P1' and suffix 'test' give 'arch-p1-test'.
				if (ArchiveMultitenantMode)
				{
					var profile = FindProfile();

					if (profile != string.Empty)
					{
						// Pro multi mód se na jméno container přidá jméno profilu
						m_sAzureStorageContainerName = m_sAzureStorageContainerName + "-" + profile.ToLower();
					}

					AzureStorageFolder = $"{ApplicationInfo.Faze.BaseValueTrimmed}/";
				}

                if (AzureStorageContainerNameSuffix != string.Empty)
                {
					// Přidání suffix na konec názvu containeru z configu (cx-archive-services => cx-archive-services-suffix)
					m_sAzureStorageContainerName = m_sAzureStorageContainerName + "-" + AzureStorageContainerNameSuffix;
                }

				// The container is created when missing and must exist afterwards; otherwise
				// archiving fails with an error.
				container = blobClient.GetContainerReference(AzureStorageContainerName);

				CreateAzureStorageContainer(container);
			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200124, ThisAssembly, exception);
				}
				throw exception;
			}

			if (container == null || !container.Exists())
			{
				throw new GException(23200125, ThisAssembly);
			}

			return container;
		}

		// Metoda vytvoří storage container
		private void CreateAzureStorageContainer(CloudBlobContainer container)
		{
			try
			{
				if (container == null)
				{
					throw new GArgumentNullException(23200159, "container");
				}

				// CreateIfNotExists leaves an existing container as it is.
				container.CreateIfNotExists();
			}
			catch (Exception exception)
			{
				throw new GException(23200158, ThisAssembly, exception, container?.Name ?? string.Empty);
			}
		}

		// Metoda zapisuje SOAP nebo REST zprávu do Azure Storage Blob
		private void WriteToAzureStorage(Message message, string fileName)
		{
			XmlDictionaryWriter writer = null;
            try
            {
				// Blob names carry the folder prefix set in multitenant mode, so the request and
				// response blobs of one phase share a folder.
				var blob = GetAzureStorageBlob(AzureStorageContainer, fileName);

				// REST bodies follow the same JSON rules as in WriteFileToArchive. The JSON is
				// written to memory, and the stream is rewound so the upload starts at its
				// beginning.
				if (RestMode)
				{
					using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
					{
						if (reader.LocalName == m_csBinaryElementName)
						{
							reader.ReadStartElement(m_csBinaryElementName);

							blob.UploadText(Encoding.UTF8.GetString(reader.ReadContentAsBase64()));
						}
						else
						{
							using (MemoryStream memoryStream = new MemoryStream())
							{
								writer = JsonReaderWriterFactory.CreateJsonWriter(memoryStream, Encoding.UTF8);
								writer.WriteNode(reader, false);
								writer.Flush();
								memoryStream.Position = 0;

								blob.UploadFromStream(memoryStream);
							}
						}
					}
				}
				else
				{
					// SOAP messages are rendered to a string by the archive writer and uploaded as
					// text.
					using (StringWriter stringWriter = new StringWriter())
					{
						using (GWebServiceArchiveWriter writerWeb = new GWebServiceArchiveWriter(stringWriter, ArchiveBinaryData))
						{
							writerWeb.Formatting = Formatting.Indented;
							writerWeb.WriteStartDocument();
							message.WriteMessage(writerWeb);
						}

						// Upload from memoryStream fungovalo až od verze 10 ne 7 proto nahrávání z textu
						blob.UploadText(stringWriter.ToString());
					}
				}
			}
			catch (Exception exception)
			{
				throw new GException(23200126, ThisAssembly, exception);
			}
			finally
            {
				// The JSON writer is disposed in finally because it is declared outside the using
				// blocks.
				writer?.Dispose();
            }
		}

		// Metoda přesune soubor do archive service do Azure storage
		private void MoveFileToAzureStorage(string filePath, string archiveName)
		{
			try
			{
				// The local raw request file is deleted only after the upload succeeded; on
				// failure it stays on disk.
				var blob = GetAzureStorageBlob(AzureStorageContainer, archiveName);

				blob.UploadFromFile(filePath);

				DeleteFile(filePath);
			}
			catch (Exception exception)
			{
				throw new GException(23200128, 23200126, ThisAssembly, exception);
			}
		}

		private CloudBlockBlob GetAzureStorageBlob(CloudBlobContainer container, string fileName)
        {
			// Every blob reference is built here, so the folder prefix is applied the same way
			// everywhere.
			return container.GetBlockBlobReference(AzureStorageFolder + fileName);
        }

		// Metoda přesune archivní soubor v Azure Storage Blob do IxsExt
		// Z <jméno archivu> + suffix na <jméno archivu> + <IdxExt> + suffix
		private void MoveAzureStorageToIxsExt()
		{
			try
			{
				// Works on the request blob written under the current key. The target container
				// name puts the lowercased ixsExt before the suffix: 'arch-test' with suffix
				// 'test' and ixsExt X1 becomes 'arch-x1-test', and without a suffix 'arch' becomes
				// 'arch-x1'.
				if (Configuration.IxsExt != string.Empty)
				{
					var sourceBlobName = GetRequestArchiveFile();
					var sourceBlob = GetAzureStorageBlob(AzureStorageContainer, sourceBlobName);
					if (sourceBlob != null && sourceBlob.Exists())
					{
						string ixsExtContainerName = string.Empty;

						if (AzureStorageContainerNameSuffix != string.Empty)
                        {
							ixsExtContainerName = AzureStorageContainerName.Replace(AzureStorageContainerNameSuffix, string.Empty) + Configuration.IxsExt.ToLower() + "-" + AzureStorageContainerNameSuffix;
						}
                        else
                        {
							ixsExtContainerName = AzureStorageContainerName + "-" + Configuration.IxsExt.ToLower();
						}

						CloudBlobContainer ixsExtContainer = AzureStorageContainer.ServiceClient.GetContainerReference(ixsExtContainerName);

						CreateAzureStorageContainer(ixsExtContainer);

						if (ixsExtContainer.Exists())
						{
							var destinationBlob = GetAzureStorageBlob(ixsExtContainer, sourceBlobName);

							// The request blob is copied into the ixsExt container and the source
							// is deleted together with its snapshots. The fields are then switched
							// so the response blob is written to the new container.
							destinationBlob.StartCopy(sourceBlob);

							sourceBlob.Delete(DeleteSnapshotsOption.IncludeSnapshots);

							// Zmenit jmeno containeru na Configuration.IxsExt
							m_sAzureStorageContainerName = ixsExtContainerName;

							// Zmenit Container na Configuration.IxsExt
							m_oAzureStorageContainer = ixsExtContainer;
						}
					}
				}
			}
			catch (Exception exception)
			{
				throw new GException(23200157, ThisAssembly, exception);
			}
		}

		#endregion

		// User cache
		internal static T GetCacheItem<T>(string group, string key) where T : class
        {
			try
            {
				// Cache reads and writes go through one static lock. Items live in the
				// process-wide MemoryCache under the key 'group#key'.
				lock (m_coStaticLock)
                {
					return MemoryCache.Default[GetCacheKey(group, key)] as T;
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200047, 23200030, ThisAssembly, exception);
            }
        }

		internal static void SetCacheItem(string group, string key, object item)
        {
			try
            {
				// Null items are not stored, so a lookup that produced nothing runs again on the
				// next request. The empty CacheItemPolicy sets no expiry.
				if (item != null)
                {
					lock (m_coStaticLock)
                    {
						MemoryCache.Default.Set(GetCacheKey(group, key), item, new CacheItemPolicy());
					}
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200048, 23200031, ThisAssembly, exception);
            }
        }

		/// <summary>
		/// Removes one entry under the same composite key, so the caller must pass the same group
		/// and key that were used when storing.
		/// </summary>
		internal static void RemoveCacheItem(string group, string key)
        {
			try
            {
				lock (m_coStaticLock)
				{
					MemoryCache.Default.Remove(GetCacheKey(group, key));
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200049, 23200032, ThisAssembly, exception);
            }
        }

		/// <summary>
		/// Joins group and key with '#'; for example, group RequestXsd and key 'Get-data#ns' give
		/// 'RequestXsd#Get-data#ns'.
		/// </summary>
		private static string GetCacheKey(string group, string key)
        {
			return string.Join("#", group, key);
        }

		// Metoda programově validuje request
		internal void ValidateRequestData(XPathNavigator navigator)
        {
			try
            {
				// Validation runs only when it is enabled, when the contract takes an XmlElement
				// and when the payload was found. A missing schema also skips it.
				if (ValidateRequest && RequestXmlExpected && navigator != null)
                {
					XmlSchemaSet xmlSchemaSet = GetRequestSchema();
					if (xmlSchemaSet != null)
                    {
						// Mono's message navigator gives a null BaseURI, which Mono's validating reader refuses.
						using (XmlReader reader = navigator.BaseURI != null ? navigator.ReadSubtree() : XmlReader.Create(new StringReader(navigator.OuterXml)))
						{
							// Any schema error throws from OnValidateRequestEvent, which stops
							// validation at the first error.
							Validate(reader, xmlSchemaSet, OnValidateRequestEvent);
						}
					}
				}
			}
			catch (Exception exception)
            {
				if (!(exception is GException))
                {
					exception = new GException(23200053, ThisAssembly, exception);
                }
				throw exception;
            }
		}

		// Metoda programově validuje SOAP response
		internal void ValidateSoapResponseData(Message message)
        {
			try
            {
				// Only contract methods that return an XmlElement are checked. The reader walks to
				// the returned payload: depth 2 is the operation response, depth 3 its result
				// element, and depth 4 the payload's root.
				if (ResponseXmlExpected)
                {
					bool dataExists = false;
					// Mono's body reader starts at depth 0, not at the body's depth 2: there the envelope is read whole.
					using (XmlDictionaryReader reader = GMonoDeferredFault.IsMono ? XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(new StringReader(message.ToString()), new XmlReaderSettings { IgnoreWhitespace = true })) : message.GetReaderAtBodyContents())
					{
						while (reader.Read())
                        {
							// An element at depth 3 outside the service namespace ends the search
							// without data, and the missing payload is then reported as an error.
							if (reader.Depth == 3 && reader.NodeType == XmlNodeType.Element && reader.NamespaceURI != ServiceNamespace)
                            {
								break;
                            }
							if (reader.Depth == 4 && reader.NodeType == XmlNodeType.Element)
                            {
								dataExists = true;
								break;
							}
						}

						if (dataExists)
						{
							// The reader is left on the payload's start element, where Validate
							// continues reading.
							ValidateResponseData(reader);
						}
						else
						{
							throw new GException(23200062, ThisAssembly);
						}
					}
				}
			}
			catch (Exception exception)
            {
				if (!(exception is GException))
				{
					exception = new GException(23200054, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda programově validuje REST response
		internal void ValidateRestResponseData(XmlElement responseData)
		{
			try
			{
				// The REST response itself is the payload, so its root element at depth 0 is what
				// gets validated. A null or empty response is an error.
				if (ResponseXmlExpected)
				{
					bool dataExists = false;
					if (responseData != null)
					{
						using (XmlNodeReader reader = new XmlNodeReader(responseData))
						{
							while (reader.Read())
							{
								if (reader.Depth == 0 && reader.NodeType == XmlNodeType.Element)
								{
									dataExists = true;
									break;
								}
							}

							if (dataExists)
							{
								ValidateResponseData(reader);
							}
						}
					}

					if (!dataExists)
					{
						throw new GException(23200097, 23200062, ThisAssembly);
					}
				}
			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200098, 23200054, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		private void ValidateResponseData(XmlReader reader)
        {
			// ValidateResponse defaults to false, so an existing payload is still validated only
			// when response validation is switched on.
			if (ValidateResponse)
            {
				XmlSchemaSet xmlSchemaSet = GetResponseSchema();
				if (xmlSchemaSet != null)
				{
					Validate(reader, xmlSchemaSet, OnValidateResponseEvent);
				}
			}
		}

		/// <summary>
		/// Wraps the positioned reader in a validating reader with Auto conformance, which accepts
		/// a fragment that starts in the middle of a document. SOAP validation stops at the end
		/// element at depth 4, which closes the payload, instead of reading the rest of the
		/// envelope.
		/// </summary>
		private void Validate(XmlReader reader, XmlSchemaSet xmlSchemaSet, ValidationEventHandler eventHandler)
        {
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.ConformanceLevel = ConformanceLevel.Auto;
			settings.ValidationType = ValidationType.Schema;
			settings.ValidationEventHandler += eventHandler;
			settings.XmlResolver = new XmlUrlResolver();
			settings.Schemas = xmlSchemaSet;
			using (XmlReader validatingReader = XmlReader.Create(reader, settings))
            {
				while (validatingReader.Read())
                {
					if (!RestMode && validatingReader.Depth == 4 && validatingReader.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}
			}
		}

		// Metoda obsluhující událost ValidationEventHandler pro request
		private void OnValidateRequestEvent(object sender, ValidationEventArgs arguments)
		{
			// Warnings are ignored; only errors throw, carrying the schema message and the method
			// name.
			if (arguments.Severity == XmlSeverityType.Error)
            {
				throw new GException(23200069, ThisAssembly, new Exception(arguments.Message), MethodName);
            }
		}

		// Metoda obsluhující událost ValidationEventHandler pro response
		private void OnValidateResponseEvent(object sender, ValidationEventArgs arguments)
		{
			if (arguments.Severity == XmlSeverityType.Error)
            {
				throw new GException(23200070, ThisAssembly, new Exception(arguments.Message), MethodName);
			}
		}

		// Metoda vrací XML schema pro request
		private XmlSchemaSet GetRequestSchema()
        {
			try
            {
				return GetSchema(SchemaType.Request);
			}
			catch (Exception exception)
            {
				throw new GException(23200065, ThisAssembly, exception, MethodName);
            }
		}

		// Metoda vrací XML schema pro response
		private XmlSchemaSet GetResponseSchema()
        {
			try
			{
				return GetSchema(SchemaType.Response);
			}
			catch (Exception exception)
			{
				throw new GException(23200066, ThisAssembly, exception, MethodName);
			}
		}

		// Metoda vrací XML schema s datovými typy platnými v XRG prostředí
		private XmlSchema GetGinDataTypesSchema()
        {
			// Reads the common data types schema from an embedded resource each time a schema set
			// is built from a contract stream; the reader is closed in finally.
			XmlTextReader xmlReader = null;
			try
			{
				XmlParserContext context = new XmlParserContext(null, new XmlNamespaceManager(new NameTable()), null, XmlSpace.None);
				xmlReader = new XmlTextReader(GResources.GetResourceStream("Xsd.gin.datove-typy.xsd"), XmlNodeType.Element, context);

				return XmlSchema.Read(xmlReader, null);
			}
			catch (Exception exception)
			{
				throw new GException(23200071, ThisAssembly, exception);
			}
			finally
			{
				if (xmlReader != null)
				{
					xmlReader.Close();
				}
			}
		}

		// Metoda vrací XML schema
		private XmlSchemaSet GetSchema(SchemaType schemaType)
        {
			XmlTextReader xmlReader = null;
			try
            {
				// Schema sets are cached per method and namespace, with separate cache groups for
				// requests and responses.
				string schemaCacheGroup = GetSchemaCacheGroup(schemaType);
				string schemaCacheKey = GetSchemaCacheKey(schemaType);
				XmlSchemaSet xmlSchemaSet = GetCacheItem<XmlSchemaSet>(schemaCacheGroup, schemaCacheKey);
				if (xmlSchemaSet == null)
                {
					// The contract's static stream method is tried first, and its schema is
					// combined with the common data types schema. A null stream falls back to a
					// schema file name.
					Stream schemaStream = CallContractStaticMethod<Stream>(schemaType == SchemaType.Request ? "GetRequestSchemaStream" : "GetResponseSchemaStream", MethodName, (schemaType == SchemaType.Request ? RequestNamespace : ResponseNamespace));
					if (schemaStream != null)
					{
						XmlParserContext context = new XmlParserContext(null, new XmlNamespaceManager(new NameTable()), null, XmlSpace.None);
						xmlReader = new XmlTextReader(schemaStream, XmlNodeType.Element, context);
						xmlSchemaSet = new XmlSchemaSet();
						xmlSchemaSet.Add(GetGinDataTypesSchema());
						xmlSchemaSet.Add(XmlSchema.Read(xmlReader, null));
					}
					else
                    {
						string schemaFile = CallContractStaticMethod<string>(schemaType == SchemaType.Request ? "GetRequestSchemaFileName" : "GetResponseSchemaFileName", MethodName, (schemaType == SchemaType.Request ? RequestNamespace : ResponseNamespace));
						if (!string.IsNullOrWhiteSpace(schemaFile))
						{
							// While request schemas are resolved and response validation is on,
							// the matching response schema file name is derived and cached. It is
							// lowercased, with 'request' replaced by 'response', so
							// 'Get-Data.Request.xsd' yields 'get-data.response.xsd'.
							if (schemaType == SchemaType.Request && ValidateResponse) // Pokud jsou validovány i odpovědi, nastaví se jméno schematu odpovědi pro uložení do cache a pro pozdější použití při odpovědi
							{
								SetCacheItem(DefaultResponseSchemaFileCacheGroup, string.Join("#", MethodName, ResponseNamespace), schemaFile.ToLower().Replace("request", "response"));
							}
                            // Schema file names are resolved under the configured schema path,
                            // with relative paths taken against the application directory; by
                            // default they are looked up in an 'xsd' folder there. A named file
                            // that does not exist is an error.
                            string schemaPath = Configuration.GetParameter(GApplicationCommon.SchemaPath);
                            if (schemaPath == string.Empty)
                            {
                                schemaPath = Path.Combine(OnGetApplicationPath(), "xsd");
							}
                            else if (!Path.IsPathRooted(schemaPath))
                            {
                                schemaPath = Path.Combine(OnGetApplicationPath(), schemaPath);
                            }
							schemaFile = Path.GetFullPath(Path.Combine(schemaPath, schemaFile));
							if (File.Exists(schemaFile))
							{
								xmlSchemaSet = new XmlSchemaSet();
								xmlSchemaSet.Add(schemaType == SchemaType.Request ? RequestNamespace : ResponseNamespace, schemaFile);
							}
							else
							{
								throw new GException(23200068, ThisAssembly, schemaFile);
							}
						}
					}
					// A null set, which occurs when the contract offers neither a stream nor a
					// file, is not cached, so the contract is asked again next time.
					if (xmlSchemaSet != null)
					{
						SetCacheItem(schemaCacheGroup, schemaCacheKey, xmlSchemaSet);
					}
				}
				return xmlSchemaSet;
			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200067, ThisAssembly, exception);
				}
				throw exception;
			}
			finally
			{
				if (xmlReader != null)
				{
					xmlReader.Close();
				}
			}
		}

		// Metoda vrací skupinu cache podle typu schematu
		private string GetSchemaCacheGroup(SchemaType schemaType)
        {
			switch (schemaType)
            {
			case SchemaType.Request:
				return "RequestXsd";
			case SchemaType.Response:
				return "ResponseXsd";
			default:
				return "CommonDataTypes";
			}
		}

		// Metoda vrací klíč cache podle typu schematu
		private string GetSchemaCacheKey(SchemaType schemaType)
		{
			switch (schemaType)
			{
			case SchemaType.Request:
				return string.Join("#", MethodName, RequestNamespace);
			case SchemaType.Response:
				return string.Join("#", MethodName, ResponseNamespace);
			default:
				return "CommonXsd";
			}
		}

		/// <summary>
		/// Metoda volá na výchozím typu bez vytvoření instance statickou metodu s OperationContext.
		/// </summary>

		private T CallContractStaticMethod<T>(string methodName, string arg1, string arg2) where T : class
        {
			// Calls a public static method of the service type, inherited ones included, but only
			// if it takes exactly two string parameters and returns exactly T. Any other shape, or
			// no OperationContext, yields null without an error. Errors thrown by the method
			// itself are wrapped together with the method name.
			try
			{
				OperationContext context = OperationContext.Current;
				if (context != null && context.EndpointDispatcher != null && context.EndpointDispatcher.DispatchRuntime != null && context.EndpointDispatcher.DispatchRuntime.Type != null)
				{
					MethodInfo methodInfo = OperationContext.Current.EndpointDispatcher.DispatchRuntime.Type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
					if (methodInfo != null)
					{
						ParameterInfo[] parameterInfos = methodInfo.GetParameters();
						if (parameterInfos != null && parameterInfos.Length == 2 && parameterInfos[0].ParameterType == typeof(string) && parameterInfos[1].ParameterType == typeof(string) && methodInfo.ReturnType == typeof(T))
						{
							return methodInfo.Invoke(null, new object[] {arg1, arg2}) as T;
						}
					}
				}
				return null;
			}
			catch (Exception exception)
			{
				throw new GException(23200064, ThisAssembly, exception, methodName);
			}
        }

		// Metoda vrací jméno volané SOAP služby z requestu
		private string GetSoapMethodName()
        {
			try
            {
				string serviceName = string.Empty;

				OperationContext context = OperationContext.Current;
				// The method name is the text after the last '/' of the Action header:
				// 'a/b/Get-data' gives 'Get-data', an action without '/' is used whole, and one
				// ending in '/' gives an empty name.
				if (context != null && context.RequestContext != null && context.RequestContext.RequestMessage != null && context.RequestContext.RequestMessage.Headers != null)
                {
					string requestAction = (context.RequestContext.RequestMessage.Headers.Action == null ? string.Empty : context.RequestContext.RequestMessage.Headers.Action.Trim());
					int actionNameIndex = requestAction.LastIndexOf('/') + 1;
					if (actionNameIndex < requestAction.Length)
                    {
						serviceName = requestAction.Substring(actionNameIndex);
                    }
				}
				return serviceName;
			}
			catch (Exception exception)
            {
				throw new GException(23200090, ThisAssembly, exception);
            }
		}

		// Metoda parsuje SOAP request
		private XPathNavigator ParseSoapRequestData(MessageBuffer buffer, EnvelopeVersion version)
        {
			try
            {
				// The operation element is found first; SetSoapServiceNamespaces then narrows it
				// to the payload and records the namespaces.
				XPathNavigator navigator = FindSoapRequestData(buffer, version);
				return SetSoapServiceNamespaces(navigator, version);
			}
			catch (Exception exception)
            {
				if (!(exception is GException))
				{
					exception = new GException(23200089, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda vrací element s request daty z těla SOAP zprávy
		private XPathNavigator FindSoapRequestData(MessageBuffer buffer, EnvelopeVersion version)
        {
			try
            {
				// For any other envelope version, the navigator stays on the document root.
				XPathNavigator navigator = buffer.CreateNavigator();
				if (navigator != null)
                {
					if (version == EnvelopeVersion.Soap11)
                    {
						navigator = navigator.SelectSingleNode(Soap11BodyXPath);
                    }
					else if (version == EnvelopeVersion.Soap12)
                    {
						navigator = navigator.SelectSingleNode(Soap12BodyXPath);
					}
				}
				return navigator;
			}
			catch (Exception exception)
            {
				if (!(exception is GException))
                {
					exception = new GException(23200115, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda vrací namespace služby a kontraktu z requestu
		private XPathNavigator SetSoapServiceNamespaces(XPathNavigator navigator, EnvelopeVersion version)
        {
			try
            {
				// When an XmlElement parameter is expected, the operation element must have the
				// same name as the called method.
				if (navigator != null && RequestXmlExpected && MethodName != navigator.LocalName)
                {
					throw new GException(23200116, ThisAssembly);
                }
				m_sSoapNamespace = GWcfCommon.GetSoapNamespace(version);
				if (navigator != null && !string.IsNullOrEmpty(navigator.NamespaceURI))
                {
                    // The operation element's namespace becomes the service namespace; an empty
                    // namespace keeps the previous value.
                    m_sServiceNamespace = navigator.NamespaceURI;
				}
				if (navigator != null && RequestXmlExpected)
				{
					// The payload is the first child of the element named after the contract
					// parameter. Its namespace becomes the request namespace, which is used for
					// schemas and for the response namespace lookup.
					navigator = navigator.SelectSingleNode(string.Format("./*[local-name() = '{0}']/*[position() = 1]", RequestXmlElementName));
                    if (navigator != null && !string.IsNullOrEmpty(navigator.NamespaceURI))
                    {
                        m_sRequestNamespace = navigator.NamespaceURI;
                    }
                }
				if (ResponseXmlExpected)
                {
					m_sResponseNamespace = GetResponseNamespace();
				}
				return navigator;
			}
			catch (Exception exception)
            {
				if (!(exception is GException))
                {
					exception = new GException(23200046, ThisAssembly, exception);
                }
				throw exception;
            }
		}

		// Metoda parsuje SOAP hlavičky requestu
		internal void ParseSoapHeaders(MessageBuffer buffer, EnvelopeVersion version)
        {
			try
			{
				// Trust checks apply only when AuthServiceTrust is on. Credentials found in the
				// SOAP header must pass IGTotpSupport.VerifyApplicationTrust, and a request
				// without them may only call Wake-up or Ws-info.
				if (AuthServiceTrust)
				{
					XPathNavigator navigator = buffer.CreateNavigator();
					if (navigator != null)
                    {
						if (version == EnvelopeVersion.Soap11)
						{
							navigator = navigator.SelectSingleNode(Soap11HeaderXPath);
                        }
						else if (version == EnvelopeVersion.Soap12)
						{
							navigator = navigator.SelectSingleNode(Soap12HeaderXPath);
						}
					}
					if (navigator != null && GCredentialsMessageHeader.Find(navigator, out string user, out string token))
					{
						IGTotpSupport totpSupport = CreateObject(typeof(IGTotpSupport)) as IGTotpSupport;
						bool accessGranted = totpSupport.VerifyApplicationTrust(user, token);
						if (!accessGranted)
						{
							throw new GAccessDeniedException(23200149, 23200149, ThisAssembly);
						}
					}
					else if (!MethodName.In("Wake-up", "Ws-info"))
					{
						throw new GAccessDeniedException(23200151, 23200151, ThisAssembly); // Pokud není hlavička a pokus o nějakou službu, přes kterou nelze jen otestovat dostupnost
					}
				}
			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200150, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda vrací jméno volané REST služby z requestu
		private string GetRestMethodName()
        {
			try
			{
				string serviceName = string.Empty;
				OperationContext context = OperationContext.Current;
				// REST operations publish their name as the HttpOperationName message property; a
				// missing or non-string value yields an empty name.
				if (context != null && context.IncomingMessageProperties != null && context.IncomingMessageProperties.ContainsKey(m_csHttpOperationName))
				{
					serviceName = context.IncomingMessageProperties[m_csHttpOperationName] as string;
					serviceName = (serviceName == null ? string.Empty : serviceName.Trim());
				}
				return serviceName;
			}
			catch (Exception exception)
			{
				throw new GException(23200092, 23200090, ThisAssembly, exception);
			}
		}

		private XPathNavigator ParseRestRequestData(XmlDictionaryReader reader)
		{
			try
			{
				// Runs three steps: the body becomes an XPath document, the request element is
				// picked by the header's RequestName, and that element is rebuilt as XML in the
				// request namespace.
				XPathNavigator navigator = ReadRestRequestData(reader);
				navigator = FindRestRequestData(navigator);
				return TransformRestRequestData(navigator);
			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200091, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda parsuje REST request
		private XPathNavigator ReadRestRequestData(XmlDictionaryReader reader)
		{
			try
			{
				XPathDocument document;
				reader.MoveToContent(); // Mono's GetReaderAtBodyContents starts before the body's element.
				// A Binary body holds raw JSON bytes as base64 and is parsed by the JSON reader;
				// any other body is already the XML form of JSON.
				if (reader.LocalName == m_csBinaryElementName)
				{
					reader.ReadStartElement(m_csBinaryElementName);
					using (XmlDictionaryReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(reader.ReadContentAsBase64(), new XmlDictionaryReaderQuotas()))
					{
						document = new XPathDocument(jsonReader);
					}
				}
				else
				{
					document = new XPathDocument(reader);
				}
				return document.CreateNavigator();
			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200093, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda vrací element requestu s daty
		private XPathNavigator FindRestRequestData(XPathNavigator navigator)
		{
			try
			{
				string requestName = ParseRestRequestHeader(navigator);
				XPathNavigator requestNavigator = null;
				// Without a RequestName, for example when the contract takes no XmlElement, no
				// request element is looked up and null is returned.
				if (requestName != string.Empty)
				{
					requestNavigator = navigator.SelectSingleNode(string.Format("/root/*[local-name() = '{0}']", requestName));
				}
				return requestNavigator;
			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200117, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda parsuje REST hlavičku requestu
		private string ParseRestRequestHeader(XPathNavigator navigator)
		{
			try
			{
				string requestName = string.Empty;
				string user = string.Empty;
				string password = string.Empty;
				bool passwordText = false;
				string nonce = string.Empty;
				string created = string.Empty;

				XPathNodeIterator iterator = navigator.Select(RestHeaderXPath);
				// Header children are matched by name, and unknown names are ignored. RequestName
				// and RequestNamespace count only for contracts that take an XmlElement. User and
				// password come from here, which is how REST requests carry credentials.
				if (iterator.Count > 0)
				{
					while (iterator.MoveNext())
					{
						switch (iterator.Current.Name)
						{
							case "RequestName":
                                if (!RequestXmlExpected) break;
								requestName = iterator.Current.Value;
								break;
							case "RequestNamespace":
                                if (!RequestXmlExpected) break;
                                m_sRequestNamespace = iterator.Current.Value;
								break;
							case "User":
								user = iterator.Current.Value;
								user = (user == null ? string.Empty : user.Trim());
								break;
							case "Password":
								password = iterator.Current.Value;
								// The password is kept untrimmed, unlike the other values.
								password = (password == null ? string.Empty : password);
								break;
							case "PasswordText":
								passwordText = GCommon.Parse(iterator.Current.Value);
								break;
							case "Nonce":
								nonce = iterator.Current.Value;
								nonce = (nonce == null ? string.Empty : nonce.Trim());
								break;
							case "Created":
								created = iterator.Current.Value;
								created = (created == null ? string.Empty : created.Trim());
								break;
						}
					}
				}
				// The token is assigned even when it is null, replacing any earlier one.
				m_oRequestSecurityToken = GetRestSecurityToken(user, password, passwordText, nonce, created);
				if (ResponseXmlExpected)
				{
					m_sResponseNamespace = GetResponseNamespace();
				}
				return requestName;

			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200094, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda vrací bezpečnostní token
		private SecurityToken GetRestSecurityToken(string user, string password, bool passwordText, string nonce, string created)
		{
			try
			{
				SecurityToken securityToken = null;
				// A token is built only for SQL or LDAP with a non-empty user. PasswordText asks
				// for a plain password, which is refused while Request-security is on (the
				// default). Otherwise a digest token is built, which needs nonce and created
				// values and is refused for LDAP.
				if (AuthenticationType.In(GCommon.AuthenticationType.Sql, GCommon.AuthenticationType.Ldap) && user != string.Empty)
				{
					if (passwordText)
					{
						if (Configuration.GetParameter("Request-security", true))
						{
							throw new GException(23200106, ThisAssembly);
						}
						securityToken = new UserNameSecurityToken(user, password);
					}
					else
                    {
						if (AuthenticationType == GCommon.AuthenticationType.Ldap)
						{
							throw new GException(23200143, 23200142, ThisAssembly);
						}
						if (nonce == string.Empty)
						{
							throw new GException(23200104, ThisAssembly);
						}
						if (created == string.Empty)
						{
							throw new GException(23200105, ThisAssembly);
						}
						securityToken = new GPasswordDigestToken(user, password, nonce, created);
					}
				}

				return securityToken;
			}
			catch (Exception exception)
			{
				if (!(exception is GException))
				{
					exception = new GException(23200107, ThisAssembly, exception);
				}
				throw exception;
			}
		}

		// Metoda sestavuje message s dat
		private Message CreateRestResponseMessage(XmlElement response, HttpStatusCode statusCode)
        {
			try
            {
				// MessageVersion.None gives a bare body, and the JSON body format property makes
				// the web encoder write the XML as JSON. The response carries a UTF-8 JSON content
				// type and the given status.
				Message message = Message.CreateMessage(MessageVersion.None, string.Empty, new GRestBodyWriter(response));
				HttpResponseMessageProperty responseProperty = new HttpResponseMessageProperty();
				responseProperty.StatusCode = statusCode;
				responseProperty.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
				if (IsCors)
                {
					responseProperty.Headers.Add("Access-Control-Allow-Origin", "*");
				}
				message.Properties.Add(HttpResponseMessageProperty.Name, responseProperty);
				message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
				return message;
			}
			catch (Exception exception)
            {
				throw new GException(23200100, ThisAssembly, exception);
            }
		}

		// Metoda sestavuje message s chybou pro REST
		private XmlElement ObtainRestFault(GFaultException exception)
        {
			// Builds the fault in the XML form of JSON. Every element carries a type attribute, so
			// faultcode, faultstring and faultactor become strings and the codes in detail become
			// numbers.
			XmlDocument xmlDocument = new XmlDocument();
			using (XmlWriter writer = xmlDocument.CreateNavigator().AppendChild())
            {
				writer.WriteStartElement("root");
				writer.WriteAttributeString(m_csType, m_csObject);
				writer.WriteStartElement("Fault");
				writer.WriteAttributeString(m_csType, m_csObject);
				writer.WriteStartElement("faultcode");
				writer.WriteAttributeString(m_csType, m_csString);
				writer.WriteString(exception.ClientFault ? "Client" : "Server");
				writer.WriteEndElement();
				writer.WriteStartElement("faultstring");
				writer.WriteAttributeString(m_csType, m_csString);
				// The detailed text is used only when stack traces are enabled, and the
				// constructor turns them off.
				writer.WriteString(ExceptionStackTrace ? GetExceptionDetailedText(exception) : exception.LongMessage);
				writer.WriteEndElement();
				writer.WriteStartElement("faultactor");
				writer.WriteAttributeString(m_csType, m_csString);
				WebOperationContext context = WebOperationContext.Current;
				// The request URI is written only when the whole chain of web context objects is
				// present; otherwise faultactor stays empty.
				if (context != null && context.IncomingRequest != null && context.IncomingRequest.UriTemplateMatch != null && context.IncomingRequest.UriTemplateMatch.RequestUri != null && context.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString != null)
				{
					writer.WriteString(GCommon.NormalizeXml(context.IncomingRequest.UriTemplateMatch.RequestUri.OriginalString));
				}
				writer.WriteEndElement();
				if (exception.FaultDetail != null)
				{
					writer.WriteStartElement("detail");
					writer.WriteAttributeString(m_csType, m_csObject);
					writer.WriteStartElement("Chyba");
					writer.WriteAttributeString(m_csType, m_csObject);
					writer.WriteStartElement("Typ");
					writer.WriteAttributeString(m_csType, m_csString);
					writer.WriteString(exception.FaultDetail.Typ.ToString());
					writer.WriteEndElement();
					writer.WriteStartElement("Kod");
					writer.WriteAttributeString(m_csType, m_csNumber);
					writer.WriteString(exception.FaultDetail.Kod.ToString());
					writer.WriteEndElement();
					writer.WriteStartElement("RozsirenyKod");
					writer.WriteAttributeString(m_csType, m_csNumber);
					writer.WriteString(exception.FaultDetail.RozsirenyKod.ToString());
					writer.WriteEndElement();
					writer.WriteStartElement("Text");
					writer.WriteAttributeString(m_csType, m_csString);
					writer.WriteString(exception.FaultDetail.Text);
					writer.WriteEndElement();
					writer.WriteStartElement("UzivatelskyText");
					writer.WriteAttributeString(m_csType, m_csString);
					writer.WriteString(exception.FaultDetail.UzivatelskyText);
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			return xmlDocument.DocumentElement;
		}

		// Metoda transformuje REST data pro SOAP contract metody
		private XPathNavigator TransformRestRequestData(XPathNavigator navigator)
        {
			try
            {
				XPathNavigator requestNavigator = null;
				if (navigator != null)
				{
					XmlDocument xmlDocument = new XmlDocument();
					// The root keeps its JSON name but gets the request namespace. Members under
					// it that start with the attribute prefix become its attributes.
					xmlDocument.AppendChild(xmlDocument.CreateElement(navigator.LocalName, RequestNamespace));
					AddRestRequestAttributes(xmlDocument.DocumentElement, navigator, false);
					// For a root that is not an object, such as a string, its value is parsed as
					// the XML content of the root.
					if (navigator.GetAttribute(m_csType, string.Empty) == m_csObject)
                    {
						bool normalize = (navigator.LocalName == m_csXrg);
						// Under an Xrg root, members with the attribute prefix are skipped here,
						// because AddRestRequestAttributes already turned them into attributes.
						XPathNodeIterator iterator = navigator.Select(normalize ? ChildElementsXPath : ChildNodesXPath);
						if (iterator.Count > 0)
                        {
							while (iterator.MoveNext())
							{
								AddRestRequestNode(xmlDocument.DocumentElement, iterator.Current, normalize);
							}
						}
					}
                    else
                    {
						xmlDocument.DocumentElement.InnerXml = navigator.Value;
					}
					// The result is kept in RestRequestData and returned as a navigator over it.
					m_oRestRequestData = xmlDocument.DocumentElement;
					requestNavigator = RestRequestData.CreateNavigator();
				}
				return requestNavigator;
			}
			catch (Exception exception)
            {
				throw new GException(23200095, ThisAssembly, exception);
            }
		}

		// Metoda obnovuje texty v JSON dat
		private void AddRestRequestNode(XmlElement parent, XPathNavigator navigator, bool normalize)
        {
			try
            {
				XmlElement element = null;
				XPathNodeIterator iterator = null;
				// Under an Xrg root, names are normalized by GXrgServiceCommon; elsewhere the JSON
				// name is kept.
				string name = (normalize ? GXrgServiceCommon.NormalizeResponseName(navigator.Name) : navigator.Name);
				switch (navigator.GetAttribute(m_csType, string.Empty))
				{
					// An array becomes one sibling element per item, each with the array's name,
					// so Row:[a,b] gives two Row elements. Items without element children take
					// their text as content.
					case m_csArray:
						iterator = navigator.Select(ItemsXPath);
						if (iterator.Count > 0)
						{
							while (iterator.MoveNext())
							{
								element = parent.OwnerDocument.CreateElement(name, RequestNamespace);
								parent.AppendChild(element);
								XPathNodeIterator nodes = iterator.Current.Select(normalize ? ChildElementsXPath : ChildNodesXPath);
							    if (nodes.Count > 0)
							    {
									while (nodes.MoveNext())
									{
										AddRestRequestNode(element, nodes.Current, normalize);
									}
								}
							    else
                                {
									element.InnerText = iterator.Current.Value;
                                }
							}
						}
						break;
					// An object becomes one element, and its prefixed sibling members become
					// attributes only under an Xrg root.
					case m_csObject:
						element = parent.OwnerDocument.CreateElement(name, RequestNamespace);
						if (normalize)
						{
							AddRestRequestAttributes(element, navigator, true);
						}
						parent.AppendChild(element);
						iterator = navigator.Select(normalize ? ChildElementsXPath : ChildNodesXPath);
						if (iterator.Count > 0)
						{
							while (iterator.MoveNext())
							{
								AddRestRequestNode(element, iterator.Current, normalize);
							}
						}
						break;
					// A scalar takes its prefixed siblings as attributes and its value as text.
					default:
						element = parent.OwnerDocument.CreateElement(name, RequestNamespace);
						AddRestRequestAttributes(element, navigator, true);
						element.InnerText = navigator.Value;
						parent.AppendChild(element);
						break;
				}
			}
			catch (Exception exception)
            {
				if (!(exception is GException))
                {
					exception = new GException(23200096, ThisAssembly, exception);
                }
				throw exception;
            }
		}

		// Metoda vyhledá a obnoví atributy nalezeného datového prvku v JSON požadavku
		private void AddRestRequestAttributes(XmlElement parent, XPathNavigator navigator, bool searchSiblings)
        {
			try
            {
				// With searchSiblings the expression starts at '../' and looks among the siblings;
				// otherwise it looks among the children. For element Row it matches members such
				// as Atribut_Row_Id, and each match becomes an attribute whose name
				// GXrgServiceCommon derives from the member name.
				string expression = string.Format("{0}./*[starts-with(name(),'{1}{2}_')]", (searchSiblings ? "." : string.Empty), m_csAtributePrefix, navigator.LocalName);
				XPathNodeIterator iterator = navigator.Select(expression);
				if (iterator.Count > 0)
                {
					XmlAttribute xmlAttribute = null;
					while (iterator.MoveNext())
					{
						xmlAttribute = parent.OwnerDocument.CreateAttribute(GXrgServiceCommon.NormalizeResponseName(iterator.Current.Name));
						xmlAttribute.Value = iterator.Current.Value;
						parent.Attributes.Append(xmlAttribute);
					}
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200122, ThisAssembly, exception);
			}
		}

		// Metoda sestavuje response data pro REST
		internal XmlElement TransformRestResponseData(XmlElement response)
        {
			try
            {
				if (response == null)
                {
					return null;
                }

				XmlDocument xmlDocument = new XmlDocument();
				// The response is wrapped in a root object whose GRestHeader names the response
				// element and its namespace; the payload is then added next to the header.
				xmlDocument.LoadXml(string.Concat("<root type='object'><GRestHeader type='object'><ResponseName type='string'>" + response.LocalName + "</ResponseName><ResponseNamespace type='string'>" + response.NamespaceURI + "</ResponseNamespace></GRestHeader></root>"));
				AddRestResponseElement(xmlDocument.DocumentElement, response.CreateNavigator());
				return xmlDocument.DocumentElement;
			}
			catch (Exception exception)
            {
				throw new GException(23200101, ThisAssembly, exception);
            }
		}

		// Metoda přidává element do JSON
		private XmlElement AddRestResponseElement(XmlElement parent, XPathNavigator navigator)
		{
			// The payload root starts with isRoot true, and normalization applies when it is an
			// Xrg element.
			return AddRestResponseElement(parent, navigator.Name, navigator.Value, navigator.Select(ChildNodesXPath), navigator.Select(AttributesXPath), (navigator.LocalName == m_csXrg), true);
		}

		// Metoda přidává element do JSON
		private XmlElement AddRestResponseElement(XmlElement parent, string name, string value, XPathNodeIterator childNodes, XPathNodeIterator attributes, bool normalize, bool isRoot)
		{
			XmlElement element = null;
			// An element with child elements becomes an object, a root with only attributes
			// becomes an empty object, and everything else becomes a string value.
			if (childNodes != null && childNodes.Count > 0)
			{
				element = AddRestResponseElement(parent, name, m_csObject, normalize);
				AddRestResponseChildNodes(element, childNodes, normalize, isRoot && normalize);
			}
			else if (isRoot && attributes != null && attributes.Count > 0)
			{
				element = AddRestResponseElement(parent, name, m_csObject, normalize);
			}
			else
			{
				element = AddRestResponseValue(parent, name, value, normalize);
			}
			// Attributes of the root are added inside it, while those of other elements become
			// prefixed siblings in the parent, which is where AddRestRequestAttributes looks for
			// them on the way back.
			AddRestResponseAttributes((isRoot ? element : parent), element.Name, attributes, normalize);
			return element;
		}

		// Metoda přidává element do JSON
		private XmlElement AddRestResponseElement(XmlElement parent, string name, string type, bool normalize)
		{
			// Under normalization every name is converted except 'item', which is used for array
			// entries.
			if (normalize && name != m_csItem)
            {
				name = GXrgServiceCommon.NormalizeRequestName(name);
			}
				
			XmlElement element = parent.OwnerDocument.CreateElement(name);
			parent.AppendChild(element);
			XmlAttribute typeAttribute = parent.OwnerDocument.CreateAttribute(m_csType);
			typeAttribute.Value = type;
			element.Attributes.Append(typeAttribute);
			return element;
		}

		// Metoda přidává element do JSON
		private XmlElement AddRestResponseValue(XmlElement parent, string name, string value, bool normalize)
		{
			XmlElement valueElement = AddRestResponseElement(parent, name, m_csString, normalize);
			valueElement.InnerText = (value == null ? string.Empty : value);
			return valueElement;
		}

		// Metoda vkládá childNodes pro JSON
		private void AddRestResponseChildNodes(XmlElement parent, XPathNodeIterator childNodes, bool normalize, bool isArray)
        {
			try
			{
				// Output lags one child behind so that repeated names can be detected: a child is
				// written only when the next one is seen. Children A, B, B, C give A, an array B
				// with two items, and C. With isArray true the first group always becomes an
				// array, so a single Row child still gives Row:[item].
				string lastName = string.Empty;
				string lastValue = string.Empty;
				XPathNodeIterator lastNodes = null;
				XPathNodeIterator lastAttributes = null;
				XmlElement parentArray = null;
				bool inArray = false;

				while (childNodes.MoveNext())
				{
					if ((lastName == string.Empty && isArray) || lastName == childNodes.Current.Name)
					{
						if (parentArray == null)
						{
							parentArray = AddRestResponseElement(parent, childNodes.Current.Name, m_csArray, normalize);
						}
						inArray = true;
					}
					if (lastName != string.Empty)
					{
						// While an array is open, the held child goes into it as an item. The
						// array is closed once the next child has a different name.
						AddRestResponseElement((inArray || parentArray != null ? parentArray : parent), (inArray || parentArray != null ? m_csItem : lastName), lastValue, lastNodes, lastAttributes, normalize, false);
					}
					lastName = childNodes.Current.Name;
					lastValue = childNodes.Current.Value;
					lastNodes = childNodes.Current.Select(ChildNodesXPath);
					lastAttributes = childNodes.Current.Select(AttributesXPath);
					if (!inArray)
					{
						parentArray = null;
					}
					inArray = false;
				}
				if (lastName != string.Empty)
				{
					// The last held child is written after the loop, into the open array if there
					// is one.
					AddRestResponseElement((parentArray != null ? parentArray : parent), (parentArray != null ? m_csItem : lastName), lastValue, lastNodes, lastAttributes, normalize, false);
				}
			}
			catch (Exception exception)
            {
				if (!(exception is GException))
                {
					exception = new GException(23200102, ThisAssembly, exception);
                }
				throw exception;
			}
		}

		// Metoda přidává attributes pro JSON
		private void AddRestResponseAttributes(XmlElement parent, string name, XPathNodeIterator attributes, bool normalize)
        {
			if (attributes != null && attributes.Count > 0)
			{
				while (attributes.MoveNext())
				{
					// An attribute member is named from the prefix, the element name and the
					// attribute name; attribute id of Row gives Atribut_Row_Id when normalized,
					// which uppercases the first letter.
					AddRestResponseValue(parent, string.Format("{0}{1}_{2}", m_csAtributePrefix, name, (normalize ? attributes.Current.Name.ToUpperFirstLetter() : attributes.Current.Name)), attributes.Current.Value, normalize);
				}
			}
		}

		// Metoda vrací profil
		public string GetProfile()
        {
			string profile = string.Empty;
			// Without a list of available profiles, no profile is required and the result is
			// empty. Otherwise the profile from FindProfile must be non-empty and match an
			// available one, ignoring case; the name is returned as written in configuration or in
			// the URL.
			string[] availableProfiles = AuthorizationProvider.GetAvailableProfiles();
			if (availableProfiles != null)
            {
				string searchProfile = FindProfile();
				if (searchProfile == string.Empty)
                {
					throw new GException(23200012, ThisAssembly);
				}

				foreach (string availableProfile in availableProfiles)
				{
					if (string.Compare(availableProfile, searchProfile, true) == 0)
                    {
						profile = searchProfile;
                        break;
					}
				}

				if (profile == string.Empty)
                {
					throw new GException(23200013, ThisAssembly, searchProfile);
                }
			}
			return profile;
        }

        public void LogServiceBegin(int requestRows = 0, string note = "")
        { 
            // The archive key passed here is the same prefix that names this request's archive
            // files.
            WebServiceServerLogic.LogWebServiceBegin(MethodName, ArchiveKey, requestRows, note);
        }

        public void LogServiceEnd(int responseRows = 0, string note = "")
        {
            WebServiceServerLogic.LogWebServiceEnd(MethodName, ArchiveKey, responseRows, note);
        }

        // Metoda vrací profil z dalšího zdroje
        protected virtual string GetProfileFromAdditionalSource()
        {
			// The last fallback of FindProfile; a subclass can return a profile when neither
			// configuration nor the URL gives one.
			return string.Empty;
        }

		#endregion
		#region Internal metody

		// Metoda kontroluje zda není zakázan nezabezpečený přístup
		internal void CheckSecureConnection()
        {
			// Only plain HTTP is checked. Force-secure-connection rejects it outright. Otherwise
			// SQL and LDAP requests are rejected when a single authorization policy is present
			// that is not the password digest one, so digest authentication can still pass over
			// HTTP.
			if (!SecureConnection)
            {
				if (Configuration.GetParameter("Force-secure-connection", false))
                {
					throw new GException(23200155, ThisAssembly);
                }
				if (AuthenticationType.In(GCommon.AuthenticationType.Sql, GCommon.AuthenticationType.Ldap) && Configuration.GetParameter(GApplicationCommon.CheckSecureConnection, true))
				{
					OperationContext context = OperationContext.Current;
					// Mono's ServiceSecurityContext throws where the message has no security property; .NET gives null there.
					if (GMonoDeferredFault.IsMono && context != null && !context.IncomingMessageProperties.ContainsKey("Security")) context = null;
					if (context != null && context.ServiceSecurityContext != null && context.ServiceSecurityContext.AuthorizationPolicies != null && context.ServiceSecurityContext.AuthorizationPolicies.Count == 1 && context.ServiceSecurityContext.AuthorizationPolicies[0] as GPasswordDigestAuthorizationPolicy == null)
                    {
						throw new GException(23200045, ThisAssembly);
                    }
				}
			}
		}

		// Metoda vrací aktuální datum a čas databázového serveru
		internal GDateTime GetDatabaseDateTime()
		{
			return CoreServerLogic.GetDatabaseDateTime();
		}

		// Metoda rozlišuje zda jde o chybu
		internal bool IsFaultMessage(Message message)
        {
			// A message counts as a fault when WCF marks it so, or, for REST after initialization,
			// when its HTTP status is anything but 200.
			if (message == null)
            {
				return false;
			}
			if (message.IsFault)
            {
				return true;
            }
			if (IsInitialized && RestMode && message.Properties.ContainsKey(HttpResponseMessageProperty.Name))
            {
				HttpResponseMessageProperty responseProperty = message.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty;
				return (responseProperty != null && responseProperty.StatusCode != HttpStatusCode.OK);
			}
			return false;
        }
		
		// Metoda sestavuje message s data
		internal Message CreateRestResponseMessage(XmlElement response)
        {
			return CreateRestResponseMessage(response, HttpStatusCode.OK);
		}

		// Metoda sestavuje message s chybou pro SOAP i REST
		internal Message CreateRestFaultMessage(GFaultException exception, bool clientFault)
        {
			// The status comes from the exception: client faults map to 400 and server faults to
			// 500.
			return CreateRestResponseMessage(ObtainRestFault(exception), (exception.ClientFault ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError));
		}

		/// <summary>
		/// Metoda zpracovává výjimku.
		/// </summary>

		internal GFaultException ProcessException(Exception exception, bool clientFault)
        {
			// Exceptions that are not faults yet are converted. A GException becomes a fault whose
			// detail holds its code and messages, using the code and short message of an inner
			// GNonFatalException when there is one; any other exception becomes a generic fault
			// that wraps it. The fault is logged and sent to the database before it is returned.
			GFaultException faultException = exception as GFaultException;
            if (faultException == null)
            {
				if (exception is GException)
				{
					GFaultDetail faultDetail = null;
					GNonFatalException nonFatalException = ((GException)exception).GetInnerGException(typeof(GNonFatalException)) as GNonFatalException;
					if (nonFatalException == null)
					{
						faultDetail = new GFaultDetail(GFaultDetail.FaultType.Exception, ((GException)exception).Code, 0, exception.Message, ((GException)exception).ShortMessage);
					}
					else
                    {
						faultDetail = new GFaultDetail(GFaultDetail.FaultType.NonFatalException, ((GException)exception).Code, nonFatalException.Code, exception.Message, nonFatalException.ShortMessage);
					}
					faultException = new GFaultException((GException)exception, clientFault, faultDetail);
                }
                else
                {
					faultException = new GFaultException(23200007, ThisAssembly, clientFault, exception);
				}
			}
			WriteToLog(faultException, true);
			SendError(faultException);
			return faultException;
		}

		// Metoda pro zaslání chyby do databáze
		internal bool SendError(GException exception)
        {
			// A failure while sending is logged and reported as false instead of being thrown, so
			// error reporting does not replace the original fault.
			try
			{
				return WebServiceServerLogic.SendError(exception);
			}
			catch (Exception sendException)
            {
				if (!(sendException is GException))
				{
					sendException = new GException(23200123, ThisAssembly, sendException);
				}
				WriteToLog(sendException, true);
				return false;
			}
		}

		// Metoda provádí deserializaci requestu
		internal void ReloadBigData(ref XmlElement requestXml)
        {
            try
            {
				// Applies to SOAP requests only. The big data file is preferred; otherwise the
				// request archive is used when it is larger than the limit and is not raw MTOM
				// data. The request element is replaced only when that file contains exactly one
				// element with the same name and namespace.
				if (requestXml != null && !RestMode)
				{
					string bigDataFile = m_sBigDataFile;
					if (string.IsNullOrWhiteSpace(bigDataFile) || !File.Exists(bigDataFile))
					{
						if (!string.IsNullOrWhiteSpace(m_sRequestArchiveFile) && (!UseMtom || !ArchiveRawData) && File.Exists(m_sRequestArchiveFile) && new FileInfo(m_sRequestArchiveFile).Length > BigDataLimit)
						{
							bigDataFile = m_sRequestArchiveFile;
						}
						else
						{
							bigDataFile = string.Empty;
						}
					}
					if (!string.IsNullOrWhiteSpace(bigDataFile))
					{
						XmlDocument document = new XmlDocument();
						document.Load(bigDataFile);
						var nodes = document.GetElementsByTagName(requestXml.LocalName, requestXml.NamespaceURI);
						if (nodes != null && nodes.Count == 1 && nodes[0] is XmlElement)
						{
							requestXml = (XmlElement)nodes[0];
						}
					}
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200145, ThisAssembly, exception);
			}
			finally
			{
				// The temporary big data file is deleted afterwards in every case, while the
				// archive file is kept.
				DeleteBigDataFile();
			}
		}

		/// <summary>
		/// Metoda vrací profil pro načtení parametrů konfigurace.
		/// </summary>

		private string FindProfile()
        {
			// The default profile comes from configuration, and the URL query may confirm it; a
			// different URL profile, compared ignoring case, is an error. Without either, the
			// additional source is asked, and the result is trimmed, with null turned into an
			// empty string.
			string defaultProfile = Configuration.GetParameter(GApplicationCommon.DefaultProfile);
			string urlProfile = GetProfileFromUrl();
			if (defaultProfile == string.Empty)
            {
				if (urlProfile != string.Empty)
				{
					defaultProfile = urlProfile;
				}
			}
            else if (urlProfile != string.Empty && string.Compare(urlProfile, defaultProfile, true) != 0)
            {
				throw new GException(23200011, ThisAssembly);
			}
			if (defaultProfile == string.Empty)
			{
				defaultProfile = GetProfileFromAdditionalSource();
            }
			return defaultProfile?.Trim() ?? string.Empty;
		}

		/// <summary>
		/// Metoda vrací profil z URL.
		/// </summary>

		private string GetProfileFromUrl()
		{
			string urlProfile = string.Empty;
			// The profile is the trimmed query parameter named by
			// GApplicationCommon.ProfileQueryString on the endpoint address; a missing parameter
			// gives an empty string.
			if (!string.IsNullOrWhiteSpace(EndpointAddress.Query))
            {
				urlProfile = HttpUtility.ParseQueryString(EndpointAddress.Query).Get(GApplicationCommon.ProfileQueryString);
				urlProfile = (urlProfile == null ? string.Empty : urlProfile.Trim());
			}
			return urlProfile;
		}

		/// <summary>
		/// Metoda vrací jméno uživatele pro přihlášení.
		/// </summary>

		private string GetUserName()
        {
			string userName = string.Empty;
			try
			{
				// Anonymous uses the anonymous login. SQL and LDAP take the user from the security
				// token, loading it from the message when the REST header did not set one. Other
				// types use the authenticated HTTP or WCF identity and fall back to the anonymous
				// login.
				switch (AuthenticationType)
                {
					case GCommon.AuthenticationType.Anonymous:
						userName = GCommon.AnonymousLogin;
						break;

					case GCommon.AuthenticationType.Sql:
					case GCommon.AuthenticationType.Ldap:
						if (RequestSecurityToken == null)
						{
							m_oRequestSecurityToken = GetRequestSecurityToken();
						}
						if (RequestSecurityToken != null)
                        {
							if (RequestSecurityToken is GPasswordDigestToken)
                            {
								userName = ((GPasswordDigestToken)RequestSecurityToken).User;
							}
							else if (RequestSecurityToken is UserNameSecurityToken)
                            {
								userName = ((UserNameSecurityToken)RequestSecurityToken).UserName;
							}
						}
						break;

					default:
                        OperationContext context = OperationContext.Current;
						// Mono's ServiceSecurityContext throws where the message has no security property; .NET gives null there.
						if (GMonoDeferredFault.IsMono && context != null && !context.IncomingMessageProperties.ContainsKey("Security")) context = null;
						if (HttpContext.Current != null && HttpContext.Current.User != null && HttpContext.Current.User.Identity.IsAuthenticated)
                        {
							userName = HttpContext.Current.User.Identity.Name;
						}
                        else if (context != null && context.ServiceSecurityContext != null && context.ServiceSecurityContext.PrimaryIdentity != null && context.ServiceSecurityContext.PrimaryIdentity.IsAuthenticated)
                        {
							userName = context.ServiceSecurityContext.PrimaryIdentity.Name;
                        }
                        if (userName == null || (userName = userName.Trim()) == string.Empty)
                        {
							userName = GCommon.AnonymousLogin;
						}
						break;
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200008, ThisAssembly, exception);
            }

			// An empty name can come only from SQL or LDAP without a token, and it is an error.
			if (userName == string.Empty)
            {
				throw new GException(23200009, ThisAssembly);
			}

			return userName;
		}

		/// <summary>
		/// Metoda vrací heslo pro přihlášení.
		/// </summary>

		private string GetPassword()
        {
			// The password comes from the same token as the user name. Without a token it is
			// empty, which Authenticate treats as no password.
			if (RequestSecurityToken is GPasswordDigestToken)
            {
				return ((GPasswordDigestToken)RequestSecurityToken).Password;
			}
			if (RequestSecurityToken is UserNameSecurityToken)
            { 
				return ((UserNameSecurityToken)RequestSecurityToken).Password;
			}
			return string.Empty;
        }

		/// <summary>
		/// Metoda vrací bezpečnostní token z requestu.
		/// </summary>

		private SecurityToken GetRequestSecurityToken()
        {
			try
			{
				OperationContext context = OperationContext.Current;
				// Returns the first supporting token that is a user name token or a password
				// digest token; other token types are skipped.
				if (context != null && context.IncomingMessageProperties != null && context.IncomingMessageProperties.ContainsKey("Security"))
                {
					SecurityMessageProperty securityProperty = context.IncomingMessageProperties["Security"] as SecurityMessageProperty;
					if (securityProperty != null && securityProperty.HasIncomingSupportingTokens)
					{
						foreach (SupportingTokenSpecification tokenSpecification in securityProperty.IncomingSupportingTokens)
						{
							if (tokenSpecification.SecurityToken is UserNameSecurityToken || tokenSpecification.SecurityToken is GPasswordDigestToken)
                            {
								return tokenSpecification.SecurityToken;
							}
						}
					}
				}
				return null;
			}
			catch (Exception exception)
            {
				throw new GException(23200010, ThisAssembly, exception);
            }
		}

		/// <summary>
		/// Metoda provádí kontrolu přítomnosti hlavičky ixsExt v light WCF službě.
		/// </summary>

		private void VerifyIxsExt()
        {
			// Without an ixsExt in the request, a required value is obtained from the server logic
			// for non-SQL logins and must then exist in configuration. With one, a SQL login must
			// match the configured value set during authentication; other logins look the value
			// up, keep the spelling that was found and store it in configuration.
			if (RequestIxsExt == string.Empty)
            {
				if (IxsExtRequired)
                {
					if (AuthenticationType != GCommon.AuthenticationType.Sql)
                    {
						WebServiceServerLogic.ObtainIxsExt();
					}
					if (Configuration.IxsExt == string.Empty)
					{
						throw new GException(23200025, ThisAssembly);
					}
				}
			}
			else
            {
				if (AuthenticationType == GCommon.AuthenticationType.Sql)
				{
					if (Configuration.IxsExt != RequestIxsExt)
					{
						throw new GException(23200026, ThisAssembly);
					}
				}
				else
                {
                    if (WebServiceServerLogic.FindIxsExt(RequestIxsExt, out var foundIxsExt))
					{
						m_sRequestIxsExt = foundIxsExt;
                    }
					else
                    {
						throw new GException(23200129, ThisAssembly);
                    }

					Configuration.SetParameter(GApplicationCommon.IxsExt, RequestIxsExt);
				}
			}
		}

		/// <summary>
		/// Metoda provádí zjištění adresy aplikace volající webovou službu.
		/// </summary>

		private void SetRemoteEndpointAddress()
        {
			try
			{
				// The X-Azure-ClientIP request header is preferred; when it yields an empty
				// string, the transport's remote endpoint address is used instead.
				m_sRemoteEndpointAddress = WebOperationContext.Current?.IncomingRequest?.Headers?.Get("X-Azure-ClientIP").NotNullTrimmed();
				if (m_sRemoteEndpointAddress == string.Empty)
                {
					RemoteEndpointMessageProperty remoteEndpointMessageProperty = OperationContext.Current?.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
					m_sRemoteEndpointAddress = remoteEndpointMessageProperty != null ? remoteEndpointMessageProperty.Address.NotNullTrimmed() : null;
				}
			}
			catch (Exception exception)
            {
				throw new GException(23200033, ThisAssembly, exception);
			}
		}

		// Metoda pro sestavení informací o volané metodě
		private ContractMethodInfo GetContractMethodInfo()
        {
			try
            {
				ContractMethodInfo contractMethodInfo = null;
				// Cached per method name after initialization. The contract method is found on the
				// service type by its converted name, and WakeUp and EndSession skip the
				// reflection. A single XmlElement parameter supplies the request element name, and
				// an XmlElement return type marks the response as XML.
				if (IsInitialized && MethodName != string.Empty)
                {
					contractMethodInfo = GetCacheItem<ContractMethodInfo>(m_csContractMethodInfo, MethodName);
				}
				if (contractMethodInfo == null)
                {
					contractMethodInfo = new ContractMethodInfo();
					contractMethodInfo.MethodName = GetContractMethodName();
					if (!contractMethodInfo.MethodName.In(true, true, "WakeUp", "EndSession"))
					{
						OperationContext context = OperationContext.Current;
						if (context != null && context.EndpointDispatcher != null && context.EndpointDispatcher.DispatchRuntime != null && context.EndpointDispatcher.DispatchRuntime.Type != null)
						{
							MethodInfo methodInfo = OperationContext.Current.EndpointDispatcher.DispatchRuntime.Type.GetMethod(contractMethodInfo.MethodName);
							if (methodInfo != null)
							{
								ParameterInfo[] parameterInfos = methodInfo.GetParameters();
								if (parameterInfos != null && parameterInfos.Length == 1 && parameterInfos[0].ParameterType == typeof(XmlElement))
								{
									contractMethodInfo.RequestXmlElementName = parameterInfos[0].Name;
								}
								if (methodInfo.ReturnType == typeof(XmlElement))
								{
									contractMethodInfo.ResponseXmlExpected = true;
								}
							}
						}
					}
					SetCacheItem(m_csContractMethodInfo, MethodName, contractMethodInfo);
				}
				return contractMethodInfo;
			}
			catch (Exception exception)
            {
				throw new GException(23200050, ThisAssembly, exception);
            }
		}

		// Metoda určující název volané metody v kontraktu na základě názvu metody služby
		private string GetContractMethodName()
        {
			try
            {
				// Hyphens are dropped and the character after each one is uppercased: 'Wake-up'
				// becomes 'WakeUp' and 'get-user-data' becomes 'getUserData'. The first character
				// keeps its case, and a trailing hyphen simply disappears.
				StringBuilder methodName = new StringBuilder(MethodName.Length);
				bool capitalizeChar = false;
				foreach (char chr in MethodName.ToCharArray())
				{
					if (capitalizeChar)
					{
						methodName.Append(char.ToUpper(chr));
						capitalizeChar = false;
					}
					else if (chr == '-')
					{
						capitalizeChar = true;
					}

					else
					{
						methodName.Append(chr);
					}
				}
				return methodName.ToString();
			}
			catch (Exception exception)
            {
				throw new GException(23200051, ThisAssembly, exception);
			}
		}

		// Metoda vrací SOAP XML namespace manager
		private static XmlNamespaceManager GetSoapNamespaceManager()
        {
			XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(new NameTable());
			xmlNamespaceManager.AddNamespace("soap11", GWcfCommon.GetSoapNamespace(EnvelopeVersion.Soap11));
			xmlNamespaceManager.AddNamespace("soap12", GWcfCommon.GetSoapNamespace(EnvelopeVersion.Soap12));
			return xmlNamespaceManager;
		}

		// Metoda zjišťuje bezpečnost komunikace
		private void SetSecureConnection()
		{
			OperationContext context = OperationContext.Current;
			if (context != null && context.EndpointDispatcher != null && context.EndpointDispatcher.EndpointAddress != null && context.EndpointDispatcher.EndpointAddress.Uri != null)
			{
				// Only the exact scheme 'https' counts as secure.
				m_bSecureConnection = (context.EndpointDispatcher.EndpointAddress.Uri.Scheme == "https");
			}
		}

		// Metoda vrací aktuální Url služby
		private void SetEndpointAddress()
		{
			OperationContext context = OperationContext.Current;
			if (context != null && context.RequestContext != null && context.RequestContext.RequestMessage != null && context.RequestContext.RequestMessage.Headers != null)
			{
				// The To header is tried before the ASP.NET request URL. A service with neither
				// cannot build endpoint keys, read a profile from the URL or make the MTOM
				// decision.
				m_oEndpointAddress = context.RequestContext.RequestMessage.Headers.To;
			}
			if (m_oEndpointAddress == null)
			{
				HttpContext httpContext = HttpContext.Current;
                if (httpContext != null && httpContext.Request != null)
				{
					m_oEndpointAddress = httpContext.Request.Url;
				}
			}
			if (m_oEndpointAddress == null)
			{
				throw new GException(23200118, ThisAssembly);
			}
		}

		// Metoda vrací klíč endpointu
		private string GetEndpointKey()
		{
			// Keeps the scheme, host and path of the address, trimmed and lowercased. A request to
			// a .svc with a profile query therefore gives the lowercased address up to the path,
			// without the query.
			return EndpointAddress.GetLeftPart(UriPartial.Path).Trim().ToLower();
		}

		#endregion
		#region Třídy
		/// <summary>
		/// Cached per method name by GetContractMethodInfo. An empty element name and false mean
		/// the method takes no XmlElement request or returns no XmlElement response.
		/// </summary>
		private class ContractMethodInfo
		{
			public string MethodName = string.Empty;
			public string RequestXmlElementName = string.Empty;
			public bool ResponseXmlExpected;
		}

		/// <summary>
		/// Selects which contract method, cache group and namespace GetSchema uses.
		/// </summary>
		private enum SchemaType
		{
			Request,
			Response
		}

		/// <summary>
		/// Writes an XmlElement as the message body by copying its nodes through an XmlNodeReader.
		/// base(true) marks the body as buffered, so it can be written more than once, and a null
		/// element gives an empty body.
		/// </summary>
		private class GRestBodyWriter : BodyWriter
		{
			private readonly XmlElement m_oData;
			public GRestBodyWriter(XmlElement data) : base(true)
			{
				m_oData = data;
			}

			protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
			{
				if (m_oData != null)
				{
					using (XmlNodeReader reader = new XmlNodeReader(m_oData))
					{
						writer.WriteNode(reader, false);
					}
				}
			}
		}
		#endregion
	}
}
