namespace Telvovio.General {
	/// <summary>
	/// A ticket of a login to the application server, carried as text.
	/// </summary>
	public interface IGTicket {
		/// <summary>Fills the ticket from its text form; throws a GException when the text is not a ticket.</summary>
		void ParseString(string text);
		/// <summary>The text form of the ticket, read back by ParseString.</summary>
		string ToString();
	}
}
