namespace Telvovio.General {
	/// <summary>
	/// A temporary file of a call, deleted when the call ends.
	/// </summary>
	public class GTempFile : IGObject {
		/// <summary>The file at <paramref name="path"/>.</summary>
		public GTempFile(string path) {
			Path = path;
		}

		/// <summary>Full path of the file.</summary>
		public string Path { get; }
	}
}
