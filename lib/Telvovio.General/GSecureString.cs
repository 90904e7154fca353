using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Telvovio.General {
	/// <summary>
	/// A password kept in a read-only SecureString.
	/// </summary>
	public class GSecureString : IGObject {
		private readonly SecureString m_oValue = new SecureString();

		/// <summary>An empty secret.</summary>
		public GSecureString() : this(null) { }
		/// <summary>The secret <paramref name="secret"/> (null gives an empty one).</summary>
		public GSecureString(string secret) {
			foreach (char c in secret ?? string.Empty)
				m_oValue.AppendChar(c);
			m_oValue.MakeReadOnly();
		}

		/// <summary>Length of the secret.</summary>
		internal int Length => m_oValue.Length;

		/// <summary>The secret as plain text.</summary>
		public string Secret {
			get {
				IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(m_oValue);
				try {
					return Marshal.PtrToStringUni(p, m_oValue.Length);
				} finally {
					Marshal.ZeroFreeGlobalAllocUnicode(p);
				}
			}
		}
	}
}
