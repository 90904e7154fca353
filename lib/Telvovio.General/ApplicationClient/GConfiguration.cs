using System;
using System.Collections;
using System.Globalization;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.ApplicationClient {
	/// <summary>
	/// The settings of a process: its own copy of the settings file's values, names in any case.
	/// </summary>
	public class GConfiguration : IGObject {
		private readonly Hashtable m_oParameters;

		/// <summary>Settings copied from <paramref name="parameters"/> (name → value), so that SetParameter changes only this process.</summary>
		public GConfiguration(Hashtable parameters) {
			m_oParameters = parameters == null ? new Hashtable(StringComparer.OrdinalIgnoreCase) : new Hashtable(parameters, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>External system id (setting Ixs-ext, set by the sign-in too); "" when missing.</summary>
		public string IxsExt => GetParameter(GApplicationCommon.IxsExt);

		/// <summary>The trimmed value of setting <paramref name="name"/>; "" when missing.</summary>
		public string GetParameter(string name) => name == null ? string.Empty : Convert.ToString(m_oParameters[name], CultureInfo.InvariantCulture).NotNullTrimmed();

		/// <summary>The value of setting <paramref name="name"/> as <typeparamref name="T"/> (bool and int through GCommon.Parse); missing or blank gives <paramref name="defaultValue"/>.</summary>
		public T GetParameter<T>(string name, T defaultValue) {
			string value = GetParameter(name);
			if (value.Length == 0)
				return defaultValue;
			if (typeof(T) == typeof(bool))
				return (T)(object)General.GCommon.Parse(value, (bool)(object)defaultValue);
			if (typeof(T) == typeof(int))
				return (T)(object)General.GCommon.Parse(value, (int)(object)defaultValue);
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		/// <summary>Sets setting <paramref name="name"/> to <paramref name="value"/> for this process.</summary>
		public void SetParameter(string name, string value) {
			m_oParameters[name] = value;
		}
	}
}
