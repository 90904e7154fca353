namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// The logic of an XRG service: gives the request's data set and processes it.
	/// </summary>
	public interface IGXrgServiceLogic {
		/// <summary>An empty data set for request <paramref name="messageName"/> in <paramref name="requestNamespace"/>.</summary>
		GDataSet GetRequestDataset(string messageName, string requestNamespace);
		/// <summary>Processes the request data and gives the response data.</summary>
		GDataSet ProcessRequest(string messageName, string requestNamespace, GDataSet requestDataset);
	}
}
