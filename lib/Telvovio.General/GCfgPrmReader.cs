using System;
using System.IO;
using System.Reflection;

namespace Telvovio.General {
	/// <summary>
	/// Reads a settings file: "[Group]" headers, "Name=Value" lines, "#" or ";" comment lines.
	/// </summary>
	public class GCfgPrmReader : IGObject {
		/// <summary>Kind of settings file.</summary>
		public enum CfgType {
			/// <summary>Settings of a service: &lt;base directory&gt;/etc/&lt;faze&gt;.cfg.</summary>
			Service
		}

		private readonly string m_sFileName;
		private static Assembly ThisAssembly => typeof(GCfgPrmReader).Assembly;

		/// <summary>A reader of the settings file of <paramref name="type"/> for phase <paramref name="faze"/>.</summary>
		public GCfgPrmReader(CfgType type, string faze) {
			m_sFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "etc", faze + ".cfg");
		}

		/// <summary>The settings read by ReadParams.</summary>
		public GParams Params { get; } = new GParams();

		/// <summary>Reads the file into Params; throws a GException when it does not exist.</summary>
		public void ReadParams() {
			if (!File.Exists(m_sFileName))
				throw new GException(23100003, ThisAssembly, m_sFileName);
			string group = string.Empty;
			foreach (string raw in File.ReadAllLines(m_sFileName)) {
				string line = raw.Trim();
				int i = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
					group = line.Substring(1, line.Length - 2).Trim();
				else if (i > 0 && !line.StartsWith("#") && !line.StartsWith(";"))
					Params.Set(group, line.Substring(0, i).Trim(), line.Substring(i + 1).Trim());
			}
		}
	}
}
