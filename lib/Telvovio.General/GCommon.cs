using System;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Telvovio.General {
	/// <summary>
	/// Common enumerations, constants and parsing helpers.
	/// </summary>
	public static class GCommon {
		private static Assembly ThisAssembly => typeof(GCommon).Assembly;

		/// <summary>How a caller proves who it is.</summary>
		public enum AuthenticationType { None, Anonymous, Sql, Ldap, Integrated, Gss, Certificate, Token }
		/// <summary>Outcome of an authorization (Granted and Success both mean access given).</summary>
		public enum AuthorizationResult { Rejected, Granted, BadCredentials, Success }
		/// <summary>Database engine of a profile.</summary>
		public enum DatabaseType { Unknown, MsSql, Oracle }
		/// <summary>How the database login is made.</summary>
		public enum AuthenticationMode { Windows, Sql }
		/// <summary>Kind of data provider of a profile.</summary>
		public enum ProviderType { Natural, OleDb, Odbc }
		/// <summary>Kind of application using the framework.</summary>
		public enum ApplicationType { WcfService, WebService, Desktop }

		/// <summary>Login name of an anonymous user.</summary>
		public static string AnonymousLogin => "anonymous";

		/// <summary>Name of a database type as shown to callers ("MSSQL", "ORACLE"; "" for Unknown).</summary>
		public static string GetDatabaseType(DatabaseType type) => type == DatabaseType.Unknown ? string.Empty : type.ToString().ToUpperInvariant();

		/// <summary>Parses a bool ("true/1/yes/ano" or "false/0/no/ne"); anything else is false.</summary>
		public static bool Parse(string value) => Parse(value, false);

		/// <summary>Parses a bool ("true/1/yes/ano" or "false/0/no/ne", any case); anything else gives <paramref name="defaultValue"/>.</summary>
		public static bool Parse(string value, bool defaultValue) {
			switch (value?.Trim().ToLowerInvariant()) {
				case "true": case "1": case "yes": case "ano": return true;
				case "false": case "0": case "no": case "ne": return false;
				default: return defaultValue;
			}
		}

		/// <summary>Parses an int; an empty or invalid value gives <paramref name="defaultValue"/>.</summary>
		public static int Parse(string value, int defaultValue) => int.TryParse(value?.Trim(), out int n) ? n : defaultValue;

		/// <summary>Parses an enum member by name; an empty or unknown value gives <paramref name="defaultValue"/>.</summary>
		public static T ParseEnum<T>(string value, bool ignoreCase, T defaultValue) where T : struct {
			return Enum.TryParse(value?.Trim(), ignoreCase, out T result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;
		}

		/// <summary>The authentication type named <paramref name="value"/> (any case); throws a GException for an unknown name.</summary>
		public static AuthenticationType GetAuthenticationType(string value) {
			if (Enum.TryParse(value?.Trim(), true, out AuthenticationType type) && Enum.IsDefined(typeof(AuthenticationType), type))
				return type;
			throw new GException(23100005, ThisAssembly, value);
		}

		/// <summary>The text without the characters XML does not allow (null gives "").</summary>
		public static string NormalizeXml(string value) {
			StringBuilder sb = new StringBuilder(value?.Length ?? 0);
			for (int i = 0; i < (value?.Length ?? 0); i++) {
				if (i + 1 < value.Length && char.IsSurrogatePair(value[i], value[i + 1]))
					sb.Append(value[i]).Append(value[++i]);
				else if (XmlConvert.IsXmlChar(value[i]))
					sb.Append(value[i]);
			}
			return sb.ToString();
		}
	}
}
