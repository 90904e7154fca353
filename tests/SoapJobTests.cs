/*
 * Exercises the example XRG service end to end through ExampleHost, which posts SOAP calls over
 * HTTP and exposes the parsed responses and faults, the server log lines added since the last
 * look, the archive folder and a stub counter. Each test opens its own host, sometimes with extra
 * settings such as Use-record-not-found=true, and disposes it before the test ends. The tests
 * cover the Ws-info, Wake-up and End-session jobs, the Cena-polozek pricing operation, fault
 * detail read in the ExampleHost.Chyba namespace, and what the archive keeps of each call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Telvovio.General;
using Xunit;

namespace Telvovio.General.WcfService.Tests {
	/// <summary>
	/// The SOAP jobs of the example service, called over HTTP as a client would.
	/// </summary>
	public class SoapJobTests {
		/// <summary>
		/// Format template for a Ws-info request, where {0} is the request type; these tests pass
		/// zakladni or kompletni.
		/// </summary>
		private const string WsInfoRequest = "<Xrg xmlns=\"urn:telvovio:xrg:ws-info:request\"><Ws-info><Typ-pozadavku>{0}</Typ-pozadavku></Ws-info></Xrg>";
		/// <summary>
		/// Two Polozka rows: A-100 with quantity 2, then the code put in {0} with quantity 5. C-300
		/// gets priced and X-1 is not in the price list, so this one argument decides between a
		/// normal answer and a fault.
		/// </summary>
		internal const string PriceRequest = "<Xrg xmlns=\"urn:telvovio:xrg:example:cena-polozek:request\"><Polozka><Kod>A-100</Kod><Mnozstvi>2</Mnozstvi></Polozka><Polozka><Kod>{0}</Kod><Mnozstvi>5</Mnozstvi></Polozka></Xrg>";
		/// <summary>
		/// Response elements are looked up in these response namespaces, which differ from the
		/// request namespaces in the templates above.
		/// </summary>
		private static readonly XNamespace WsInfo = "urn:telvovio:xrg:ws-info:response";
		private static readonly XNamespace Price = "urn:telvovio:xrg:example:cena-polozek:response";

		[Fact]
		public void HostServesSoapAtTheBaseAddressAndRefusesOtherSchemes() {
			using (ExampleHost host = new ExampleHost()) {
				Assert.NotNull(host.Call("Ws-info", string.Format(WsInfoRequest, "zakladni")));
			}
			// CreateServiceHost itself throws for a net.tcp base address, so no host is opened,
			// and the GException carries code 23200121.
			GException exception = Assert.IsAssignableFrom<GException>(Record.Exception(() =>
				new GWcfServiceFactory().CreateServiceHost("Telvovio.Xrg.Example.XrgExample", new[] { new Uri("net.tcp://127.0.0.1:18199/x") })));
			Assert.Equal(23200121, exception.Code);
		}

		[Fact]
		public void WsInfoWithoutSessionGivesRevisionAndSettingsOnly() {
			using (ExampleHost host = new ExampleHost()) {
				XElement info = host.Call("Ws-info", string.Format(WsInfoRequest, "zakladni")).Element(WsInfo + "Ws-info");
				Assert.Equal("1.0.0.0", (string)info.Element(WsInfo + "Revize"));
				Assert.Equal("ANONEXT00001", (string)info.Element(WsInfo + "Id-externiho-systemu"));
				// The absence of Log-por-cislo, together with no new log lines, shows that a
				// zakladni request opens no session.
				Assert.Null(info.Element(WsInfo + "Log-por-cislo"));
				Assert.Empty(host.NewLogLines());
			}
		}

		[Fact]
		public void WsInfoCompleteOpensASessionAndLogsIt() {
			using (ExampleHost host = new ExampleHost()) {
				XElement xrg = host.Call("Ws-info", string.Format(WsInfoRequest, "kompletni"));
				// ixsExt on the response root carries the same value that the zakladni answer
				// gives as Id-externiho-systemu.
				Assert.Equal("ANONEXT00001", (string)xrg.Attribute("ixsExt"));
				XElement info = xrg.Element(WsInfo + "Ws-info");
				Assert.Equal("DEMO", (string)info.Element(WsInfo + "Db-profil"));
				Assert.Equal("localhost", (string)info.Element(WsInfo + "Db-server"));
				Assert.Equal("anonymous", (string)info.Element(WsInfo + "Login"));
				Assert.Equal("1001", (string)info.Element(WsInfo + "Log-por-cislo"));
				Assert.Equal("WS", (string)info.Element(WsInfo + "Id-funkce"));
				Assert.Equal("LIC-0001", (string)info.Element(WsInfo + "Licence-db"));
				// Cas has to be given to the second, with no fractional seconds and no offset.
				Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d$", (string)info.Element(WsInfo + "Cas"));
				Assert.Equal("false", (string)info.Element(WsInfo + "Demo-db"));
				string[] log = host.NewLogLines();
				// Log fields are tab-separated, and the session's job is bracketed by one BEGIN
				// line and one END line.
				Assert.Contains(log, l => l.Contains("\tBEGIN\tWs-info\t"));
				Assert.Contains(log, l => l.Contains("\tEND\tWs-info\t"));
			}
		}

		[Fact]
		public void WsInfoRequestBreakingItsSchemaIsRefused() {
			using (ExampleHost host = new ExampleHost()) {
				XElement fault = host.Fault("Ws-info", "<Xrg xmlns=\"urn:telvovio:xrg:ws-info:request\"><Ws-info><Neznamy/></Ws-info></Xrg>");
				Assert.Equal("23200069", (string)fault.Descendants(ExampleHost.Chyba + "Kod").Single());
				// A schema error comes back with a faultcode other than s:Server, unlike the
				// server fault tested further down.
				Assert.NotEqual("s:Server", (string)fault.Element("faultcode"));
			}
		}

		[Fact]
		public void WakeUpAndEndSessionAreLoggedAndEndSessionClosesTheSession() {
			using (ExampleHost host = new ExampleHost()) {
				// The counter is compared with its value at the start rather than with zero;
				// Wake-up leaves it alone and End-session raises it by exactly one.
				int ended = ExampleHost.StubState("ended");
				Assert.Equal(HttpStatusCode.OK, Status(host, "Wake-up"));
				Assert.Equal(ended, ExampleHost.StubState("ended"));
				Assert.Equal(HttpStatusCode.OK, Status(host, "End-session"));
				Assert.Equal(ended + 1, ExampleHost.StubState("ended"));
				string[] log = host.NewLogLines();
				Assert.Single(log, l => l.Contains("\tBEGIN\tWake-up\t"));
				Assert.Single(log, l => l.Contains("\tEND\tWake-up\t"));
				Assert.Single(log, l => l.Contains("\tBEGIN\tEnd-session\t"));
				Assert.Single(log, l => l.Contains("\tEND\tEnd-session\t"));
			}
		}

		private static HttpStatusCode Status(ExampleHost host, string operation) {
			// Sends the operation with a null request and returns only the HTTP status reported
			// through the out parameter.
			host.Call(operation, null, out HttpStatusCode status);
			return status;
		}

		[Fact]
		public void XrgOperationComputesResponseRowsAndCountsThemInTheLog() {
			using (ExampleHost host = new ExampleHost()) {
				XElement[] rows = host.Call("Cena-polozek", string.Format(PriceRequest, "C-300")).Elements(Price + "Polozka").ToArray();
				// Totals follow the order of the request rows: 25.0 for the A-100 row, then 16.0
				// for the C-300 row.
				Assert.Equal(new[] { "25.0", "16.0" }, rows.Select(r => (string)r.Element(Price + "Celkem")));
				string[] log = host.NewLogLines();
				// The field after the operation name may hold anything; the field after that, 2,
				// is the number of rows, and it is logged at both BEGIN and END.
				Assert.Contains(log, l => Regex.IsMatch(l, @"\tBEGIN\tCena-polozek\t[^\t]+\t2\t"));
				Assert.Contains(log, l => Regex.IsMatch(l, @"\tEND\tCena-polozek\t[^\t]+\t2\t"));
			}
		}

		[Theory]
		[InlineData("false", "Unknown")]
		[InlineData("true", "ObjectNotFound")]
		public void UnknownItemIsReportedAsUnknownUnlessRecordNotFoundIsOn(string useRecordNotFound, string type) {
			using (ExampleHost host = new ExampleHost("Use-record-not-found=" + useRecordNotFound)) {
				// The X-1 row makes the call fault; between the two settings only Typ changes,
				// while Kod and the user text stay the same.
				XElement chyba = host.Fault("Cena-polozek", string.Format(PriceRequest, "X-1")).Descendants(ExampleHost.Chyba + "Chyba").Single();
				Assert.Equal(type, (string)chyba.Element(ExampleHost.Chyba + "Typ"));
				Assert.Equal("23900001", (string)chyba.Element(ExampleHost.Chyba + "Kod"));
				Assert.Equal("Item X-1 is not in the price list.", (string)chyba.Element(ExampleHost.Chyba + "UzivatelskyText"));
			}
		}

		[Fact]
		public void ServerFaultCarriesItsDetailAndGoesToTheServerLog() {
			using (ExampleHost host = new ExampleHost()) {
				// With the query ?profile=JINY, even Wake-up faults on the server, with code
				// 23200056.
				XElement fault = host.Fault("Wake-up", null, query: "?profile=JINY");
				Assert.Equal("s:Server", (string)fault.Element("faultcode"));
				// By default the faultstring has no stack frames; the second host turns them on
				// with Exception-stack-trace=true.
				Assert.DoesNotContain("at Telvovio.", (string)fault.Element("faultstring"));
				XElement chyba = fault.Descendants(ExampleHost.Chyba + "Chyba").Single();
				Assert.Equal("Exception", (string)chyba.Element(ExampleHost.Chyba + "Typ"));
				Assert.Equal("23200056", (string)chyba.Element(ExampleHost.Chyba + "Kod"));
				Assert.Equal("0", (string)chyba.Element(ExampleHost.Chyba + "RozsirenyKod"));
				Assert.StartsWith("23200056: ", (string)chyba.Element(ExampleHost.Chyba + "Text"));
				Assert.Contains(host.NewLogLines(), l => l.Contains("\tERROR\t23200056\t"));
			}
			using (ExampleHost host = new ExampleHost("Exception-stack-trace=true")) {
				Assert.Contains("at Telvovio.General.WcfService.GWcfService.WakeUp", (string)host.Fault("Wake-up", null, query: "?profile=JINY").Element("faultstring"));
			}
		}

		[Fact]
		public void ArchiveKeepsRequestAndResponseOrFault() {
			using (ExampleHost host = new ExampleHost()) {
				host.Call("Cena-polozek", string.Format(PriceRequest, "C-300"));
				host.Fault("Cena-polozek", string.Format(PriceRequest, "X-1"));
				string[] files = Directory.GetFiles(host.ArchivePath).Select(Path.GetFileName).OrderBy(f => f).ToArray();
				// Two calls leave four files, because each call archives its request plus either
				// its response or its fault.
				Assert.Equal(4, files.Length);
				// Each name is XRGEXA01, then the operation, then three groups of digits, then the
				// kind of file.
				Assert.All(files, f => Assert.Matches(@"^XRGEXA01\.Cena-polozek\.\d{6}\.\d{6}\.\d{3}\.(Request|Response|Fault)\.xml$", f));
				Assert.Single(files, f => f.EndsWith(".Response.xml"));
				Assert.Single(files, f => f.EndsWith(".Fault.xml"));
				Assert.Contains("<Celkem>16.0</Celkem>", File.ReadAllText(Path.Combine(host.ArchivePath, files.Single(f => f.EndsWith(".Response.xml")))));
			}
		}

		[Fact]
		public void RawArchiveKeepsTheRequestAsSent() {
			using (ExampleHost host = new ExampleHost("Archive-raw-data=true")) {
				// A comment and two spaces are put before each Polozka; with Archive-raw-data=true
				// they survive into the archived request, inside its requestXml wrapper.
				host.Call("Cena-polozek", string.Format(PriceRequest, "C-300").Replace("<Polozka>", "<!-- raw -->  <Polozka>"));
				string request = File.ReadAllText(Directory.GetFiles(host.ArchivePath, "*.Request.xml").Single());
				Assert.Contains("<requestXml><Xrg xmlns=\"urn:telvovio:xrg:example:cena-polozek:request\"><!-- raw -->  <Polozka>", request);
			}
		}
	}
}
