// Stands in for the application server's core logic: the database time is this machine's time.
using System;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.Stubs {
	/// <summary>Stand-in core logic of the application server.</summary>
	public class GCoreServerLogicStub : IGCoreServerLogic {
		/// <summary>The current time as the database's time.</summary>
		public GDateTime GetDatabaseDateTime() => new GDateTime(DateTime.Now);
	}
}
