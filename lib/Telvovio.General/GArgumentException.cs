using System.Reflection;
using System.Runtime.CompilerServices;

namespace Telvovio.General {
	/// <summary>
	/// An argument is not valid. The text of the code is taken from the calling assembly, with the parameter name as {0}.
	/// </summary>
	public class GArgumentException : GException {
		/// <summary>Error <paramref name="code"/> about parameter <paramref name="paramName"/>.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public GArgumentException(int code, string paramName) : base(code, Assembly.GetCallingAssembly(), paramName) { }
		/// <summary>Error <paramref name="code"/> with a text from <paramref name="asm"/> (for derived exceptions).</summary>
		protected GArgumentException(int code, Assembly asm, string paramName) : base(code, asm, paramName) { }
	}

	/// <summary>
	/// A required argument is null or empty. The text of the code is taken from the calling assembly.
	/// </summary>
	public class GArgumentNullException : GArgumentException {
		/// <summary>Error <paramref name="code"/>.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public GArgumentNullException(int code) : base(code, Assembly.GetCallingAssembly(), null) { }
		/// <summary>Error <paramref name="code"/> about parameter <paramref name="paramName"/>.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public GArgumentNullException(int code, string paramName) : base(code, Assembly.GetCallingAssembly(), paramName) { }
	}

	/// <summary>
	/// A feature is not implemented. The text of the code is taken from the calling assembly.
	/// </summary>
	public class GNotImplementedException : GException {
		/// <summary>Error <paramref name="code"/>.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public GNotImplementedException(int code) : base(code, Assembly.GetCallingAssembly()) { }
	}
}
