using System;

namespace Telvovio.General.ApplicationInterface {
	/// <summary>
	/// The phase of a service class: its name in the settings (etc/&lt;Faze&gt;.cfg).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class FazeAttribute : Attribute {
		/// <summary>A phase named <paramref name="faze"/>.</summary>
		public FazeAttribute(string faze) {
			Faze = faze;
		}

		/// <summary>The phase.</summary>
		public string Faze { get; }
	}
}
