using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Telvovio.General.WcfInterface {
	/// <summary>
	/// Transforms between XRG XML (names such as "Typ-pozadavku", root "Xrg") and the data sets of the service logic
	/// (names such as "TypPozadavku").
	/// </summary>
	public static class GXrgServiceCommon {
		private const string m_csXrg = "Xrg";
		private const string m_csIxsExt = "ixsExt";
		private const string m_csAttributePrefix = "Atribut_";

		/// <summary>
		/// The XRG request <paramref name="requestXml"/> as <paramref name="dataset"/> reads it: its children under an element named
		/// after the data set, element names normalized (<see cref="NormalizeRequestName"/>) and in the data set's namespace,
		/// unqualified attributes kept, the root's attributes left out.
		/// </summary>
		public static XmlElement TransformRequestData(XmlElement requestXml, GDataSet dataset) {
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement(dataset.DataSetName, dataset.Namespace);
			document.AppendChild(root);
			if (requestXml != null)
				foreach (XmlNode node in requestXml.ChildNodes)
					CopyRequestNode(root, node, dataset.Namespace);
			return root;
		}

		/// <summary>
		/// The XRG response of <paramref name="dataset"/>: root Xrg in the data set's namespace with the attribute ixsExt when
		/// <paramref name="ixsExt"/> is given, an element a row (nested relations nested) with an element a column, names
		/// normalized by <see cref="NormalizeResponseName"/>. Null values give empty elements only with
		/// <paramref name="dumpNullElements"/>; <paramref name="filterUnsupportedChars"/> drops characters XML cannot carry;
		/// an empty table gives an empty element unless <paramref name="skipEmptyTables"/>.
		/// </summary>
		public static XmlElement TransformResponseData(GDataSet dataset, string ixsExt, bool dumpNullElements, bool filterUnsupportedChars, bool skipEmptyTables) {
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement(m_csXrg, dataset.Namespace);
			document.AppendChild(root);
			if (!string.IsNullOrEmpty(ixsExt))
				root.SetAttribute(m_csIxsExt, ixsExt);
			foreach (DataTable table in dataset.Tables) {
				bool nested = false;
				foreach (DataRelation relation in table.ParentRelations)
					nested |= relation.Nested;
				if (nested)
					continue;
				if (table.Rows.Count == 0) {
					if (!skipEmptyTables)
						root.AppendChild(document.CreateElement(NormalizeResponseName(table.TableName), table.Namespace));
				} else {
					foreach (DataRow row in table.Rows)
						AppendRow(root, row, dumpNullElements, filterUnsupportedChars);
				}
			}
			return root;
		}

		/// <summary>An XRG request name as the data set (and JSON) name it: each "-x" becomes "X" ("Typ-pozadavku" → "TypPozadavku").</summary>
		public static string NormalizeRequestName(string name) {
			StringBuilder result = new StringBuilder(name?.Length ?? 0);
			bool upper = false;
			foreach (char c in name ?? string.Empty) {
				if (c == '-') {
					upper = true;
				} else {
					result.Append(upper ? char.ToUpperInvariant(c) : c);
					upper = false;
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// A data set (or JSON) name as the XRG response names it: an upper-case letter after a lower-case letter or a digit becomes
		/// "-" and its lower case ("TypPozadavku" → "Typ-pozadavku"). A JSON attribute member "Atribut_&lt;element&gt;_&lt;Name&gt;"
		/// gives the attribute name with its first letter lower-cased ("Atribut_Xrg_IxsExt" → "ixsExt").
		/// </summary>
		public static string NormalizeResponseName(string name) {
			if (string.IsNullOrEmpty(name))
				return name ?? string.Empty;
			if (name.StartsWith(m_csAttributePrefix, StringComparison.Ordinal)) {
				string attribute = name.Substring(name.LastIndexOf('_') + 1);
				return attribute == string.Empty ? attribute : char.ToLowerInvariant(attribute[0]) + attribute.Substring(1);
			}
			StringBuilder result = new StringBuilder(name.Length + 8);
			for (int i = 0; i < name.Length; i++) {
				if (i > 0 && char.IsUpper(name[i]) && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])))
					result.Append('-').Append(char.ToLowerInvariant(name[i]));
				else
					result.Append(name[i]);
			}
			return result.ToString();
		}

		private static void CopyRequestNode(XmlElement parent, XmlNode node, string ns) {
			switch (node.NodeType) {
				case XmlNodeType.Element:
					XmlElement element = parent.OwnerDocument.CreateElement(NormalizeRequestName(node.LocalName), ns);
					foreach (XmlAttribute attribute in node.Attributes)
						if (attribute.NamespaceURI == string.Empty)
							element.SetAttribute(attribute.LocalName, attribute.Value);
					foreach (XmlNode child in node.ChildNodes)
						CopyRequestNode(element, child, ns);
					parent.AppendChild(element);
					break;
				case XmlNodeType.Text:
				case XmlNodeType.CDATA:
				case XmlNodeType.SignificantWhitespace:
					parent.AppendChild(parent.OwnerDocument.CreateTextNode(node.Value));
					break;
			}
		}

		private static void AppendRow(XmlElement parent, DataRow row, bool dumpNullElements, bool filterUnsupportedChars) {
			if (row.RowState == DataRowState.Deleted)
				return;
			DataTable table = row.Table;
			XmlElement element = parent.OwnerDocument.CreateElement(NormalizeResponseName(table.TableName), table.Namespace);
			foreach (DataColumn column in table.Columns) {
				object value = row[column];
				bool isNull = value == null || value == DBNull.Value;
				switch (column.ColumnMapping) {
					case MappingType.Hidden:
						break;
					case MappingType.Attribute:
						if (!isNull)
							element.SetAttribute(column.ColumnName, FormatValue(value, filterUnsupportedChars));
						break;
					case MappingType.SimpleContent:
						if (!isNull)
							element.AppendChild(parent.OwnerDocument.CreateTextNode(FormatValue(value, filterUnsupportedChars)));
						break;
					default:
						if (!isNull || dumpNullElements) {
							XmlElement child = parent.OwnerDocument.CreateElement(NormalizeResponseName(column.ColumnName), column.Namespace);
							if (!isNull)
								child.InnerText = FormatValue(value, filterUnsupportedChars);
							element.AppendChild(child);
						}
						break;
				}
			}
			foreach (DataRelation relation in table.ChildRelations)
				if (relation.Nested)
					foreach (DataRow child in row.GetChildRows(relation))
						AppendRow(element, child, dumpNullElements, filterUnsupportedChars);
			parent.AppendChild(element);
		}

		// XML Schema forms: xsd:boolean, xsd:dateTime, base64Binary, invariant numbers.
		private static string FormatValue(object value, bool filterUnsupportedChars) {
			string text;
			if (value is bool b)
				text = XmlConvert.ToString(b);
			else if (value is DateTime dateTime)
				text = XmlConvert.ToString(dateTime, XmlDateTimeSerializationMode.Unspecified);
			else if (value is byte[] bytes)
				text = Convert.ToBase64String(bytes);
			else if (value is IFormattable formattable)
				text = formattable.ToString(null, CultureInfo.InvariantCulture);
			else
				text = value.ToString();
			return filterUnsupportedChars ? GCommon.NormalizeXml(text) : text;
		}
	}
}
