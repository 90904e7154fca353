using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Xml.XPath;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace Telvovio.General.WcfService
{
	/// <summary>
	/// Bázová třída webové služby.
	/// </summary>
	[GWcfServiceBehavior]
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public abstract class GWcfService : IGObject
	{
		//
		// Fields
		//

		private GWcfServiceUserProcess m_oUserProcess = null;
		private XmlNamespaceManager m_oNamespaceManager = null;

		//
		// Properties
		//

		/// <summary>
		/// Instance aktuálního pracovního procesu v aktuální doméně.
		/// </summary>
		public virtual GWcfServiceUserProcess UserProcess
		{
			get
			{
				if (m_oUserProcess == null)
				{
					// The process is fetched lazily from GWcfServiceUserProcess.Current and cached
					// on this per-call instance. After Release clears it, the next access reads
					// Current again.
					m_oUserProcess = GWcfServiceUserProcess.Current;
				}
				return m_oUserProcess;
			}
		}

		/// <summary>
		/// Správce jmenných prostorů vztažených k aktuálnímu pracovnímu procesu.
		/// </summary>
		protected XmlNamespaceManager NamespaceManager
		{
			get
			{
				// The manager is built only once the process is initialized, and it stays null
				// before that. Any XPath that uses it, such as NeedCompleteWsInfo, must run after
				// Initialize.
				if (m_oNamespaceManager == null && UserProcess.IsInitialized)
				{
					m_oNamespaceManager = GetNamespaceManager();
				}
				return m_oNamespaceManager;
			}
		}

		/// <summary>
		/// Určuje, zda je požadován obsah rozšíření ixsExt.
		/// </summary>
		protected bool IxsExtRequired
		{
			// The flag lives on the process, not on this instance, so it is lost once Release
			// drops the process reference.
			get { return UserProcess.IxsExtRequired; }
			set { UserProcess.IxsExtRequired = value; }
		}

		/// <summary>
		/// Určuje, zda je vrácen obsah rozšíření ixsExt.
		/// </summary>
		protected bool IxsExtReturned
		{
			// The returned flag is also stored on the process and shares that lifetime.
			get { return UserProcess.IxsExtReturned; }
			set { UserProcess.IxsExtReturned = value; }
		}

		//
		// Private properties
		//

		private static Assembly ThisAssembly => typeof(GWcfService).Assembly;

		//
		// Methods
		//

		/// <summary>
		/// Inicializuje pracovní proces s otevřenou datovou relací.
		/// </summary>
		protected void Initialize()
		{
			// The parameterless form always opens a data session as well.
			Initialize(true);
		}

		/// <summary>
		/// Inicializuje pracovní proces s případně otevřenou datovou relací.
		/// </summary>
		/// <param name="openSession">Požadavek na otevření datové relace.</param>
		protected void Initialize(bool openSession)
		{
			// Inicializace pracovního procesu je nutná
			if (!UserProcess.IsInitialized)
			{
				// Initialization happens only once per process, so repeated calls are harmless.
				UserProcess.Initialize();
			}

			if (openSession)
			{
				OpenSession();
			}
		}

		/// <summary>
		/// Otevírá datovou relaci.
		/// </summary>
		protected void OpenSession()
		{
			// Otevření a vložení datové relace
			if (!UserProcess.IsAuthorized)
			{
				// An existing authorized session is reused. Calling this again never opens a
				// second one.
				UserProcess.OpenSession();
			}
		}

		/// <summary>
		/// Otevírá datovou relaci pro zadané přihlašovací údaje.
		/// </summary>
		/// <param name="login">Přihlašovací jméno.</param>
		/// <param name="password">Přihlašovací heslo.</param>
		protected void OpenSession(string login, string password)
		{
			// Otevření a vložení datové relace
			if (!UserProcess.IsAuthorized)
			{
				// A login-based open still needs an initialized process, but without its default
				// session.
				if (!UserProcess.IsInitialized)
					Initialize(false);

				UserProcess.OpenSession(login, password);
			}
		}

		/// <summary>
		/// Uvolňuje odkazy na interní objekty webové služby.
		/// </summary>
		protected void Release()
		{
			// Při koncích se pracovní proces zruší (při ostré životnosti se předpokládá aktivace nového pracovního procesu)
			m_oUserProcess = null;
		}

		/// <summary>
		/// Nastavuje knihovnu pro vytvoření lístku služby systému IXOS.
		/// </summary>
		/// <returns>Výchozí lístek služby systému IXOS včetně aktuálního protokolového záznamu svázaného s datovou relací.</returns>
		protected IGTicket CreateTicket()
		{
			// The process ticket becomes the issued ticket, and that same object is returned to
			// the caller.
			return UserProcess.IssuedTicket = UserProcess.Ticket;
		}

		/// <summary>
		/// Nastavuje knihovně lístek s daným textem služby systému IXOS.
		/// </summary>
		/// <param name="ticket">Vstupní text lístku služby systému IXOS.</param>
		protected void SetTicket(string ticket)
		{
			try
			{
				// A null, empty or whitespace-only text clears the issued ticket instead of
				// parsing it.
				if (string.IsNullOrWhiteSpace(ticket))
					UserProcess.IssuedTicket = null;
				else
				{
					IGTicket oTicket = new GTicket();
					oTicket.ParseString(ticket);
					UserProcess.IssuedTicket = oTicket;
				}
			}
			catch (Exception e)
			{
				// Any parse failure surfaces as a fault with code 23200130, carrying the original
				// exception.
				throw new Telvovio.General.WcfInterface.GFaultException(
					23200130,
					ThisAssembly, e);
			}
		}

		/// <summary>
		/// Nastavuje knihovně lístek služby systému IXOS.
		/// </summary>
		/// <param name="ticket">Vstupní objekt lístku služby systému IXOS.</param>
		protected void SetTicket(IGTicket ticket)
		{
			// Null is accepted here and clears the issued ticket.
			UserProcess.IssuedTicket = ticket;
		}

		/// <summary>
		/// Metoda pro probuzení squla v případě ostré životnosti služby.
		/// </summary>
		public void WakeUp()
		{
			try
			{
				Initialize();

				// A begin and end log pair with code 0 is enough to touch the opened session and
				// keep it active.
				UserProcess.LogServiceBegin(0, "");
				UserProcess.LogServiceEnd(0, "");
			}
			catch (Exception e)
			{
				throw new Telvovio.General.WcfInterface.GFaultException(
					23200056,
					ThisAssembly, e);
			}
			finally
			{
				// Release always runs, even on failure, so this per-call instance drops its
				// process reference.
				Release();
			}
		}

		/// <summary>
		/// Metoda pro ukončení relace a jejího zrušení.
		/// </summary>
		public void EndSession()
		{
			try
			{
				// Inicializace pracovního procesu s otevřenou datovou relací
				Initialize();

				UserProcess.LogServiceBegin(0, "");

				// Je nastaven příznak pro ukončení datové relace
				UserProcess.EndSession = true;

				UserProcess.LogServiceEnd(0, "");
			}
			catch (Exception e)
			{
				throw new Telvovio.General.WcfInterface.GFaultException(
					23200057,
					ThisAssembly, e);
			}
			finally
			{
				// Release runs in finally, just as in WakeUp and WsInfo.
				Release();
			}
		}

		/// <summary>
		/// Metoda pro zjištění základních informací o datové relaci.
		/// </summary>
		/// <param name="requestXml">Dokument požadavku.</param>
		/// <returns>Dokument odpovědi.</returns>
		public XmlElement WsInfo(XmlElement requestXml)
		{
			try
			{
				// Pracovní proces bez navazující datové relace
				Initialize(false);

				// A session is opened and logged only when the request asks for the "kompletni"
				// type. Otherwise the response carries only the fields that need no authorization.
				if (NeedCompleteWsInfo(requestXml))
				{
					// Otevření datové relace
					OpenSession();

					// Registrace protokolového záznamu služby aktuální datové relace
					UserProcess.LogServiceBegin(1, "");
				}

				// Sestavení dokumentu odpovědi
				XmlElement responseXml = GetWsInfoResponse();

				// Událost OnCompleteWsInfoResponse
				responseXml = OnCompleteWsInfoResponse(responseXml);

				// Aktualizace protokolového záznamu služby datové relace
				if (UserProcess.IsAuthorized)
					UserProcess.LogServiceEnd(1, "");

				return responseXml;
			}
			catch (Exception e)
			{
				throw new Telvovio.General.WcfInterface.GFaultException(
					23200058,
					ThisAssembly, e);
			}
			finally
			{
				Release();
			}
		}

		/// <summary>
		/// Zjišťuje jmenný prostor dokumentu odpovědi na základě jmenného prostoru dokumentu požadavku.
		/// </summary>
		/// <param name="methodName">Název metody služby.</param>
		/// <param name="requestNamespace">Jmenný prostor dokumentu požadavku.</param>
		/// <returns>Jmenný prostor dokumentu odpovědi.</returns>
		public static string GetResponseNamespace(string methodName, string requestNamespace)
		{
			// Nahrazení části pro dokument odpovědi
			return requestNamespace.Replace("request", "response").Replace("Request", "Response");
		}

		/// <summary>
		/// Zjišťuje proud schématu dokumentu požadavku metody služby.
		/// </summary>
		/// <param name="methodName">Název metody služby.</param>
		/// <param name="requestNamespace">Jmenný prostor dokumentu požadavku.</param>
		/// <returns>Proud schématu.</returns>
		public static Stream GetRequestSchemaStream(string methodName, string requestNamespace)
		{
			// WsInfo
			if (methodName.Equals("ws-info", StringComparison.OrdinalIgnoreCase))
			{
				// Only ws-info has a built-in schema, matched case-insensitively. Every other
				// method gets null here and relies on schemas from the application.
				return GResources.GetResourceStream("Xsd.ws-info.request.xsd");
			}

			// Ostatní schémata v aplikaci
			return null;
		}

		/// <summary>
		/// Zjišťuje proud schématu dokumentu odpovědi metody služby.
		/// </summary>
		/// <param name="methodName">Název metody služby.</param>
		/// <param name="responseNamespace">Jmenný prostor dokumentu odpovědi.</param>
		/// <returns>Proud schématu.</returns>
		public static Stream GetResponseSchemaStream(string methodName, string responseNamespace)
		{
			// WsInfo
			if (methodName.Equals("ws-info", StringComparison.OrdinalIgnoreCase))
			{
				// The response schema is matched the same way as the request schema, and other
				// methods get null.
				return GResources.GetResourceStream("Xsd.ws-info.response.xsd");
			}

			// Ostatní schémata v aplikaci
			return null;
		}

		/// <summary>
		/// Zjišťuje cestu ke schématu dokumentu požadavku služby.
		/// </summary>
		/// <param name="methodName">Název metody služby.</param>
		/// <param name="requestNamespace">Jmenný prostor dokumentu požadavku.</param>
		/// <returns>Jméno souboru schématu.</returns>
		public static string GetRequestSchemaFileName(string methodName, string requestNamespace)
		{
			// Ostatní schémata v aplikaci
			return null;
		}

		/// <summary>
		/// Zjišťuje cestu ke schématu dokumentu odpovědi služby.
		/// </summary>
		/// <param name="methodName">Název metody služby.</param>
		/// <param name="responseNamespace">Jmenný prostor dokumentu odpovědi.</param>
		/// <returns>Jméno souboru schématu (pokud již bylo v cache dříve nastaveno).</returns>
		public static string GetResponseSchemaFileName(string methodName, string responseNamespace)
		{
			// Cesta k dokumentu uložená v cache
			return GWcfServiceUserProcess.GetCacheItem<string>(GWcfServiceUserProcess.DefaultResponseSchemaFileCacheGroup, string.Join("#", methodName, responseNamespace));
		}

		/// <summary>
		/// Nahazuje znaky s diakritikou odpovídajícími znakovým entitám.
		/// </summary>
		/// <param name="text">Vstupní text.</param>
		/// <returns>Výstupní text se znakovými entitami.</returns>
		public static string ReplaceCzechChars(string text)
		{
			StringBuilder oSbResult = new StringBuilder();

			// A null text throws here. Each UTF-16 code unit is compared with the code of a Czech
			// accented letter, and the decimal entity uses the same number. For example, č (269)
			// becomes "&#269;".
			for (int idxChar = 0; idxChar < text.Length; idxChar++)
			{
				// á
				if (text[idxChar] == 225)
				{
					oSbResult.Append("&#225;");
				}
				// č
				else if (text[idxChar] == 269)
				{
					oSbResult.Append("&#269;");
				}
				// ď
				else if (text[idxChar] == 271)
				{
					oSbResult.Append("&#271;");
				}
				// é
				else if (text[idxChar] == 233)
				{
					oSbResult.Append("&#233;");
				}
				// ě
				else if (text[idxChar] == 283)
				{
					oSbResult.Append("&#283;");
				}
				// í
				else if (text[idxChar] == 237)
				{
					oSbResult.Append("&#237;");
				}
				// ň
				else if (text[idxChar] == 328)
				{
					oSbResult.Append("&#328;");
				}
				// ó
				else if (text[idxChar] == 243)
				{
					oSbResult.Append("&#243;");
				}
				// ř
				else if (text[idxChar] == 345)
				{
					oSbResult.Append("&#345;");
				}
				// š
				else if (text[idxChar] == 353)
				{
					oSbResult.Append("&#353;");
				}
				// ť
				else if (text[idxChar] == 357)
				{
					oSbResult.Append("&#357;");
				}
				// ú
				else if (text[idxChar] == 250)
				{
					oSbResult.Append("&#250;");
				}
				// ů
				else if (text[idxChar] == 367)
				{
					oSbResult.Append("&#367;");
				}
				// ý
				else if (text[idxChar] == 253)
				{
					oSbResult.Append("&#253;");
				}
				// ž
				else if (text[idxChar] == 382)
				{
					oSbResult.Append("&#382;");
				}
				// Á
				else if (text[idxChar] == 193)
				{
					oSbResult.Append("&#193;");
				}
				// Č
				else if (text[idxChar] == 268)
				{
					oSbResult.Append("&#268;");
				}
				// Ď
				else if (text[idxChar] == 270)
				{
					oSbResult.Append("&#270;");
				}
				// É
				else if (text[idxChar] == 201)
				{
					oSbResult.Append("&#201;");
				}
				// Ě
				else if (text[idxChar] == 282)
				{
					oSbResult.Append("&#282;");
				}
				// Í
				else if (text[idxChar] == 205)
				{
					oSbResult.Append("&#205;");
				}
				// Ň
				else if (text[idxChar] == 327)
				{
					oSbResult.Append("&#327;");
				}
				// Ó
				else if (text[idxChar] == 211)
				{
					oSbResult.Append("&#211;");
				}
				// Ř
				else if (text[idxChar] == 344)
				{
					oSbResult.Append("&#344;");
				}
				// Š
				else if (text[idxChar] == 352)
				{
					oSbResult.Append("&#352;");
				}
				// Ť
				else if (text[idxChar] == 356)
				{
					oSbResult.Append("&#356;");
				}
				// Ú
				else if (text[idxChar] == 218)
				{
					oSbResult.Append("&#218;");
				}
				// Ů
				else if (text[idxChar] == 366)
				{
					oSbResult.Append("&#366;");
				}
				// Ý
				else if (text[idxChar] == 221)
				{
					oSbResult.Append("&#221;");
				}
				// Ž
				else if (text[idxChar] == 381)
				{
					oSbResult.Append("&#381;");
				}
				// Ostatní
				else
				{
					// Every other character, including '&' and '<', is copied unchanged.
					oSbResult.Append(text[idxChar]);
				}
			}

			return oSbResult.ToString();
		}

		/// <summary>
		/// Nahrazuje znakové entity odpovídajícími znaky.
		/// </summary>
		/// <param name="text">Vstupní text.</param>
		/// <returns>Výstupní text bez znakových entit.</returns>
		public static string ReplaceCharEntities(string text)
		{
			XmlReader reader = null;

			try
			{
				// The text is wrapped in an element so that a plain fragment can be parsed as XML
				// content.
				string textToNormalize = string.Format("<text>{0}</text>", text);
				XmlParserContext context = new XmlParserContext(null, new XmlNamespaceManager(new NameTable()), null, XmlSpace.None);
				XmlTextReader tr = new XmlTextReader(textToNormalize, XmlNodeType.Element, context);
				// Only character references such as "&#269;" are expanded. For example, "&#269;"
				// becomes "č".
				tr.EntityHandling = EntityHandling.ExpandCharEntities;

				XmlReaderSettings settings = new XmlReaderSettings();
				settings.ConformanceLevel = ConformanceLevel.Auto;
				settings.ValidationType = ValidationType.None;
				reader = XmlReader.Create(tr, settings);
				reader.MoveToContent();
				// After the start tag is read, the reader sits on the content, so Value returns
				// the expanded text.
				reader.ReadStartElement();

				// Nahrazení textu bez entit
				string value = reader.Value;
				// Mono reports an unknown entity as a node of its own instead of failing, so text that
				// is not read as one text node is left unchanged as well.
				if (!reader.Read() || reader.NodeType == XmlNodeType.EndElement) return value;
			}
			catch (Exception)
			{
				// nic
			}
			finally
			{
				if (reader != null) reader.Close();
			}

			// Any parse failure, for example markup or an unknown entity in the text, returns the
			// input unchanged.
			return text;
		}

		//
		// Private methods
		//

		private XmlNamespaceManager GetNamespaceManager()
		{
			// Správce jmenného prostoru
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
			// The prefixes soap, svc, req and res are the ones the XPath queries expect, so
			// NeedCompleteWsInfo depends on req being mapped to the request namespace.
			nsmgr.AddNamespace("soap", UserProcess.SoapNamespace);
			nsmgr.AddNamespace("svc", UserProcess.ServiceNamespace);
			nsmgr.AddNamespace("req", UserProcess.RequestNamespace);
			nsmgr.AddNamespace("res", UserProcess.ResponseNamespace);

			return nsmgr;
		}

		private bool NeedCompleteWsInfo(XmlElement requestXml)
		{
			// Typ požadavku
			XmlNode requestRequestTypeNode = requestXml.SelectSingleNode("./req:Ws-info/req:Typ-pozadavku", NamespaceManager);

			// A missing Typ-pozadavku node gives false. The text is trimmed, but the comparison is
			// case-sensitive, so "Kompletni" does not count.
			return requestRequestTypeNode != null && requestRequestTypeNode.InnerText.Trim() == "kompletni";
		}

		private XmlElement GetWsInfoResponse()
		{
			// Dokument
			XmlDocument responseDoc = null;
			XmlElement responseXml = null;
			XmlAttribute attribute = null;

			try
			{
				// Dokument odpovědi
				responseDoc = new XmlDocument();

				// Element odpovědi
				responseXml = responseDoc.CreateElement("Xrg", UserProcess.ResponseNamespace);
				// The Xrg root must be appended before Ws-info, because Ws-info is attached
				// through DocumentElement.
				responseDoc.AppendChild(responseXml);

				// Rozšíření zpráv
				if (UserProcess.Configuration.IxsExt != string.Empty)
				{
					// Atribut rozšíření
					attribute = responseDoc.CreateAttribute("ixsExt");
					attribute.Value = UserProcess.Configuration.IxsExt;
					responseXml.Attributes.Append(attribute);
				}

				// Element ws-info
				responseXml = responseDoc.CreateElement("Ws-info", UserProcess.ResponseNamespace);
				// From here responseXml points at the Ws-info child, while the document element
				// remains Xrg. The method therefore returns Xrg, not Ws-info.
				responseDoc.DocumentElement.AppendChild(responseXml);

				// Revize aplikačního serveru
				WsInfoResponseAppendElement(responseXml, "Revize", UserProcess.ApplicationInfo.Revize.BaseValue);

				// Název databázového profilu
				WsInfoResponseAppendElement(responseXml, "Db-profil", UserProcess.LoginInfo.Profile.BaseValue);

				// Název databázového serveru
				WsInfoResponseAppendElement(responseXml, "Db-server", UserProcess.LoginInfo.DataSource.BaseValue);

				// Typ databázového stroje
				if (UserProcess.LoginInfo.DatabaseType != GCommon.DatabaseType.Unknown)
				{
					// Element s typem databázového stroje
					WsInfoResponseAppendElement(responseXml, "Typ-db-stroje",
						GCommon.GetDatabaseType(UserProcess.LoginInfo.DatabaseType));
				}

				// Login uživatele
				WsInfoResponseAppendElement(responseXml, "Login", UserProcess.LoginInfo.User.BaseValue);

				// Id externího systému
				WsInfoResponseAppendElement(responseXml, "Id-externiho-systemu", UserProcess.Configuration.IxsExt);

				// Atributy datové relace
				if (UserProcess.IsAuthorized)
				{
					// Logovací pořadové číslo
					if (!UserProcess.SessionInfo.LogPorCislo.IsNull)
					{
						// The nullable session values are written only when they hold a value. The
						// same rule applies to Verze-db, Subverze-db, Typ-agendy and
						// Typ-instalace.
						WsInfoResponseAppendElement(responseXml, "Log-por-cislo",
							UserProcess.SessionInfo.LogPorCislo.Value.ToString());
					}

					// Identifikátor spisového uzlu
					WsInfoResponseAppendElement(responseXml, "Id-spisoveho-uzlu", UserProcess.SessionInfo.IxsSu.BaseValue);

					// Identifikátor funkce
					WsInfoResponseAppendElement(responseXml, "Id-funkce", UserProcess.SessionInfo.IxsFun.BaseValue);

					// Identifikátor referenta
					WsInfoResponseAppendElement(responseXml, "Id-referenta", UserProcess.SessionInfo.IxsRef.BaseValue);

					// Identifikátor instance
					WsInfoResponseAppendElement(responseXml, "Id-instance", UserProcess.SessionInfo.IxsIns.BaseValue);

					// Identifikátor organizační jednotky
					WsInfoResponseAppendElement(responseXml, "Id-organizacni-jednotky", UserProcess.SessionInfo.IxsOrj.BaseValue);

					// Iddentifikátor zaměstnance, který provedl poslední změnu v konfiguraci
					WsInfoResponseAppendElement(responseXml, "Id-zmenu-provedl", UserProcess.SessionInfo.IxsZmp.BaseValue);

					// Adresa licenčního serveru
					WsInfoResponseAppendElement(responseXml, "Licence-db", UserProcess.SessionInfo.LicAdr.BaseValue);

					// Verze databáze
					if (!UserProcess.SessionInfo.VerzeDb.IsNull)
					{
						WsInfoResponseAppendElement(responseXml, "Verze-db",
							UserProcess.SessionInfo.VerzeDb.Value.ToString());
					}

					// Subverze databáze
					if (!UserProcess.SessionInfo.SubVerzeDb.IsNull)
					{
						WsInfoResponseAppendElement(responseXml, "Subverze-db",
							UserProcess.SessionInfo.SubVerzeDb.Value.ToString());
					}

					// Typ agendy
					if (!UserProcess.SessionInfo.TypAg.IsNull)
					{
						WsInfoResponseAppendElement(responseXml, "Typ-agendy",
							UserProcess.SessionInfo.TypAg.Value.ToString());
					}

					// Typ instalace
					if (!UserProcess.SessionInfo.TypInst.IsNull)
					{
						WsInfoResponseAppendElement(responseXml, "Typ-instalace",
							UserProcess.SessionInfo.TypInst.Value.ToString());
					}

					// Čas
					WsInfoResponseAppendElement(responseXml, "Cas",
						UserProcess.GetDatabaseDateTime().ToString("yyyy-MM-ddTHH:mm:ss"));

					// Informace, zda se jedná o demo databázi
					WsInfoResponseAppendElement(responseXml, "Demo-db",
						UserProcess.SessionInfo.PrizD.BaseValue == 0 ? bool.FalseString.ToLower() : bool.TrueString.ToLower());
				}
			}
			// Ostatní
			catch (Exception e)
			{
				// Konverze na aplikační výjimku s odkazem na výjimku odchytnutou
				if (!(e is GException))
				{
					// Any exception that is not already a GException is wrapped with code
					// 23200059. A GException is rethrown as it is.
					e = new GException(23200059, ThisAssembly, e);
				}

				throw e;
			}

			// This returns the Xrg root, with Ws-info and all of its appended children below it.
			return responseDoc.DocumentElement;
		}

		private void WsInfoResponseAppendElement(XmlElement parent, string name, string text)
		{
			if (text != null)
			{
				// Values are trimmed before use. A null, empty or whitespace-only value adds no
				// element, so optional fields simply drop out of the response.
				if ((text = text.Trim()) != string.Empty)
				{
					// Informační element
					XmlElement element = parent.OwnerDocument.CreateElement(name, UserProcess.ResponseNamespace);
					element.InnerText = text;
					parent.AppendChild(element);
				}
			}
		}

		//
		// Virtual methods
		//

		/// <summary>
		/// Událost při sestavení odpovědi na požadavek služby ws-info.
		/// </summary>
		/// <param name="responseXml">Dokument odpovědi.</param>
		/// <returns>Dokument odpovědi.</returns>
		/// <remarks>Událost je třeba zpracovat pro doplnění odpovědi metody ws-info o věci specifické pro danou službu.</remarks> 
		protected virtual XmlElement OnCompleteWsInfoResponse(XmlElement responseXml)
		{
			// The default returns the response unchanged. Derived services override this to add
			// their own elements before it is returned.
			return responseXml;
		}
	}
}
