namespace Telvovio.General {
	/// <summary>
	/// Marker of the objects of the framework; it has no members.
	/// </summary>
	public interface IGObject {
	}
}
