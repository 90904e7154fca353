namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// A session on the application server that a login may open.
	/// </summary>
	public interface IGSessionInfo {
		/// <summary>Function (role) id.</summary>
		GStringValue IxsFun { get; }
		/// <summary>Licence address.</summary>
		GStringValue LicAdr { get; }
		/// <summary>Sequence number of the login.</summary>
		GIntValue LogPorCislo { get; }
		/// <summary>Time of the login.</summary>
		GDateTimeValue DatLogin { get; }
		/// <summary>Filing node id.</summary>
		GStringValue IxsSu { get; }
		/// <summary>Clerk id.</summary>
		GStringValue IxsRef { get; }
		/// <summary>Instance id.</summary>
		GStringValue IxsIns { get; }
		/// <summary>Organisation unit id.</summary>
		GStringValue IxsOrj { get; }
		/// <summary>Id of who made the change.</summary>
		GStringValue IxsZmp { get; }
		/// <summary>Database version.</summary>
		GIntValue VerzeDb { get; }
		/// <summary>Database subversion.</summary>
		GIntValue SubVerzeDb { get; }
		/// <summary>Agenda type.</summary>
		GIntValue TypAg { get; }
		/// <summary>Installation type.</summary>
		GIntValue TypInst { get; }
		/// <summary>Demo flag (0 = demo database).</summary>
		GIntValue PrizD { get; }
		/// <summary>Error code of the session.</summary>
		GIntValue ErrCode { get; }
	}
}
