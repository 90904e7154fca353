using System.Data;

namespace Telvovio.General {
	/// <summary>
	/// The data of an XRG request or response.
	/// </summary>
	public class GDataSet : DataSet, IGObject {
	}
}
