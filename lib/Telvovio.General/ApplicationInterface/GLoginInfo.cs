namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// The login of a process to the application server.
	/// </summary>
	public class GLoginInfo : IGLoginInfo, IGObject {
		/// <inheritdoc/>
		public GStringValue Profile { get; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue User { get; } = new GStringValue();
		/// <inheritdoc/>
		public GSecureString SecurePassword { get; set; } = new GSecureString();
		/// <inheritdoc/>
		public GSecureString SecurePasswordDb { get; set; } = new GSecureString();
		/// <inheritdoc/>
		public GIntValue Rezim { get; } = new GIntValue();
		/// <inheritdoc/>
		public GStringValue LoginWin { get; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue CompName { get; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue IxsIns { get; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue IxsZmp { get; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue Database { get; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue DataSource { get; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue LoginDb { get; } = new GStringValue();
		/// <inheritdoc/>
		public bool LoginAsDBA { get; set; }
		/// <inheritdoc/>
		public GCommon.DatabaseType DatabaseType { get; set; }
		/// <inheritdoc/>
		public GCommon.AuthenticationType AuthenticationType { get; set; }
		/// <inheritdoc/>
		public GCommon.ProviderType ProviderType { get; set; }
		/// <inheritdoc/>
		public bool UseUnicode { get; set; }
		/// <inheritdoc/>
		public bool IsAzure { get; set; }
		/// <inheritdoc/>
		public string ProviderName { get; set; }
		/// <inheritdoc/>
		public IGTicket Ticket { get; set; }
	}
}
