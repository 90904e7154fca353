namespace Telvovio.General {
	/// <summary>
	/// Decides which urls may be requested.
	/// </summary>
	public interface IGWhitelistProvider {
		/// <summary>True when <paramref name="url"/> may be requested.</summary>
		bool IsAllowed(string url);
	}
}
