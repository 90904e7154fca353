namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// The application server's side of web services: service log, errors, Azure key and ixsExt.
	/// </summary>
	public interface IGWebServiceServerLogic {
		/// <summary>The account key of the Azure storage of the archive.</summary>
		string GetAzureStorageAccountKey();
		/// <summary>Records the start of a service call.</summary>
		void LogWebServiceBegin(string methodName, string archiveKey, int requestRows, string note);
		/// <summary>Records the end of a service call.</summary>
		void LogWebServiceEnd(string methodName, string archiveKey, int responseRows, string note);
		/// <summary>Records an error; true when it was recorded.</summary>
		bool SendError(GException exception);
		/// <summary>Sets the process's ixsExt from the server.</summary>
		void ObtainIxsExt();
		/// <summary>True when the server knows <paramref name="requestIxsExt"/>; gives the ixsExt found.</summary>
		bool FindIxsExt(string requestIxsExt, out string found);
	}
}
