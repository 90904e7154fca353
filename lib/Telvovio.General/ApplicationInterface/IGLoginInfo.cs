namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// The login of a process to the application server: who, with what, to which database.
	/// </summary>
	public interface IGLoginInfo {
		/// <summary>Database profile.</summary>
		GStringValue Profile { get; }
		/// <summary>User name.</summary>
		GStringValue User { get; }
		/// <summary>Password of the user.</summary>
		GSecureString SecurePassword { get; set; }
		/// <summary>Password of the database login.</summary>
		GSecureString SecurePasswordDb { get; set; }
		/// <summary>Service mode (1-4).</summary>
		GIntValue Rezim { get; }
		/// <summary>Windows login of the process.</summary>
		GStringValue LoginWin { get; }
		/// <summary>Computer name of the process.</summary>
		GStringValue CompName { get; }
		/// <summary>Instance id.</summary>
		GStringValue IxsIns { get; }
		/// <summary>Id of who makes changes.</summary>
		GStringValue IxsZmp { get; }
		/// <summary>Database name.</summary>
		GStringValue Database { get; }
		/// <summary>Database server.</summary>
		GStringValue DataSource { get; }
		/// <summary>Database login.</summary>
		GStringValue LoginDb { get; }
		/// <summary>True to log in as the database administrator.</summary>
		bool LoginAsDBA { get; set; }
		/// <summary>Database engine.</summary>
		GCommon.DatabaseType DatabaseType { get; set; }
		/// <summary>How the user is authenticated.</summary>
		GCommon.AuthenticationType AuthenticationType { get; set; }
		/// <summary>Kind of data provider.</summary>
		GCommon.ProviderType ProviderType { get; set; }
		/// <summary>True when the database uses Unicode.</summary>
		bool UseUnicode { get; set; }
		/// <summary>True for an Azure database.</summary>
		bool IsAzure { get; set; }
		/// <summary>Name of the data provider.</summary>
		string ProviderName { get; set; }
		/// <summary>Ticket of the login, or null.</summary>
		IGTicket Ticket { get; set; }
	}
}
