using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace Telvovio.General.WcfService.Tests {
	/// <summary>
	/// The archive to Azure blob storage (no Archive-path) of the example service, against Azurite's blob service
	/// (npm package azurite, which .ci/run installs) started on 127.0.0.1 for each test. Blobs are read back through
	/// the WindowsAzure.Storage client.
	/// </summary>
	public class AzureArchiveTests {
		private const string Account = "xrgarchive";
		private const string NamePattern = @"^XRGEXA01\.Cena-polozek\.\d{6}\.\d{6}\.\d{3}\.";
		// The container that Archive-container-name names, and the one its blobs move to once the ixsExt is known.
		private const string Container = "xrg-archive";
		private const string IxsExtContainer = "xrg-archive-anonext00001";
		// The key that the stand-in server gives the process.
		private static readonly string s_sStubKey = (string)XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "etc", "stub-data.xml")).Root.Attribute("azureAccountKey");

		/// <summary>Azurite's blob service with one account, its data in a temporary folder; fails when it can't start.</summary>
		private sealed class Azurite : IDisposable {
			private readonly Process m_oProcess;
			private readonly string m_sLocation = Path.Combine(Path.GetTempPath(), "azurite-" + Guid.NewGuid().ToString("N"));
			private readonly CloudBlobClient m_oClient;
			private readonly string m_sEndpoint;

			public Azurite(string key) {
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				listener.Stop();
				ProcessStartInfo start = new ProcessStartInfo("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {port} --location \"{m_sLocation}\" --silent") { UseShellExecute = false, RedirectStandardOutput = true };
				start.EnvironmentVariables["AZURITE_ACCOUNTS"] = Account + ":" + key;
				m_oProcess = Process.Start(start);
				Task<string> started = Task.Run(() => {
					string line;
					while ((line = m_oProcess.StandardOutput.ReadLine()) != null && !line.Contains("successfully listens")) { }
					return line;
				});
				Assert.True(started.Wait(60000) && started.Result != null, "azurite-blob did not start");
				m_sEndpoint = $"http://127.0.0.1:{port}/{Account}";
				m_oClient = CloudStorageAccount.Parse($"AccountName={Account};AccountKey={s_sStubKey};BlobEndpoint={m_sEndpoint}").CreateCloudBlobClient();
			}

			/// <summary>The archive's settings for this blob service, then <paramref name="settings"/>.</summary>
			public string[] Settings(params string[] settings) {
				return new[] { "Archive-path=", "Archive-account-name=" + Account, "Archive-container-name=" + Container, "Archive-blob-endpoint=" + m_sEndpoint }.Concat(settings).ToArray();
			}

			/// <summary>Names of the blobs of a container, read with the stand-in's key.</summary>
			public string[] BlobNames(string container) {
				return m_oClient.GetContainerReference(container).ListBlobs().OfType<CloudBlockBlob>().Select(b => b.Name).OrderBy(n => n).ToArray();
			}

			/// <summary>Text of a blob.</summary>
			public string Text(string container, string name) {
				return m_oClient.GetContainerReference(container).GetBlockBlobReference(name).DownloadText();
			}

			public void Dispose() {
				m_oProcess.Kill();
				m_oProcess.WaitForExit();
				Directory.Delete(m_sLocation, true);
			}
		}

		[Fact]
		public void SoapRequestsResponsesAndFaultsBecomeBlobsOfTheIxsExtContainer() {
			using (Azurite azurite = new Azurite(s_sStubKey)) {
				using (ExampleHost host = new ExampleHost(azurite.Settings())) {
					host.Call("Cena-polozek", string.Format(SoapJobTests.PriceRequest, "C-300"));
					host.Fault("Cena-polozek", string.Format(SoapJobTests.PriceRequest, "X-1"));
				}
				string[] names = azurite.BlobNames(IxsExtContainer);
				Assert.Equal(4, names.Length);
				Assert.All(names, n => Assert.Matches(NamePattern + @"(Request|Response|Fault)\.xml$", n));
				Assert.Equal(2, names.Count(n => n.EndsWith(".Request.xml")));
				Assert.Contains("<Celkem>16.0</Celkem>", azurite.Text(IxsExtContainer, names.Single(n => n.EndsWith(".Response.xml"))));
				Assert.Contains("<Kod>23900001</Kod>", azurite.Text(IxsExtContainer, names.Single(n => n.EndsWith(".Fault.xml"))));
				Assert.Empty(azurite.BlobNames(Container));

				// raw data: the factory keeps the request in a temporary file, which is moved into the container as sent
				using (ExampleHost host = new ExampleHost(azurite.Settings("Archive-raw-data=true", "Archive-account-key=factory-only"))) {
					host.Call("Cena-polozek", string.Format(SoapJobTests.PriceRequest, "C-300").Replace("<Polozka>", "<!-- raw -->  <Polozka>"));
				}
				string[] raw = azurite.BlobNames(IxsExtContainer).Except(names).ToArray();
				Assert.Equal(2, raw.Length);
				Assert.Contains("<!-- raw -->  <Polozka>", azurite.Text(IxsExtContainer, raw.Single(n => n.EndsWith(".Request.xml"))));
			}
		}

		[Fact]
		public void RestCallBecomesJsonBlobs() {
			using (Azurite azurite = new Azurite(s_sStubKey)) {
				using (ExampleHost host = new ExampleHost(azurite.Settings("Rest-mode=true"))) {
					RestJobTests.Call(host, "Cena-polozek", RestJobTests.PriceRequest.Replace("{0}", "C-300"));
				}
				string[] names = azurite.BlobNames(IxsExtContainer);
				Assert.Equal(2, names.Length);
				Assert.Matches(NamePattern + @"Request\.json$", names[0]);
				Assert.Contains("\"Kod\":\"C-300\"", azurite.Text(IxsExtContainer, names[0]));
				Assert.Matches(NamePattern + @"Response\.json$", names[1]);
				Assert.Contains("\"Celkem\":\"16.0\"", azurite.Text(IxsExtContainer, names[1]));
			}
		}

		[Fact]
		public void WrongAccountKeyComesBackAsTheArchiveFault() {
			using (Azurite azurite = new Azurite(Convert.ToBase64String(Encoding.UTF8.GetBytes("another-key"))))
			using (ExampleHost host = new ExampleHost(azurite.Settings())) {
				XElement fault = host.Fault("Cena-polozek", string.Format(SoapJobTests.PriceRequest, "C-300"));
				Assert.Equal("23200006", (string)fault.Descendants(ExampleHost.Chyba + "Kod").Single());
				Assert.Contains("23200158", (string)fault.Element("faultstring"));
			}
		}
	}
}
