/*
 * Tests the WSDL that GXrgWsdl produces for wsdl.ashx, validation against request and response
 * schema files, requests over 2 MiB, and the MTOM endpoints, all against XrgTest, a test service
 * built on the example's pricing logic. TestHost writes XRGTST08.cfg from the example's
 * XRGEXA01.cfg plus settings given per test, opens XrgTest through GWcfServiceFactory on a new
 * port, posts raw SOAP 1.1 or MTOM calls, and runs the WSDL handler inside the process. XrgTest
 * keeps static notes of each call (the request's BaseURI and the files in the temp folder), which
 * tests read once the call returns. ResetWsdl clears GXrgWsdl's per-process caches so that each
 * WSDL test sees its own settings. The single settings file and these statics serve one test at a
 * time, because xUnit runs the tests of one class one after another.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Telvovio.General.ApplicationInterface;
using Telvovio.Xrg.Example;
using Xunit;

namespace Telvovio.General.WcfService.Tests {
	/// <summary>Contract of the tests' own XRG service: the example's pricing, and an operation hidden from the WSDL.</summary>
	[ServiceContract(Namespace = XrgTest.ServiceNamespace)]
	public interface IXrgTest {
		/// <summary>Prices the requested items.</summary>
		[OperationContract(Name = "Cena-polozek", Action = XrgTest.ServiceNamespace + "/Cena-polozek")]
		XmlElement CenaPolozek(XmlElement requestXml);

		/// <summary>The same, left out of the WSDL.</summary>
		[OperationContract(Name = "Skryta", Action = XrgTest.ServiceNamespace + "/Skryta")]
		[Category("WsdlInvisible")]
		XmlElement Skryta(XmlElement requestXml);
	}

	/// <summary>
	/// The tests' own XRG service (Faze XRGTST08, etc/XRGTST08.cfg written by <see cref="TestHost"/>): names a request schema
	/// file for the namespaces urn:schema:&lt;name&gt;:request and notes what its operation was handed.
	/// </summary>
	[Faze("XRGTST08")]
	[GWcfServiceBehavior]
	public class XrgTest : GXrgService<XrgExampleLogic>, IXrgTest {
		/// <summary>Namespace of the contract.</summary>
		public const string ServiceNamespace = "urn:telvovio:xrg:test";
		/// <summary>BaseURI of the last request element the operation got ("" when not read from a file).</summary>
		public static string RequestBaseUri;
		/// <summary>Files of the temp folder while the last operation ran.</summary>
		public static string[] TempFiles;

		/// <summary>"&lt;name&gt;-Request.xsd" for urn:schema:&lt;name&gt;:request, else none.</summary>
		public static string GetRequestSchemaFileName(string methodName, string requestNamespace) {
			// For example, urn:schema:a:request splits into urn, schema, a and request; item 2 is
			// a, so the file is a-Request.xsd, and any namespace not starting with urn:schema:
			// gets null.
			return requestNamespace.StartsWith("urn:schema:") ? requestNamespace.Split(':')[2] + "-Request.xsd" : null;
		}

		/// <summary>Prices the requested items.</summary>
		public XmlElement CenaPolozek(XmlElement requestXml) => ProcessRequest(requestXml);

		/// <summary>Prices the requested items.</summary>
		public XmlElement Skryta(XmlElement requestXml) => ProcessRequest(requestXml);

		/// <summary>Notes the request's BaseURI and the temp files, then prices.</summary>
		protected override XmlElement OnProcessRequestData(XmlElement requestXml) {
			// An empty BaseURI means the element was not loaded from a file; the large-request
			// test tells an archive file, a temporary copy and an in-memory request apart by this
			// value.
			RequestBaseUri = requestXml.BaseURI;
			// The folder is listed while the call is still running, so a temp file holding a
			// buffered MTOM request is still there to be counted.
			TempFiles = Directory.GetFiles(GTempFiles.GetTempDirectory());
			return base.OnProcessRequestData(requestXml);
		}
	}

	/// <summary>
	/// Opens <see cref="XrgTest"/> through GWcfServiceFactory on 127.0.0.1 with the example's settings and extra ones; the host
	/// enables HTTP metadata in code, as the example's App.config does (under the test runner Mono's configuration loses
	/// system.serviceModel once System.Web's HttpRequest has been used).
	/// </summary>
	internal sealed class TestHost : IDisposable {
		/// <summary>
		/// Differs from GWcfServiceFactory only in one metadata behaviour with HTTP GET turned on,
		/// added after the base class has built the host and before Open.
		/// </summary>
		private class GMetadataFactory : GWcfServiceFactory {
			protected override ServiceHost OnCreateServiceHost(Type serviceType, Uri[] baseAddresses) {
				ServiceHost host = base.OnCreateServiceHost(serviceType, baseAddresses);
				host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true });
				return host;
			}
		}

		/// <summary>
		/// Every TestHost shares this one settings file; the constructor overwrites it and Dispose
		/// deletes it.
		/// </summary>
		private static readonly string s_sSettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "etc", "XRGTST08.cfg");
		/// <summary>
		/// Kept so that Dispose can restore the process-wide temp directory after a host has run
		/// with its own Temp-path.
		/// </summary>
		private readonly string m_sTempDirectory = GTempFiles.GetTempDirectory();
		private readonly HttpClient m_oClient = new HttpClient();
		/// <summary>
		/// Every host takes the next port from NextPort, so two hosts never get the same address.
		/// </summary>
		public readonly string Url = "http://127.0.0.1:" + WsdlSchemaTests.NextPort() + "/xrgtest.svc";
		public readonly string ArchivePath = WsdlSchemaTests.NewFolder();
		public readonly string TempPath = WsdlSchemaTests.NewFolder();
		public readonly ServiceHostBase Host;

		public TestHost(params string[] settings) {
			// Only key=value lines of the example's settings are kept, so its section headers are
			// dropped and a single [MainConfigGroup] header is written in front.
			string[] example = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "etc", "XRGEXA01.cfg")).Where(l => l.Contains("=")).ToArray();
			// Order is the example lines, then Archive-path and Temp-path, then the test's
			// settings. Lines without = are dropped, and for a repeated key the last one wins, so
			// an "Archive-path=" from a test replaces the generated folder and an empty argument
			// "" is ignored. Keys keep the order in which they first appear.
			File.WriteAllLines(s_sSettingsFile, new[] { "[MainConfigGroup]" }.Concat(example.Concat(new[] { "Archive-path=" + ArchivePath, "Temp-path=" + TempPath }).Concat(settings)
				.Where(l => l.Contains("=")).GroupBy(l => l.Substring(0, l.IndexOf('='))).Select(g => g.Last())));
			// The host is created through the metadata factory and opened at once, so a
			// constructed TestHost is either open or has thrown.
			Host = new GMetadataFactory().CreateServiceHost(typeof(XrgTest).FullName, new[] { new Uri(Url) });
			Host.Open();
		}

		/// <summary>Posts a SOAP 1.1 call (as MTOM with <paramref name="mtom"/>) and returns the status and body.</summary>
		public HttpStatusCode Post(string operation, string requestXml, out string body, bool mtom = false) {
			// A SOAP 1.1 body whose wrapper element is named after the operation, in the contract
			// namespace, with the raw request XML inside requestXml.
			string envelope = $"<s:Envelope xmlns:s=\"{ExampleHost.Soap}\"><s:Body><{operation} xmlns=\"{XrgTest.ServiceNamespace}\"><requestXml>{requestXml}</requestXml></{operation}></s:Body></s:Envelope>";
			// For MTOM the envelope becomes the single MIME part, with boundary b and Content-ID
			// <r@x>, which the Content-Type header below names as its start part.
			HttpContent content = new StringContent(mtom ? "--b\r\nContent-ID: <r@x>\r\nContent-Transfer-Encoding: 8bit\r\nContent-Type: application/xop+xml;charset=utf-8;type=\"text/xml\"\r\n\r\n" + envelope + "\r\n--b--\r\n" : envelope, Encoding.UTF8);
			// StringContent sets a text/plain Content-Type of its own; that header is removed and
			// the SOAP or multipart value added without validation, so its quoted parameters go
			// out exactly as written.
			content.Headers.Remove("Content-Type");
			content.Headers.TryAddWithoutValidation("Content-Type", mtom ? "multipart/related; type=\"application/xop+xml\"; start=\"<r@x>\"; start-info=\"text/xml\"; boundary=\"b\"" : "text/xml; charset=utf-8");
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = content };
			// SOAPAction is quoted and equals the Action of the operation contract, which is how
			// the service picks the operation.
			request.Headers.Add("SOAPAction", $"\"{XrgTest.ServiceNamespace}/{operation}\"");
			// .Result blocks until the reply arrives; status and body are returned for faults as
			// well as for successes.
			HttpResponseMessage response = m_oClient.SendAsync(request).Result;
			body = response.Content.ReadAsStringAsync().Result;
			return response.StatusCode;
		}

		/// <summary>GET wsdl.ashx beside the service, handed to GXrgWsdl as the example's program does.</summary>
		public XDocument Wsdl() {
			StringWriter writer = new StringWriter();
			((IHttpHandler)new GXrgWsdl()).ProcessRequest(new HttpContext(new HttpRequest("wsdl.ashx", Url.Replace("xrgtest.svc", "wsdl.ashx"), ""), new HttpResponse(writer)));
			return XDocument.Parse(writer.ToString());
		}

		public void Dispose() {
			// Close is called only for an opened host; the client, the temp directory, the
			// settings file and both folders are dealt with either way.
			if (Host.State == CommunicationState.Opened) Host.Close();
			m_oClient.Dispose();
			GTempFiles.SetTempDirectory(m_sTempDirectory);
			File.Delete(s_sSettingsFile);
			Directory.Delete(ArchivePath, true);
			Directory.Delete(TempPath, true);
		}
	}

	/// <summary>
	/// The WSDL of wsdl.ashx, request and response schema files, requests over 2 MiB and the MTOM endpoints.
	/// </summary>
	public class WsdlSchemaTests {
		private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
		private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
		private static readonly XNamespace SoapBinding = "http://schemas.xmlsoap.org/wsdl/soap/";
		/// <summary>
		/// The start is random, from 40000 to 49999, and NextPort hands out start+1, start+2 and so
		/// on.
		/// </summary>
		private static int s_nPort = new Random().Next(40000, 50000);
		/// <summary>
		/// One row of 57 characters; the large-request test repeats it to build its requests.
		/// </summary>
		private const string Items = "<Polozka><Kod>A-100</Kod><Mnozstvi>2</Mnozstvi></Polozka>";

		/// <summary>
		/// Interlocked keeps ports unique even when test classes run in parallel.
		/// </summary>
		internal static int NextPort() => Interlocked.Increment(ref s_nPort);

		internal static string NewFolder() {
			// Creates a new folder under the system temp path, named with a fresh GUID, and
			// returns its full path; callers delete it themselves.
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xrg-test-" + Guid.NewGuid().ToString("N"))).FullName;
		}

		// GXrgWsdl builds its WSDL and its list of hidden operations once a process; each test that reads them starts afresh.
		private static void ResetWsdl() {
			foreach (string name in new[] { "HttpWsdl", "InvisibleOperations" })
				typeof(GXrgWsdl).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		/// <summary>
		/// Wraps rows in an Xrg of namespace ns; by default that is one A-100 row with quantity 2.
		/// </summary>
		private static string Request(string ns, string items = Items) => $"<Xrg xmlns=\"{ns}\">{items}</Xrg>";

		// A schema of Xrg with Polozka rows (Kod, Mnozstvi, and in a response Cena and Celkem of type celkem).
		private static string Schema(string ns, string celkem = null) {
			// Without celkem the schema fits a request. With it, each row must also end with a
			// decimal Cena and a Celkem of the given type, so xs:int turns down a total such as
			// 25.0.
			string response = celkem == null ? "" : $"<xs:element name=\"Cena\" type=\"xs:decimal\"/><xs:element name=\"Celkem\" type=\"{celkem}\"/>";
			// xs:anyAttribute with processContents skip lets Xrg carry attributes that the schema
			// does not declare.
			return $"<xs:schema xmlns:xs=\"{Xsd}\" targetNamespace=\"{ns}\" elementFormDefault=\"qualified\"><xs:element name=\"Xrg\"><xs:complexType><xs:sequence>"
				+ "<xs:element name=\"Polozka\" maxOccurs=\"unbounded\"><xs:complexType><xs:sequence><xs:element name=\"Kod\" type=\"xs:string\"/>"
				+ $"<xs:element name=\"Mnozstvi\" type=\"xs:int\"/>{response}</xs:sequence></xs:complexType></xs:element></xs:sequence>"
				+ "<xs:anyAttribute processContents=\"skip\"/></xs:complexType></xs:element></xs:schema>";
		}

		/// <summary>
		/// Single throws unless the fault body holds exactly one Kod in the Chyba namespace.
		/// </summary>
		private static string Code(string body) => (string)XDocument.Parse(body).Descendants(ExampleHost.Chyba + "Kod").Single();

		private static string[] Names(XDocument wsdl, XName element) => wsdl.Descendants(element).Select(e => (string)e.Attribute("name")).ToArray();

		[Fact]
		public void WsdlAshxGivesTheWsdlOfTheContractWithoutInvisibleOperationsAndTheHostPointsItsMetadataAtIt() {
			ResetWsdl();
			// Before any WSDL, wsdl.ashx asks for the .svc beside it on this machine, not on the host that the request names.
			string svc = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xrgtest.svc"), other = $"http://127.0.0.2:{NextPort()}/";
			int asked = 0;
			using (HttpListener listener = new HttpListener()) {
				listener.Prefixes.Add(other);
				listener.Start();
				Task.Run(() => { HttpListenerContext context = listener.GetContext(); Interlocked.Increment(ref asked); context.Response.Close(); });
				File.WriteAllText(svc, "");
				try {
					// The handler has to throw, and asked staying at 0 shows it never contacted
					// the host named in the request.
					Assert.ThrowsAny<Exception>(() => ((IHttpHandler)new GXrgWsdl()).ProcessRequest(new HttpContext(new HttpRequest("wsdl.ashx", other + "wsdl.ashx", ""), new HttpResponse(new StringWriter()))));
				}
				finally {
					// Deleted in finally so that no later test finds the .svc file.
					File.Delete(svc);
				}
				Assert.Equal(0, asked);
			}
			using (TestHost host = new TestHost()) {
				// The host's metadata behaviour is expected to point ExternalMetadataLocation at
				// wsdl.ashx beside the service address.
				Assert.Equal(host.Url.Replace("xrgtest.svc", "wsdl.ashx"), host.Host.Description.Behaviors.Find<ServiceMetadataBehavior>().ExternalMetadataLocation.ToString());
				XDocument wsdl = host.Wsdl();
				// Skryta carries the WsdlInvisible category, so only Cena-polozek is listed even
				// though the contract declares both operations.
				Assert.Equal(new[] { "Cena-polozek" }, wsdl.Descendants(Wsdl + "portType").Elements(Wsdl + "operation").Select(o => (string)o.Attribute("name")));
				Assert.Equal(new[] { "Cena-polozekInputMessage", "Cena-polozekOutputMessage" }, Names(wsdl, Wsdl + "message"));
				Assert.Equal(new[] { "tns:Cena-polozek", "tns:Cena-polozekResponse" }, wsdl.Descendants(Wsdl + "part").Select(p => (string)p.Attribute("element")));
				Assert.Equal(new[] { "IXrgTestPortType" }, Names(wsdl, Wsdl + "portType"));
				Assert.Equal("tns:IXrgTestPortType", (string)wsdl.Descendants(Wsdl + "binding").Single().Attribute("type"));
				Assert.Equal(XrgTest.ServiceNamespace + "/Cena-polozek", (string)wsdl.Descendants(SoapBinding + "operation").Single().Attribute("soapAction"));
				Assert.Equal(host.Url, (string)wsdl.Descendants(SoapBinding + "address").Single().Attribute("location"));
				// The wrapper sequences hold requestXml for the input and Cena-polozekResult for
				// the output, in that order.
				Assert.Equal(new[] { "requestXml", "Cena-polozekResult" }, wsdl.Descendants(Xsd + "sequence").Elements(Xsd + "element").Select(e => (string)e.Attribute("name")));
				// Without Wsdl-import-xsd the WSDL schema has no import at all.
				Assert.Empty(wsdl.Descendants(Xsd + "import"));
				// Left out of the WSDL, the operation is still served.
				Assert.Equal(HttpStatusCode.OK, host.Post("Skryta", Request("urn:telvovio:xrg:test:request"), out string body));
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void WsdlImportsTheSchemaFolderFromItsUrlWhenTheUrlServesIt(bool served) {
			ResetWsdl();
			string folder = NewFolder();
			Assembly library = typeof(GWcfService).Assembly;
			// The library's embedded gin.datove-typy.xsd is copied into the folder so the listener
			// can answer for it alongside the test's own schemas.
			using (Stream gin = library.GetManifestResourceStream(library.GetManifestResourceNames().Single(n => n.EndsWith("gin.datove-typy.xsd"))))
			using (Stream file = File.Create(Path.Combine(folder, "gin.datove-typy.xsd")))
				gin.CopyTo(file);
			// A file of the operation is named with the service's shortcut (xrgtest.svc) or without it.
			File.WriteAllText(Path.Combine(folder, "xrgtest.cena-polozek.request.xsd"), Schema("urn:telvovio:xrg:test:cena-polozek:request"));
			File.WriteAllText(Path.Combine(folder, "cena-polozek.response.xsd"), Schema("urn:telvovio:xrg:test:cena-polozek:response", "xs:decimal"));
			string xsdUrl = $"http://127.0.0.1:{NextPort()}/xsd/";
			using (HttpListener listener = new HttpListener()) {
				listener.Prefixes.Add(xsdUrl);
				// When served is false the listener is never started, so none of the schema URLs
				// can be reached.
				if (served) {
					listener.Start();
					Task.Run(() => {
						while (listener.IsListening) {
							HttpListenerContext context = listener.GetContext();
							string path = Path.Combine(folder, Path.GetFileName(context.Request.Url.AbsolutePath));
							// Returns 200 for a file that exists in the folder and 404 otherwise;
							// only the status is sent, with no body.
							context.Response.StatusCode = File.Exists(path) ? 200 : 404;
							context.Response.Close();
						}
					});
				}
				using (TestHost host = new TestHost("Wsdl-import-xsd=true", "Schema-path=" + folder, "Wsdl-xsd-location=" + xsdUrl)) {
					XDocument wsdl = host.Wsdl();
					XElement schema = wsdl.Descendants(Xsd + "schema").Single();
					string[] imports = schema.Elements(Xsd + "import").Select(i => i.Attribute("schemaLocation").Value + " " + i.Attribute("namespace").Value).ToArray();
					string[] refs = schema.Descendants(Xsd + "element").Select(e => (string)e.Attribute("ref")).Where(r => r != null).ToArray();
					if (served) {
						// Imports come in the order gin, request, response, each as its full URL
						// under xsdUrl followed by its namespace; the request schema is found
						// under its name prefixed with the service's shortcut.
						Assert.Equal(new[] { "gin.datove-typy.xsd urn:telvovio:xrg:gin:datove-typy", "xrgtest.cena-polozek.request.xsd urn:telvovio:xrg:test:cena-polozek:request",
							"cena-polozek.response.xsd urn:telvovio:xrg:test:cena-polozek:response" }.Select(i => xsdUrl + i), imports);
						// The wrapper elements refer to each Xrg through the prefixes xrg1 and
						// xrg2, with xrg2 bound to the response namespace.
						Assert.Equal(new[] { "xrg1:Xrg", "xrg2:Xrg" }, refs);
						Assert.Equal("urn:telvovio:xrg:test:cena-polozek:response", schema.GetNamespaceOfPrefix("xrg2").NamespaceName);
					} else {
						// When the schemas cannot be reached, the WSDL has neither imports nor
						// refs, the same shape as without Wsdl-import-xsd.
						Assert.Empty(imports);
						Assert.Empty(refs);
					}
					// The host and port of Wsdl-xsd-location stand for the service's public address.
					Assert.Equal(new UriBuilder(host.Url) { Port = new Uri(xsdUrl).Port }.Uri.ToString(), (string)wsdl.Descendants(SoapBinding + "address").Single().Attribute("location"));
				}
			}
			Directory.Delete(folder, true);
		}

		[Theory]
		[InlineData("a", "Schema-path", true, null)]
		[InlineData("b", "xsd", false, "23200069")]
		[InlineData("c", null, true, "23200065")]
		public void RequestIsValidatedAgainstTheSchemaFileTheServiceNames(string name, string folder, bool valid, string code) {
			string ns = $"urn:schema:{name}:request";
			// Case b leaves Schema-path empty, so the file in the base directory's xsd folder is
			// expected to be the one used.
			string path = folder == "xsd" ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xsd") : NewFolder();
			Directory.CreateDirectory(path);
			if (folder != null) File.WriteAllText(Path.Combine(path, name + "-Request.xsd"), Schema(ns));
			try {
				using (TestHost host = new TestHost(folder == "xsd" ? "Schema-path=" : "Schema-path=" + path)) {
					// The invalid request leaves out Mnozstvi, which the schema requires in every
					// row.
					HttpStatusCode status = host.Post("Cena-polozek", Request(ns, valid ? Items : "<Polozka><Kod>A-100</Kod></Polozka>"), out string body);
					Assert.Equal(code == null ? HttpStatusCode.OK : HttpStatusCode.InternalServerError, status);
					if (code != null) Assert.Equal(code, Code(body));
					// A missing file (23200068) is the cause of 23200065.
					if (folder == null) Assert.Contains("23200068: The schema file " + Path.Combine(path, name + "-Request.xsd"), body);
				}
			} finally {
				// In case c no file was written, which File.Delete tolerates; the folder is
				// removed only when this test created it, and by then it is empty.
				File.Delete(Path.Combine(path, name + "-Request.xsd"));
				if (folder != "xsd") Directory.Delete(path);
			}
		}

		[Theory]
		[InlineData("ra", "xs:decimal", null)]
		[InlineData("rb", "xs:int", "23200070")]
		public void ResponseIsValidatedAgainstTheResponseSchemaNamedAfterTheRequestFile(string name, string celkem, string code) {
			string folder = NewFolder();
			// The response schema is named <name>-response.xsd, with a lower-case r, beside the
			// request file, and its namespace has response in place of request.
			File.WriteAllText(Path.Combine(folder, name + "-Request.xsd"), Schema($"urn:schema:{name}:request"));
			File.WriteAllText(Path.Combine(folder, name + "-response.xsd"), Schema($"urn:schema:{name}:response", celkem));
			using (TestHost host = new TestHost("Validate-response=true", "Schema-path=" + folder)) {
				HttpStatusCode status = host.Post("Cena-polozek", Request($"urn:schema:{name}:request"), out string body);
				Assert.Equal(code == null ? HttpStatusCode.OK : HttpStatusCode.InternalServerError, status);
				// With xs:int, the total 25.0 is not a valid integer, so the response is refused
				// with 23200070 instead.
				if (code == null) Assert.Contains("<Celkem>25.0</Celkem>", body);
				else Assert.Equal(code, Code(body));
			}
			Directory.Delete(folder, true);
		}

		[Theory]
		[InlineData(true, 40000)]
		[InlineData(false, 40000)]
		[InlineData(false, 10)]
		public void RequestOver2MiBIsReadFromItsArchiveFileOrTemporaryCopyAndTheCopyIsDeleted(bool archive, int rows) {
			// Max-message-size is raised so that the large request is accepted. The empty argument
			// "" is dropped by TestHost, while Archive-path= replaces the archive folder with an
			// empty path.
			using (TestHost host = new TestHost("Max-message-size=10000000", archive ? "" : "Archive-path=")) {
				// 40000 rows of 57 characters make 2,280,000 characters of rows, more than 2 MiB
				// (2,097,152 bytes); 10 rows make only 570.
				string items = string.Concat(Enumerable.Repeat(Items, rows));
				Assert.Equal(HttpStatusCode.OK, host.Post("Cena-polozek", Request("urn:telvovio:xrg:test:request", items), out string body));
				Assert.Equal(rows, Regex.Matches(body, "<Celkem>25.0</Celkem>").Count);
				// "" stands for an element that was not read from a file; any other value is
				// turned into a local file path for the comparison.
				string file = XrgTest.RequestBaseUri == "" ? null : new Uri(XrgTest.RequestBaseUri).LocalPath;
				// A large request is read back from its archived Request file, or from a copy in
				// TempPath when there is no archive; a small request is not read from a file at
				// all.
				if (archive) {
					Assert.Equal(Directory.GetFiles(host.ArchivePath, "*.Request.xml").Single(), file);
				} else if (rows > 10) {
					Assert.Equal(host.TempPath, Path.GetDirectoryName(file));
				} else {
					Assert.Null(file);
				}
				// Whatever temporary copy was made has been deleted by the time the response has
				// arrived.
				Assert.Empty(Directory.GetFiles(host.TempPath));
			}
		}

		private static string ContentType(ServiceEndpoint endpoint) {
			// The encoder's media type tells the endpoints apart: text/xml for the plain SOAP 1.1
			// encoder, multipart/related for MTOM.
			return endpoint.Binding.CreateBindingElements().Find<MessageEncodingBindingElement>().CreateMessageEncoderFactory().Encoder.MediaType;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void UseMtomAddsAnMtomEndpointAndMtomOnlyMakesTheServiceAddressMtom(bool only) {
			using (TestHost host = new TestHost("Use-mtom=true", "Use-mtom-only=" + only, "Use-mtom-files=true")) {
				// Without Use-mtom-only, the base address stays plain text and MTOM gets its own
				// endpoint at /mtom; with it, the base address itself speaks MTOM.
				Assert.Equal(only ? new[] { host.Url + " multipart/related" } : new[] { host.Url + " text/xml", host.Url + "/mtom multipart/related" },
					host.Host.Description.Endpoints.Select(e => e.Address.Uri + " " + ContentType(e)));
				string request = Request("urn:telvovio:xrg:test:request");
				// Posting the wrong encoding to the base address is refused with 415 Unsupported
				// Media Type.
				Assert.Equal(only ? HttpStatusCode.UnsupportedMediaType : HttpStatusCode.OK, host.Post("Cena-polozek", request, out string body));
				Assert.Equal(only ? HttpStatusCode.OK : HttpStatusCode.UnsupportedMediaType, host.Post("Cena-polozek", request, out body, mtom: true));
				if (only) {
					Assert.Contains("<Celkem>25.0</Celkem>", body);
					// The MTOM request was buffered in a temp file, deleted when the call's process was released.
					Assert.Single(XrgTest.TempFiles);
					Assert.Empty(Directory.GetFiles(host.TempPath));
				}
			}
		}
	}
}
