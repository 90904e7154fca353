using System.Reflection;

namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// A session on the application server, with its own copies of the values.
	/// </summary>
	public class GSessionInfo : IGSessionInfo, IGObject {
		/// <summary>A session with all values null.</summary>
		public GSessionInfo() { }

		/// <summary>A copy of <paramref name="sessionInfo"/> that does not share its values.</summary>
		public GSessionInfo(IGSessionInfo sessionInfo) {
			if (sessionInfo == null)
				throw new GArgumentNullException(23120001, nameof(sessionInfo));
			foreach (PropertyInfo p in typeof(IGSessionInfo).GetProperties())
				((GValue)p.GetValue(this)).DbValue = ((GValue)p.GetValue(sessionInfo))?.DbValue;
		}

		/// <inheritdoc/>
		public GStringValue IxsFun { get; set; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue LicAdr { get; set; } = new GStringValue();
		/// <inheritdoc/>
		public GIntValue LogPorCislo { get; set; } = new GIntValue();
		/// <inheritdoc/>
		public GDateTimeValue DatLogin { get; set; } = new GDateTimeValue();
		/// <inheritdoc/>
		public GStringValue IxsSu { get; set; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue IxsRef { get; set; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue IxsIns { get; set; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue IxsOrj { get; set; } = new GStringValue();
		/// <inheritdoc/>
		public GStringValue IxsZmp { get; set; } = new GStringValue();
		/// <inheritdoc/>
		public GIntValue VerzeDb { get; set; } = new GIntValue();
		/// <inheritdoc/>
		public GIntValue SubVerzeDb { get; set; } = new GIntValue();
		/// <inheritdoc/>
		public GIntValue TypAg { get; set; } = new GIntValue();
		/// <inheritdoc/>
		public GIntValue TypInst { get; set; } = new GIntValue();
		/// <inheritdoc/>
		public GIntValue PrizD { get; set; } = new GIntValue();
		/// <inheritdoc/>
		public GIntValue ErrCode { get; set; } = new GIntValue();
	}
}
