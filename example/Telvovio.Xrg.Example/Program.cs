using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Web;
using Telvovio.General.WcfService;

namespace Telvovio.Xrg.Example {
	/// <summary>
	/// Does the host's part, as IIS would: creates the service host through GWcfServiceFactory, opens it
	/// and serves GET .../wsdl.ashx through GXrgWsdl.
	/// </summary>
	public class Program : IDisposable {
		private ServiceHostBase m_oHost;
		private HttpListener m_oWsdlListener;

		/// <summary>
		/// The opened service host.
		/// </summary>
		public ServiceHostBase Host => m_oHost;

		/// <summary>
		/// Starts the example: mono Telvovio.Xrg.Example.exe http://127.0.0.1:8080/xrgexample.svc
		/// </summary>
		public static void Main(string[] args) {
			using (Program program = Start(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/xrgexample.svc")) {
				Console.WriteLine("Listening at {0} (WSDL: {1})", program.Host.BaseAddresses[0], program.WsdlUrl);
				Thread.Sleep(Timeout.Infinite);
			}
		}

		/// <summary>
		/// Creates and opens the host of the example service for a base address, with its wsdl.ashx beside it.
		/// </summary>
		public static Program Start(string baseAddress) {
			Program program = new Program();
			program.m_oHost = new GWcfServiceFactory().CreateServiceHost(typeof(XrgExample).FullName, new[] { new Uri(baseAddress) });
			program.m_oHost.Open();
			program.m_oWsdlListener = new HttpListener();
			// Mono binds the service host to every address of its port: the listener of wsdl.ashx does the same to share it.
			program.m_oWsdlListener.Prefixes.Add(new UriBuilder(program.WsdlUrl) { Host = "*" }.ToString());
			program.m_oWsdlListener.Start();
			program.m_oWsdlListener.BeginGetContext(program.ServeWsdl, null);
			return program;
		}

		/// <summary>
		/// Address of wsdl.ashx: beside the service, as the factory publishes it.
		/// </summary>
		public string WsdlUrl {
			get {
				string address = m_oHost.BaseAddresses[0].ToString();
				return address.Substring(0, address.LastIndexOf('/') + 1) + "wsdl.ashx/";
			}
		}

		private void ServeWsdl(IAsyncResult result) {
			HttpListenerContext listenerContext;
			try {
				listenerContext = m_oWsdlListener.EndGetContext(result);
				m_oWsdlListener.BeginGetContext(ServeWsdl, null);
			} catch (Exception) {
				return;
			}
			using (HttpListenerResponse response = listenerContext.Response) {
				StringWriter writer = new StringWriter();
				HttpContext context = new HttpContext(new HttpRequest("wsdl.ashx", listenerContext.Request.Url.ToString(), listenerContext.Request.Url.Query.TrimStart('?')), new HttpResponse(writer));
				try {
					((IHttpHandler)new GXrgWsdl()).ProcessRequest(context);
					response.ContentType = "text/xml; charset=utf-8";
				} catch (Exception e) {
					response.StatusCode = 500;
					writer.Write(e.Message);
				}
				byte[] body = System.Text.Encoding.UTF8.GetBytes(writer.ToString());
				response.OutputStream.Write(body, 0, body.Length);
			}
		}

		/// <summary>
		/// Closes the host and wsdl.ashx.
		/// </summary>
		public void Dispose() {
			m_oWsdlListener?.Close();
			if (m_oHost != null && m_oHost.State == CommunicationState.Opened) m_oHost.Close();
		}
	}
}
