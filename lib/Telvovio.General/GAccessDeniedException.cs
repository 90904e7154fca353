using System.Reflection;

namespace Telvovio.General {
	/// <summary>
	/// Access to an operation or resource was refused.
	/// </summary>
	public class GAccessDeniedException : GException {
		/// <summary>Error <paramref name="code"/> with the text of <paramref name="textCode"/> in <paramref name="asm"/>.</summary>
		public GAccessDeniedException(int code, int textCode, Assembly asm) : base(code, textCode, asm) { }
	}
}
