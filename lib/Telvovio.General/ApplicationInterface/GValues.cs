using System;
using System.Globalization;

namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// A value as the database holds it: a typed value or null (DBNull counts as null).
	/// </summary>
	public abstract class GValue : IGObject {
		private object m_oDbValue;

		/// <summary>The value (null when null); setting converts it to the value's type.</summary>
		public object DbValue {
			get => m_oDbValue;
			set => m_oDbValue = value == null || value is DBNull ? null : OnConvert(value);
		}

		/// <summary>True when the value is null.</summary>
		public bool IsNull => m_oDbValue == null;

		/// <summary>True when the value is null or its text is empty.</summary>
		public bool IsNullOrEmpty => IsNull || ToString().Length == 0;

		/// <summary>Converts a non-null value to the value's type.</summary>
		protected abstract object OnConvert(object value);

		/// <summary>The value as text (invariant culture); null gives "".</summary>
		public override string ToString() => Convert.ToString(m_oDbValue, CultureInfo.InvariantCulture) ?? string.Empty;
	}

	/// <summary>
	/// A text value or null.
	/// </summary>
	public class GStringValue : GValue {
		/// <summary>The value, or null.</summary>
		public string Value => (string)DbValue;
		/// <summary>The value; null gives "".</summary>
		public string BaseValue => Value ?? string.Empty;
		/// <summary>The trimmed value; null gives "".</summary>
		public string BaseValueTrimmed => BaseValue.Trim();
		/// <summary>The value, or null.</summary>
		public static explicit operator string(GStringValue value) => value?.Value;
		/// <inheritdoc/>
		protected override object OnConvert(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// An integer value or null.
	/// </summary>
	public class GIntValue : GValue {
		/// <summary>The value, or null.</summary>
		public int? Value => (int?)DbValue;
		/// <summary>The value; null gives 0.</summary>
		public int BaseValue => Value ?? 0;
		/// <inheritdoc/>
		protected override object OnConvert(object value) => Convert.ToInt32(value, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A date and time value or null.
	/// </summary>
	public class GDateTimeValue : GValue {
		/// <summary>The value, or null.</summary>
		public DateTime? Value => (DateTime?)DbValue;
		/// <summary>The value; null gives DateTime.MinValue.</summary>
		public DateTime BaseValue => Value ?? DateTime.MinValue;
		/// <inheritdoc/>
		protected override object OnConvert(object value) => Convert.ToDateTime(value, CultureInfo.InvariantCulture);
		/// <inheritdoc/>
		public override string ToString() => Value?.ToString(GDateTime.FormatWithoutFraction, CultureInfo.InvariantCulture) ?? string.Empty;
	}
}
