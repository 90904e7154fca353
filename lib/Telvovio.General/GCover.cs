using System;
using System.Text;

namespace Telvovio.General {
	/// <summary>
	/// Reversible covering of stored passwords (Base64 of the UTF-8 bytes, each XOR 0x5A). It hides, it does not encrypt.
	/// </summary>
	public static class GCover {
		private const byte m_nMask = 0x5A;

		/// <summary>The covered form of <paramref name="text"/> (null gives "").</summary>
		public static string Cover(string text) => Convert.ToBase64String(Mask(Encoding.UTF8.GetBytes(text ?? string.Empty)));

		/// <summary>The plain text of a <paramref name="covered"/> value (null or empty gives "").</summary>
		public static string Uncover(string covered) => Encoding.UTF8.GetString(Mask(Convert.FromBase64String(covered ?? string.Empty)));

		private static byte[] Mask(byte[] bytes) {
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] ^= m_nMask;
			return bytes;
		}
	}
}
