using System.Net;

namespace Telvovio.General {
	/// <summary>
	/// Gives the proxy of outgoing HTTP requests.
	/// </summary>
	public interface IGHttpProxyFactory {
		/// <summary>The proxy for a request to <paramref name="url"/> (null for none).</summary>
		IWebProxy CreateProxy(string url);
	}
}
