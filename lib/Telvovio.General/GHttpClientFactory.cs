using System.Net;
using System.Reflection;

namespace Telvovio.General {
	/// <summary>
	/// Creates outgoing web requests allowed by the registered IGWhitelistProvider, with the proxy of the registered IGHttpProxyFactory.
	/// </summary>
	public class GHttpClientFactory : IGObject {
		private static Assembly ThisAssembly => typeof(GHttpClientFactory).Assembly;

		/// <summary>The factory.</summary>
		public static GHttpClientFactory Current { get; } = new GHttpClientFactory();

		/// <summary>
		/// A request to <paramref name="url"/> using <paramref name="credentials"/> when not null. Throws a GException
		/// when no whitelist provider is registered or it does not allow the url.
		/// </summary>
		public WebRequest CreateWebRequest(string url, ICredentials credentials) {
			IGWhitelistProvider whitelist = GComponentCatalog.Get<IGWhitelistProvider>();
			if (whitelist == null || !whitelist.IsAllowed(url))
				throw new GException(23100002, ThisAssembly, url);
			WebRequest request = WebRequest.Create(url);
			IGHttpProxyFactory proxyFactory = GComponentCatalog.Get<IGHttpProxyFactory>();
			if (proxyFactory != null)
				request.Proxy = proxyFactory.CreateProxy(url);
			if (credentials != null)
				request.Credentials = credentials;
			return request;
		}
	}
}
