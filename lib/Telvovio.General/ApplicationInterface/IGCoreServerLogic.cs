namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// Core services of the application server.
	/// </summary>
	public interface IGCoreServerLogic {
		/// <summary>The current time of the database.</summary>
		GDateTime GetDatabaseDateTime();
	}
}
