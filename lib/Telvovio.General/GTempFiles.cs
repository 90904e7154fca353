using System;
using System.Collections.Concurrent;
using System.IO;

namespace Telvovio.General {
	/// <summary>
	/// Temporary files created in one temp directory and tracked until deleted.
	/// </summary>
	public static class GTempFiles {
		private static string m_sTempDirectory = Path.GetTempPath();
		private static readonly ConcurrentDictionary<string, bool> m_oFiles = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The temp directory (Path.GetTempPath() unless set).</summary>
		public static string GetTempDirectory() => m_sTempDirectory;

		/// <summary>Sets the temp directory.</summary>
		public static void SetTempDirectory(string path) {
			m_sTempDirectory = path;
		}

		/// <summary>Creates an empty file with a unique name in the temp directory, registers it and returns its path.</summary>
		public static string CreateRegisteredTempFile() {
			string path = Path.Combine(m_sTempDirectory, Guid.NewGuid().ToString("N") + ".tmp");
			File.Create(path).Dispose();
			m_oFiles[path] = true;
			return path;
		}

		/// <summary>Deletes a file registered by CreateRegisteredTempFile; other paths are left alone.</summary>
		public static void DeleteRegisteredTempFile(string path) {
			if (path != null && m_oFiles.TryRemove(path, out _) && File.Exists(path))
				File.Delete(path);
		}
	}
}
