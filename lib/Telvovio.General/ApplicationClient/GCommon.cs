namespace Telvovio.General.ApplicationClient {
	/// <summary>
	/// Target of the alias GCommon in the service library; the members are in Telvovio.General.GCommon.
	/// </summary>
	public static class GCommon {
	}
}
