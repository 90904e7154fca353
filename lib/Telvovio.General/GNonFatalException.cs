using System.Reflection;

namespace Telvovio.General {
	/// <summary>
	/// An error the caller may recover from; its code and text become the extended part of a fault.
	/// </summary>
	public class GNonFatalException : GException {
		/// <summary>Error <paramref name="code"/> with its text in <paramref name="asm"/> formatted with <paramref name="args"/>.</summary>
		public GNonFatalException(int code, Assembly asm, params object[] args) : base(code, asm, args) { }
	}
}
