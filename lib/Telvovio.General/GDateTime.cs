using System;
using System.Globalization;

namespace Telvovio.General {
	/// <summary>
	/// A date and time of the framework (e.g. the database time).
	/// </summary>
	public class GDateTime : IGObject {
		/// <summary>Format of a date and time without fractions of seconds.</summary>
		public static string FormatWithoutFraction => "yyyy-MM-ddTHH:mm:ss";

		/// <summary>The date and time <paramref name="value"/>.</summary>
		public GDateTime(DateTime value) {
			Value = value;
		}

		/// <summary>The date and time.</summary>
		public DateTime Value { get; }

		/// <summary>The value formatted with <paramref name="format"/> (invariant culture).</summary>
		public string ToString(string format) => Value.ToString(format, CultureInfo.InvariantCulture);

		/// <summary>The value formatted with <see cref="FormatWithoutFraction"/>.</summary>
		public override string ToString() => ToString(FormatWithoutFraction);
	}
}
