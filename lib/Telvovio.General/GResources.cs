using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Telvovio.General {
	/// <summary>
	/// Embedded resources: streams by name and the error texts of an assembly's "Texts.txt" (lines "code=text").
	/// </summary>
	public static class GResources {
		private static readonly ConcurrentDictionary<Assembly, Dictionary<int, string>> m_oTexts = new ConcurrentDictionary<Assembly, Dictionary<int, string>>();
		private static Assembly ThisAssembly => typeof(GResources).Assembly;

		/// <summary>
		/// The embedded resource of the calling assembly whose manifest name ends with "." + <paramref name="name"/>
		/// (e.g. "Xsd.ws-info.request.xsd"); throws a GException when there is none.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Stream GetResourceStream(string name) {
			Assembly asm = Assembly.GetCallingAssembly();
			string resource = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
			if (resource == null)
				throw new GException(23100007, ThisAssembly, name, asm.GetName().Name);
			return asm.GetManifestResourceStream(resource);
		}

		/// <summary>
		/// The text of <paramref name="code"/> in the Texts.txt of <paramref name="asm"/>. With <paramref name="withCode"/>
		/// the text is prefixed by "code: " (a missing text then gives just the code); without it a missing text gives "".
		/// </summary>
		public static string GetResourceText(Assembly asm, int code, bool withCode) {
			string text = GetText(asm, code);
			if (!withCode)
				return text ?? string.Empty;
			return text == null ? code.ToString() : code + ": " + text;
		}

		/// <summary>The text of <paramref name="code"/> formatted with <paramref name="args"/>; a code without text gives a generic text.</summary>
		internal static string GetErrorText(Assembly asm, int code, object[] args) {
			string text = GetText(asm, code);
			if (text == null)
				return string.Format(GetText(ThisAssembly, 23100006) ?? "{0}", code);
			return args == null || args.Length == 0 ? text : string.Format(text, args);
		}

		private static string GetText(Assembly asm, int code) {
			if (asm == null)
				return null;
			return m_oTexts.GetOrAdd(asm, ReadTexts).TryGetValue(code, out string text) ? text : null;
		}

		private static Dictionary<int, string> ReadTexts(Assembly asm) {
			Dictionary<int, string> texts = new Dictionary<int, string>();
			string resource = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("Texts.txt", StringComparison.OrdinalIgnoreCase));
			if (resource != null) {
				using (StreamReader reader = new StreamReader(asm.GetManifestResourceStream(resource), Encoding.UTF8)) {
					string line;
					while ((line = reader.ReadLine()) != null) {
						int i = line.IndexOf('=');
						if (i > 0 && int.TryParse(line.Substring(0, i).Trim(), out int code))
							texts[code] = line.Substring(i + 1).Trim();
					}
				}
			}
			return texts;
		}
	}
}
