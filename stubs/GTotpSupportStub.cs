// Stands in for the application server's TOTP support: a plain check of an application's user and token against
// the trusted applications of the stand-in's data file (GStubData); no real TOTP.
using System.Linq;
using Telvovio.General.ApplicationClient;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.Stubs {
	/// <summary>Stand-in TOTP support of the application server.</summary>
	public class GTotpSupportStub : IGTotpSupport {
		private readonly GUserProcess m_oProcess;

		/// <summary>Creates the support for a process.</summary>
		public GTotpSupportStub(GUserProcess process) {
			m_oProcess = process;
		}

		/// <summary>True when the data has a trusted application with that user and token.</summary>
		public bool VerifyApplicationTrust(string user, string token) {
			return GStubData.Use(m_oProcess, d => d.Elements("trust").Any(t => GStubData.Same(t.Attr("user"), user) && t.Attr("token") == token));
		}
	}
}
