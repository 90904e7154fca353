using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Telvovio.General {
	/// <summary>
	/// Settings by group; one group is the active one.
	/// </summary>
	public class GParams : IGObject {
		private readonly Dictionary<string, Hashtable> m_oGroups = new Dictionary<string, Hashtable>(StringComparer.OrdinalIgnoreCase);
		private string m_sActiveGroup = string.Empty;
		private static Assembly ThisAssembly => typeof(GParams).Assembly;

		/// <summary>Makes <paramref name="group"/> the active group.</summary>
		public void ThisGroup(string group) {
			m_sActiveGroup = group ?? string.Empty;
		}

		/// <summary>The settings of the active group (name → string value, names in any case); throws a GException when the group is missing.</summary>
		public Hashtable ActiveGroup() {
			if (!m_oGroups.TryGetValue(m_sActiveGroup, out Hashtable values))
				throw new GException(23100004, ThisAssembly, m_sActiveGroup);
			return values;
		}

		internal void Set(string group, string name, string value) {
			if (!m_oGroups.TryGetValue(group, out Hashtable values))
				m_oGroups[group] = values = new Hashtable(StringComparer.OrdinalIgnoreCase);
			values[name] = value;
		}
	}
}
