namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// The application (service) a process runs for.
	/// </summary>
	public interface IGApplicationInfo {
		/// <summary>Phase: the service's name in the settings (etc/&lt;Faze&gt;.cfg).</summary>
		GStringValue Faze { get; }
		/// <summary>Revision: the version of the service's assembly.</summary>
		GStringValue Revize { get; }
	}
}
