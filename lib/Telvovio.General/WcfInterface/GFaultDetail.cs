using System.Runtime.Serialization;
using System.Xml;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// Detail of a fault, element Chyba in namespace <see cref="Namespace"/>: Typ, Kod, RozsirenyKod, Text, UzivatelskyText.
	/// </summary>
	[DataContract(Name = "Chyba", Namespace = Namespace)]
	public class GFaultDetail {
		/// <summary>Namespace of the Chyba element.</summary>
		public const string Namespace = "urn:telvovio:xrg:chyba";

		/// <summary>Kind of fault.</summary>
		public enum FaultType { Unknown, Exception, NonFatalException, ObjectNotFound }

		/// <summary>Kind of fault.</summary>
		[DataMember(Order = 0)]
		public FaultType Typ { get; set; }
		/// <summary>Error code.</summary>
		[DataMember(Order = 1)]
		public int Kod { get; private set; }
		/// <summary>Extended error code (that of a non-fatal error), 0 if none.</summary>
		[DataMember(Order = 2)]
		public int RozsirenyKod { get; private set; }
		/// <summary>Error message.</summary>
		[DataMember(Order = 3)]
		public string Text { get; private set; }
		/// <summary>Text for the user.</summary>
		[DataMember(Order = 4)]
		public string UzivatelskyText { get; private set; }

		/// <summary>A detail of kind <paramref name="typ"/>.</summary>
		public GFaultDetail(FaultType typ, int kod, int rozsirenyKod, string text, string uzivatelskyText) {
			Typ = typ;
			Kod = kod;
			RozsirenyKod = rozsirenyKod;
			Text = text;
			UzivatelskyText = uzivatelskyText;
		}

		/// <summary>Writes <paramref name="detail"/> as its data contract reads it (nothing for null).</summary>
		public static void Write(XmlDictionaryWriter writer, GFaultDetail detail) {
			if (detail == null)
				return;
			writer.WriteStartElement("Chyba", Namespace);
			writer.WriteElementString("Typ", Namespace, detail.Typ.ToString());
			writer.WriteElementString("Kod", Namespace, XmlConvert.ToString(detail.Kod));
			writer.WriteElementString("RozsirenyKod", Namespace, XmlConvert.ToString(detail.RozsirenyKod));
			writer.WriteElementString("Text", Namespace, detail.Text ?? string.Empty);
			writer.WriteElementString("UzivatelskyText", Namespace, detail.UzivatelskyText ?? string.Empty);
			writer.WriteEndElement();
		}
	}
}
