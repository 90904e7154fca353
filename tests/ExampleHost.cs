using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Telvovio.Xrg.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvovio.General.WcfService.Tests {
	/// <summary>
	/// Starts the example service through its program (GWcfServiceFactory) on 127.0.0.1 with settings of the test's
	/// own, each host on a port of its own; its archive goes to a fresh folder. Settings are restored on Dispose.
	/// </summary>
	internal sealed class ExampleHost : IDisposable {
		internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		internal static readonly XNamespace Service = "urn:telvovio:xrg:example";
		internal static readonly XNamespace Chyba = "urn:telvovio:xrg:chyba";
		private static readonly string s_sBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
		private static readonly string s_sSettingsFile = Path.Combine(s_sBaseDirectory, "etc", "XRGEXA01.cfg");
		private static readonly string s_sSettings = File.ReadAllText(s_sSettingsFile);
		private static readonly string s_sLogFile = Path.Combine(s_sBaseDirectory, "log", "server.log");
		private static int s_nPort = new Random().Next(20000, 40000);
		private readonly Program m_oProgram;
		private readonly int m_nLogLines;
		private readonly HttpClient m_oClient = new HttpClient();

		/// <summary>Base address of the service.</summary>
		public readonly string Url;
		/// <summary>Folder of the archive.</summary>
		public readonly string ArchivePath = Path.Combine(Path.GetTempPath(), "xrg-archive-" + Guid.NewGuid().ToString("N"));

		public ExampleHost(params string[] settings) {
			Directory.CreateDirectory(ArchivePath);
			Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string line in s_sSettings.Split('\n').Concat(new[] { "Archive-path=" + ArchivePath }).Concat(settings)) {
				int index = line.IndexOf('=');
				if (index > 0 && !line.StartsWith("#")) values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
			}
			File.WriteAllText(s_sSettingsFile, "[MainConfigGroup]\n" + string.Join("\n", values.Select(v => v.Key + "=" + v.Value)) + "\n");
			m_nLogLines = LogLines().Length;
			Url = "http://127.0.0.1:" + Interlocked.Increment(ref s_nPort) + "/xrgexample.svc";
			m_oProgram = Program.Start(Url);
		}

		private static string[] LogLines() {
			return File.Exists(s_sLogFile) ? File.ReadAllLines(s_sLogFile) : new string[0];
		}

		/// <summary>Lines the stand-in server logged since the host started.</summary>
		public string[] NewLogLines() {
			return LogLines().Skip(m_nLogLines).ToArray();
		}

		/// <summary>A counter of the stand-in's state (authorized, opened, ended) in its data file.</summary>
		public static int StubState(string name) {
			return (int?)XDocument.Load(Path.Combine(s_sBaseDirectory, "etc", "stub-data.xml")).Root.Element("state")?.Attribute(name) ?? 0;
		}

		/// <summary>Posts a SOAP 1.1 call of an operation: the body is the request element, or nothing.</summary>
		public XElement Call(string operation, string requestXml, out HttpStatusCode status, string header = "", string query = "") {
			return Call(m_oClient, Url + query, Service.NamespaceName, operation, requestXml, out status, header);
		}

		/// <summary>Posts a SOAP 1.1 call of an operation of a contract namespace to a URL; gives the body's first element.</summary>
		public static XElement Call(HttpClient client, string url, string ns, string operation, string requestXml, out HttpStatusCode status, string header = "") {
			string envelope = $"<s:Envelope xmlns:s=\"{Soap}\"><s:Header>{header}</s:Header><s:Body><{operation} xmlns=\"{ns}\">"
				+ (requestXml == null ? "" : $"<requestXml>{requestXml}</requestXml>") + $"</{operation}></s:Body></s:Envelope>";
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
			request.Headers.Add("SOAPAction", $"\"{ns}/{operation}\"");
			HttpResponseMessage response = client.SendAsync(request).Result;
			status = response.StatusCode;
			return XDocument.Parse(response.Content.ReadAsStringAsync().Result).Root.Element(Soap + "Body").Elements().First();
		}

		/// <summary>Posts a SOAP call that must succeed and returns the Xrg element of the response.</summary>
		public XElement Call(string operation, string requestXml) {
			XElement body = Call(operation, requestXml, out HttpStatusCode status);
			Assert.True(status == HttpStatusCode.OK, body.ToString());
			return body.Descendants().FirstOrDefault(e => e.Name.LocalName == "Xrg");
		}

		/// <summary>Posts a SOAP call that must fail and returns its fault.</summary>
		public XElement Fault(string operation, string requestXml, string header = "", string query = "") {
			XElement fault = Call(operation, requestXml, out HttpStatusCode status, header, query);
			Assert.Equal(HttpStatusCode.InternalServerError, status);
			Assert.Equal("Fault", fault.Name.LocalName);
			return fault;
		}

		public void Dispose() {
			m_oProgram.Dispose();
			m_oClient.Dispose();
			File.WriteAllText(s_sSettingsFile, s_sSettings);
		}
	}
}
