using System.Net;

namespace Telvovio.General {
	/// <summary>
	/// The system's default proxy for every url.
	/// </summary>
	public class GHttpProxyFactory : IGHttpProxyFactory, IGObject {
		/// <summary>WebRequest.DefaultWebProxy.</summary>
		public IWebProxy CreateProxy(string url) => WebRequest.DefaultWebProxy;
	}
}
