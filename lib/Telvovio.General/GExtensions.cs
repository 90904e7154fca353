using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvovio.General {
	/// <summary>
	/// Extension methods of the framework.
	/// </summary>
	public static class GExtensions {
		/// <summary>True when <paramref name="value"/> equals one of <paramref name="values"/>.</summary>
		public static bool In<T>(this T value, params T[] values) => values.Contains(value, EqualityComparer<T>.Default);

		/// <summary>True when <paramref name="value"/> equals one of <paramref name="values"/>, optionally ignoring case and trimming both sides.</summary>
		public static bool In(this string value, bool ignoreCase, bool trim, params string[] values) {
			StringComparer comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
			return values.Any(v => comparer.Equals(trim ? value?.Trim() : value, trim ? v?.Trim() : v));
		}

		/// <summary>The text with its first letter upper-cased.</summary>
		public static string ToUpperFirstLetter(this string value) => string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);

		/// <summary>The trimmed text; null gives "".</summary>
		public static string NotNullTrimmed(this string value) => value?.Trim() ?? string.Empty;

		/// <summary>True when the secret is null or empty.</summary>
		public static bool IsNullOrEmpty(this GSecureString value) => value == null || value.Length == 0;
	}
}
