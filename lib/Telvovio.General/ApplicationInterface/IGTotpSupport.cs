namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// Trust of applications that sign in by a time-based token.
	/// </summary>
	public interface IGTotpSupport {
		/// <summary>True when <paramref name="token"/> proves the application of <paramref name="user"/> trusted.</summary>
		bool VerifyApplicationTrust(string user, string token);
	}
}
