/*
 * Exercises the example service in REST mode over HTTP. Send is the single path for every request:
 * it posts JSON and maps the reply back to XML. Call adds the check for status 200, and Fault
 * checks the shape of a JSON fault. Requests carry a GRestHeader member that names the request
 * root and namespace and may hold credentials, and replies answer with the response name and
 * namespace. Log lines, archive files and the stub's counters confirm what each call did on the
 * server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace Telvovio.General.WcfService.Tests {
	/// <summary>
	/// The REST jobs of the example service started with Rest-mode=true: JSON posted to json/&lt;operation&gt; as a browser or
	/// a script would post it. JSON replies are read through the JSON-to-XML mapping of JsonReaderWriterFactory.
	/// </summary>
	public class RestJobTests {
		private const string Rest = "Rest-mode=true";
		/// <summary>
		/// JSON texts in this class use ' in place of " so that they fit in C# literals; Send swaps
		/// them back before posting.
		/// </summary>
		private const string WsInfoHeader = "'GRestHeader':{'RequestName':'Xrg','RequestNamespace':'urn:telvovio:xrg:ws-info:request'}";
		private const string PriceHeader = "'GRestHeader':{'RequestName':'Xrg','RequestNamespace':'urn:telvovio:xrg:example:cena-polozek:request'}";
		/// <summary>
		/// {0} is filled by string.Replace, not string.Format, so the literal braces stay. With
		/// C-300, for example, the rows are A-100 with quantity 2 and C-300 with quantity 5.
		/// </summary>
		internal const string PriceRequest = "{" + PriceHeader + ",'Xrg':{'Atribut_Xrg_IxsExt':'ANONEXT00001','Polozka':[{'Kod':'A-100','Mnozstvi':'2'},{'Kod':'{0}','Mnozstvi':'5'}]}}";
		private static readonly HttpClient s_oClient = new HttpClient();

		/// <summary>Posts (or sends with another method) a JSON text ('…' for "…") to json/&lt;operation&gt;; returns the reply's JSON as XML, or null without a body.</summary>
		private static XElement Send(ExampleHost host, string operation, string json, out HttpResponseMessage response, string contentType = "application/json", string origin = null, HttpMethod method = null) {
			// The operation is appended after json/, so a query such as Wake-up?profile=JINY is
			// carried in the URL.
			HttpRequestMessage request = new HttpRequestMessage(method ?? HttpMethod.Post, host.Url + "/json/" + operation);
			// Every ' becomes ", so no JSON text here can hold an apostrophe inside a value.
			if (json != null) request.Content = new StringContent(json.Replace('\'', '"'), Encoding.UTF8, contentType);
			if (origin != null) request.Headers.Add("Origin", origin);
			// Only a preflight sends Access-Control-Request-Headers. CorsCalls... checks that the
			// value is echoed back.
			if (method == HttpMethod.Options) request.Headers.Add("Access-Control-Request-Headers", "content-type,x-test");
			// .Result blocks until the reply arrives. SendAsync doesn't throw on an error status,
			// so Fault can still read the body.
			response = s_oClient.SendAsync(request).Result;
			byte[] body = response.Content.ReadAsByteArrayAsync().Result;
			// An empty body gives null, which is how operations without a result and preflights
			// show up. Otherwise the JSON becomes XML with type attributes, and each array entry
			// becomes an item element.
			return body.Length == 0 ? null : XElement.Load(JsonReaderWriterFactory.CreateJsonReader(body, XmlDictionaryReaderQuotas.Max));
		}

		/// <summary>Posts a call that must succeed.</summary>
		internal static XElement Call(ExampleHost host, string operation, string json) {
			XElement reply = Send(host, operation, json, out HttpResponseMessage response);
			Assert.True(response.StatusCode == HttpStatusCode.OK, reply?.ToString());
			return reply;
		}

		/// <summary>Posts a call that must fail with <paramref name="status"/> and returns the Chyba of its JSON fault.</summary>
		private static XElement Fault(ExampleHost host, string operation, string json, HttpStatusCode status, string faultcode) {
			// Checks the fault shape. faultactor is the called URL, and faultstring begins with
			// the code and ": ". RozsirenyKod is 0, and Text is Kod + ": " + UzivatelskyText; Kod
			// 23900001, for example, gives a faultstring starting with "23900001: ".
			XElement fault = Send(host, operation, json, out HttpResponseMessage response).Element("Fault");
			Assert.Equal(status, response.StatusCode);
			Assert.Equal("application/json; charset=utf-8", response.Content.Headers.ContentType.ToString());
			Assert.Equal(faultcode, (string)fault.Element("faultcode"));
			Assert.Equal(host.Url + "/json/" + operation, (string)fault.Element("faultactor"));
			XElement chyba = fault.Element("detail").Element("Chyba");
			Assert.StartsWith((string)chyba.Element("Kod") + ": ", (string)fault.Element("faultstring"));
			Assert.Equal("0", (string)chyba.Element("RozsirenyKod"));
			Assert.Equal((string)chyba.Element("Text"), (string)chyba.Element("Kod") + ": " + (string)chyba.Element("UzivatelskyText"));
			return chyba;
		}

		[Theory]
		[InlineData("application/json")]
		[InlineData("text/plain")]
		public void JsonCallsOfWsInfoAndOfTheXrgOperationComeBackAsJson(string contentType) {
			using (ExampleHost host = new ExampleHost(Rest)) {
				// The call is answered as JSON whichever content type it was sent with. The
				// Ws-info reply names its response namespace and the anonymous session.
				XElement reply = Send(host, "Ws-info", "{" + WsInfoHeader + ",'Xrg':{'WsInfo':{'TypPozadavku':'kompletni'}}}", out HttpResponseMessage response, contentType);
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				Assert.Equal("application/json; charset=utf-8", response.Content.Headers.ContentType.ToString());
				Assert.Equal("Xrg", (string)reply.Element("GRestHeader").Element("ResponseName"));
				Assert.Equal("urn:telvovio:xrg:ws-info:response", (string)reply.Element("GRestHeader").Element("ResponseNamespace"));
				XElement info = reply.Element("Xrg").Element("WsInfo").Element("item");
				Assert.Equal("anonymous", (string)info.Element("Login"));
				Assert.Equal("1001", (string)info.Element("LogPorCislo"));
				Assert.Equal("ANONEXT00001", (string)reply.Element("Xrg").Element("Atribut_Xrg_IxsExt"));
				Assert.Contains(host.NewLogLines(), l => l.Contains("\tBEGIN\tWs-info\t"));

				reply = Call(host, "Cena-polozek", PriceRequest.Replace("{0}", "C-300"));
				Assert.Equal("urn:telvovio:xrg:example:cena-polozek:response", (string)reply.Element("GRestHeader").Element("ResponseNamespace"));
				// The rows come back as a JSON array, with Celkem 25.0 for A-100 and 16.0 for
				// C-300.
				XElement rows = reply.Element("Xrg").Element("Polozka");
				Assert.Equal("array", (string)rows.Attribute("type"));
				Assert.Equal(new[] { "25.0", "16.0" }, rows.Elements("item").Select(r => (string)r.Element("Celkem")));
				Assert.Equal("ANONEXT00001", (string)reply.Element("Xrg").Element("Atribut_Xrg_IxsExt"));
			}
		}

		[Fact]
		public void RequestAttributesAndSingleRowsComeInAsXml() {
			using (ExampleHost host = new ExampleHost(Rest)) {
				// one row as an object, not an array
				XElement rows = Call(host, "Cena-polozek", "{" + PriceHeader + ",'Xrg':{'Polozka':{'Kod':'B-200','Mnozstvi':'1'}}}").Element("Xrg").Element("Polozka");
				Assert.Equal("40", (string)rows.Element("item").Element("Celkem"));
				// a root other than Xrg keeps its members' names; their plain values become elements too
				rows = Call(host, "Cena-polozek", "{" + PriceHeader.Replace("'Xrg'", "'Cenik'") + ",'Cenik':{'Polozka':{'Kod':'B-200','Mnozstvi':'2'}}}").Element("Xrg").Element("Polozka");
				Assert.Equal("80", (string)rows.Element("item").Element("Celkem"));
				// the root's attribute member is the ixsExt attribute that the service checks
				XElement chyba = Fault(host, "Cena-polozek", PriceRequest.Replace("{0}", "C-300").Replace("ANONEXT00001", "NEZNAMY"), HttpStatusCode.BadRequest, "Client");
				// Chyba's parent is detail and detail's parent is Fault, whose faultstring carries
				// the code.
				Assert.Contains("23200129", (string)chyba.Parent.Parent.Element("faultstring"));
			}
		}

		[Fact]
		public void WakeUpAndEndSessionNeedNoDataAndGiveNoResult() {
			using (ExampleHost host = new ExampleHost(Rest)) {
				// The stub's end counter rises by exactly one, and only End-session raises it.
				// Both calls reply with no body, so Call returns null.
				int ended = ExampleHost.StubState("ended");
				Assert.Null(Call(host, "Wake-up", "{'GRestHeader':{}}"));
				Assert.Null(Call(host, "End-session", "{'GRestHeader':{}}"));
				Assert.Equal(ended + 1, ExampleHost.StubState("ended"));
				string[] log = host.NewLogLines();
				Assert.Single(log, l => l.Contains("\tEND\tWake-up\t"));
				Assert.Single(log, l => l.Contains("\tEND\tEnd-session\t"));
			}
		}

		[Theory]
		[InlineData("Cena-polozek", "{" + PriceHeader + ",'Xrg':{'Polozka':[{'Kod':'X-1','Mnozstvi':'2'}]}}", 400, "Client", "23900001")]
		[InlineData("Cena-polozek", "{" + PriceHeader + "}", 400, "Client", "23200052")]
		[InlineData("Cena-polozek", "{" + PriceHeader + ",'Xrg':", 400, "Client", "23200113")]
		[InlineData("Cena-polozek", "{Xrg}", 400, "Client", "23200093")]
		[InlineData("Ws-info", "", 400, "Client", "23200001")]
		[InlineData("Wake-up?profile=JINY", "{'GRestHeader':{}}", 500, "Server", "23200056")]
		public void FaultsComeBackAsJsonWithTheirStatusAndTheProcessSurvives(string operation, string json, int status, string faultcode, string code) {
			using (ExampleHost host = new ExampleHost(Rest)) {
				Assert.Equal(code, (string)Fault(host, operation, json, (HttpStatusCode)status, faultcode).Element("Kod"));
				// Each fault is logged as an ERROR line that carries its code.
				Assert.Contains(host.NewLogLines(), l => l.Contains("\tERROR\t" + code + "\t"));
				// A valid call after the fault shows the host is still serving.
				Assert.NotNull(Call(host, "Cena-polozek", PriceRequest.Replace("{0}", "A-100")));
			}
		}

		[Fact]
		public void CorsCallsGetTheOriginHeaderAndPreflightsReachNoOperation() {
			using (ExampleHost host = new ExampleHost(Rest)) {
				Send(host, "Cena-polozek", PriceRequest.Replace("{0}", "A-100"), out HttpResponseMessage response, origin: "http://127.0.0.1:8000");
				Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
				Send(host, "Cena-polozek", PriceRequest.Replace("{0}", "X-1"), out response, origin: "http://127.0.0.1:8000");
				Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
				Send(host, "Cena-polozek", PriceRequest.Replace("{0}", "A-100"), out response);
				Assert.False(response.Headers.Contains("Access-Control-Allow-Origin"));

				string[] log = host.NewLogLines(), archive = Directory.GetFiles(host.ArchivePath);
				foreach (string operation in new[] { "Wake-up", "Cena-polozek" }) {
					Assert.Null(Send(host, operation, null, out response, origin: "http://127.0.0.1:8000", method: HttpMethod.Options));
					Assert.Equal(HttpStatusCode.OK, response.StatusCode);
					Assert.Equal("content-type,x-test", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
					Assert.Equal("POST,GET,PUT,DELETE,OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
					Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
				}
				Assert.Equal(log, host.NewLogLines());
				Assert.Equal(archive, Directory.GetFiles(host.ArchivePath));
			}
		}

		/// <summary>
		/// Builds the credential members for GRestHeader. With passwordText, the password is sent
		/// as it is together with PasswordText true. Otherwise it is replaced by Base64(SHA-1(nonce
		/// bytes + created + password)). Nonce and created can be left out to test their absence,
		/// but the digest still uses them.
		/// </summary>
		private static string Credentials(string user, string password, bool passwordText, bool nonce = true, bool created = true) {
			string nonceValue = Convert.ToBase64String(Guid.NewGuid().ToByteArray()), createdValue = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			if (!passwordText) {
				using (SHA1 sha1 = SHA1.Create())
					password = Convert.ToBase64String(sha1.ComputeHash(Convert.FromBase64String(nonceValue).Concat(Encoding.UTF8.GetBytes(createdValue + password)).ToArray()));
			}
			return $"'User':'{user}','Password':'{password}'" + (passwordText ? ",'PasswordText':'true'" : "")
				+ (nonce ? $",'Nonce':'{nonceValue}'" : "") + (created ? $",'Created':'{createdValue}'" : "");
		}

		private static string WsInfo(string credentials) {
			// WsInfoHeader holds a single }, so Replace inserts the credentials once, at the end
			// of the header object.
			return "{" + WsInfoHeader.Replace("}", "," + credentials + "}") + ",'Xrg':{'WsInfo':{'TypPozadavku':'kompletni'}}}";
		}

		[Theory]
		[InlineData("Sql", "true", false, "Demo.1234", "DEMOEXT00001")]
		[InlineData("Sql", "false", true, "Demo.1234", "DEMOEXT00001")]
		[InlineData("Ldap", "false", true, "Ldap.1234", "ANONEXT00001")]
		public void SqlAndLdapLoginsInTheRestHeaderOpenTheirSession(string authenticationType, string requestSecurity, bool passwordText, string password, string ixsExt) {
			using (ExampleHost host = new ExampleHost(Rest, "Authentication-type=" + authenticationType, "Request-security=" + requestSecurity)) {
				XElement reply = Call(host, "Ws-info", WsInfo(Credentials("demo", password, passwordText)));
				Assert.Equal("demo", (string)reply.Element("Xrg").Element("WsInfo").Element("item").Element("Login"));
				Assert.Equal(ixsExt, (string)reply.Element("Xrg").Element("Atribut_Xrg_IxsExt"));
			}
		}

		[Theory]
		[InlineData("Sql", "Demo.9999", false, true, true, 500, "23200015")]
		[InlineData("Sql", "Demo.1234", true, true, true, 400, "23200106")]
		[InlineData("Sql", "Demo.1234", false, false, true, 400, "23200104")]
		[InlineData("Sql", "Demo.1234", false, true, false, 400, "23200105")]
		[InlineData("Ldap", "Ldap.1234", false, true, true, 400, "23200143")]
		public void WrongRestCredentialsAreRefused(string authenticationType, string password, bool passwordText, bool nonce, bool created, int status, string code) {
			using (ExampleHost host = new ExampleHost(Rest, "Authentication-type=" + authenticationType)) {
				XElement fault = Send(host, "Ws-info", WsInfo(Credentials("demo", password, passwordText, nonce, created)), out HttpResponseMessage response).Element("Fault");
				Assert.Equal((HttpStatusCode)status, response.StatusCode);
				// a wrong password is found when Ws-info opens its session, whose fault (23200058) wraps it
				Assert.Contains(code + ": ", (string)fault.Element("faultstring"));
				// a valid login clears the wrong-login count that the stand-in keeps
				if (authenticationType == "Sql") Call(host, "Ws-info", WsInfo(Credentials("demo", "Demo.1234", false)));
			}
		}

		[Fact]
		public void ArchiveKeepsJsonRequestAndResponseOrFault() {
			using (ExampleHost host = new ExampleHost(Rest)) {
				Call(host, "Cena-polozek", PriceRequest.Replace("{0}", "C-300"));
				Send(host, "Cena-polozek", PriceRequest.Replace("{0}", "X-1"), out HttpResponseMessage response);
				string[] files = Directory.GetFiles(host.ArchivePath).Select(Path.GetFileName).OrderBy(f => f).ToArray();
				Assert.Equal(4, files.Length);
				Assert.All(files, f => Assert.Matches(@"^XRGEXA01\.Cena-polozek\.\d{6}\.\d{6}\.\d{3}\.(Request|Response|Fault)\.json$", f));
				string Text(string suffix) => File.ReadAllText(Path.Combine(host.ArchivePath, files.Single(f => f.EndsWith(suffix))));
				Assert.Contains("\"Celkem\":\"16.0\"", Text(".Response.json"));
				Assert.Contains("\"Kod\":23900001", Text(".Fault.json"));
				Assert.Equal(2, files.Count(f => f.EndsWith(".Request.json")));
				Assert.Equal(PriceRequest.Replace("{0}", "C-300").Replace('\'', '"'), File.ReadAllText(Path.Combine(host.ArchivePath, files.First(f => f.EndsWith(".Request.json")))));
			}
		}
	}
}
