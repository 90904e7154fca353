namespace Telvovio.General {
	/// <summary>
	/// A logger of one class.
	/// </summary>
	public interface IGLogger {
		/// <summary>Logs a trace message.</summary>
		void Trace(string message);
		/// <summary>Logs an error message.</summary>
		void Error(string message);
		/// <summary>Logs an information message from a template with named holes such as "{url}".</summary>
		void Info(string template, params object[] args);
	}
}
