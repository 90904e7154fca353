// Stands in for the application server's database: the one XML file (setting Stub-data-file) that every stub
// reads and writes, and the log file (setting Stub-log-file) that service and error records are appended to.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Telvovio.General.ApplicationClient;

namespace Telvovio.General.Stubs {
	/// <summary>Access to the stand-in's data file and log file.</summary>
	internal static class GStubData {
		/// <summary>Setting naming the data file, relative to the base directory.</summary>
		internal const string DataFileSetting = "Stub-data-file";
		/// <summary>Setting naming the log file, relative to the base directory.</summary>
		internal const string LogFileSetting = "Stub-log-file";

		private static readonly object m_coLock = new object();
		private static Assembly ThisAssembly => typeof(GStubData).Assembly;

		/// <summary>Runs use on the data's root under the lock; writes the file back when save is set.</summary>
		internal static T Use<T>(GUserProcess process, Func<XElement, T> use, bool save = false) {
			string path = GetPath(process, DataFileSetting);
			lock (m_coLock) {
				XDocument data;
				try {
					data = XDocument.Load(path);
				}
				catch (Exception exception) {
					throw new GException(23140002, ThisAssembly, exception, path);
				}
				T result = use(data.Root);
				if (save) {
					data.Save(path);
				}
				return result;
			}
		}

		/// <summary>Appends a tab-separated record, prefixed with the time, to the log file.</summary>
		internal static void Log(GUserProcess process, params object[] fields) {
			string path = GetPath(process, LogFileSetting);
			string line = string.Join("\t", new object[] { DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff") }.Concat(fields)
				.Select(f => Convert.ToString(f)?.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
			lock (m_coLock) {
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
			}
		}

		/// <summary>The account of a login: by login, by ixsExt\login, or the anonymous account.</summary>
		internal static XElement FindAccount(XElement data, string user) {
			user = user?.Trim() ?? string.Empty;
			return data.Elements("account").FirstOrDefault(a => Same(a.Attr("login"), user) || Same(a.Attr("ixsExt") + "\\" + a.Attr("login"), user)
				|| (Same(user, GCommon.AnonymousLogin) && (bool?)a.Attribute("anonymous") == true));
		}

		/// <summary>The profile of that name; throws when the data has none.</summary>
		internal static XElement FindProfile(XElement data, string name) {
			return data.Elements("profile").FirstOrDefault(p => Same(p.Attr("name"), name?.Trim())) ?? throw new GException(23140003, ThisAssembly, name);
		}

		/// <summary>An attribute's value, or an empty string.</summary>
		internal static string Attr(this XElement element, string name) => (string)element?.Attribute(name) ?? string.Empty;

		/// <summary>Compares two names case-insensitively.</summary>
		internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

		private static string GetPath(GUserProcess process, string setting) {
			string path = process.Configuration.GetParameter(setting);
			if (string.IsNullOrWhiteSpace(path)) {
				throw new GException(23140001, ThisAssembly, setting);
			}
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Trim());
		}
	}
}
