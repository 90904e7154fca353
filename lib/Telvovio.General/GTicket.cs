using System;
using System.Globalization;
using System.Reflection;

namespace Telvovio.General {
	/// <summary>
	/// Login ticket, as text "licence|logPorCislo|yyyy-MM-ddTHH:mm:ss" (empty parts for missing values).
	/// </summary>
	public class GTicket : IGTicket, IGObject {
		private static Assembly ThisAssembly => typeof(GTicket).Assembly;

		/// <summary>Licence address.</summary>
		public string Licence { get; set; }
		/// <summary>Sequence number of the login.</summary>
		public int? LogPorCislo { get; set; }
		/// <summary>Time of the login.</summary>
		public DateTime? DatumPrihlaseni { get; set; }

		/// <summary>Fills the ticket from "licence|logPorCislo|date"; throws a GException when the text does not parse.</summary>
		public void ParseString(string text) {
			string[] parts = text?.Split('|');
			int number = 0;
			DateTime date = default(DateTime);
			if (parts == null || parts.Length != 3
				|| (parts[1] != string.Empty && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
				|| (parts[2] != string.Empty && !DateTime.TryParseExact(parts[2], GDateTime.FormatWithoutFraction, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)))
				throw new GException(23100001, ThisAssembly, text);
			Licence = parts[0] == string.Empty ? null : parts[0];
			LogPorCislo = parts[1] == string.Empty ? (int?)null : number;
			DatumPrihlaseni = parts[2] == string.Empty ? (DateTime?)null : date;
		}

		/// <summary>The text form "licence|logPorCislo|yyyy-MM-ddTHH:mm:ss".</summary>
		public override string ToString() => string.Join("|", Licence,
			LogPorCislo?.ToString(CultureInfo.InvariantCulture),
			DatumPrihlaseni?.ToString(GDateTime.FormatWithoutFraction, CultureInfo.InvariantCulture));
	}
}
