// Stands in for the application server's web-service logic: service-begin, service-end and error records
// appended to the stand-in's log file, the Azure account key and the ixsExt values from its data file (GStubData).
using System.Linq;
using Telvovio.General.ApplicationClient;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.Stubs {
	/// <summary>Stand-in web-service logic of the application server.</summary>
	public class GWebServiceServerLogicStub : IGWebServiceServerLogic {
		private readonly GUserProcess m_oProcess;

		/// <summary>Creates the logic for a process.</summary>
		public GWebServiceServerLogicStub(GUserProcess process) {
			m_oProcess = process;
		}

		/// <summary>The data's Azure account key.</summary>
		public string GetAzureStorageAccountKey() => GStubData.Use(m_oProcess, d => d.Attr("azureAccountKey"));

		/// <summary>Appends a service-begin record.</summary>
		public void LogWebServiceBegin(string methodName, string archiveKey, int requestRows, string note) => GStubData.Log(m_oProcess, "BEGIN", methodName, archiveKey, requestRows, note);

		/// <summary>Appends a service-end record.</summary>
		public void LogWebServiceEnd(string methodName, string archiveKey, int responseRows, string note) => GStubData.Log(m_oProcess, "END", methodName, archiveKey, responseRows, note);

		/// <summary>Appends an error record.</summary>
		public bool SendError(GException exception) {
			GStubData.Log(m_oProcess, "ERROR", exception.Code, exception.Message);
			return true;
		}

		/// <summary>Sets the process's IxsExt from the logged-in account.</summary>
		public void ObtainIxsExt() {
			string ixsExt = GStubData.Use(m_oProcess, d => GStubData.FindAccount(d, m_oProcess.LoginInfo.User.BaseValueTrimmed).Attr("ixsExt"));
			if (ixsExt != string.Empty) {
				m_oProcess.Configuration.SetParameter(GApplicationCommon.IxsExt, ixsExt);
			}
		}

		/// <summary>Looks an ixsExt up among the accounts' ixsExt values.</summary>
		public bool FindIxsExt(string requestIxsExt, out string found) {
			found = GStubData.Use(m_oProcess, d => d.Elements("account").Select(a => a.Attr("ixsExt")).FirstOrDefault(x => x != string.Empty && GStubData.Same(x, requestIxsExt?.Trim())));
			return found != null;
		}
	}
}
