using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;
using Telvovio.General.WcfInterface;

namespace Telvovio.Xrg.Example {
	/// <summary>
	/// Logic of the Cena-polozek operation: prices each requested item (Kod, Mnozstvi) from the price list.
	/// </summary>
	public class XrgExampleLogic : IGXrgServiceLogic {
		private const int ITEM_NOT_FOUND = 23900001;
		private static readonly Dictionary<string, decimal> m_coPrices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) {
			{ "A-100", 12.5m }, { "B-200", 40m }, { "C-300", 3.2m }
		};
		private static Assembly ThisAssembly => typeof(XrgExampleLogic).Assembly;

		/// <summary>
		/// Empty request dataset: table Polozka (Kod, Mnozstvi).
		/// </summary>
		public GDataSet GetRequestDataset(string messageName, string requestNamespace) {
			GDataSet dataset = new GDataSet { DataSetName = "Xrg", Namespace = requestNamespace };
			DataTable table = dataset.Tables.Add("Polozka");
			table.Columns.Add("Kod", typeof(string));
			table.Columns.Add("Mnozstvi", typeof(int));
			return dataset;
		}

		/// <summary>
		/// Response dataset: each requested item with its unit price and total; an unknown item is an ObjectNotFound fault.
		/// </summary>
		public GDataSet ProcessRequest(string messageName, string requestNamespace, GDataSet requestDataset) {
			GDataSet dataset = new GDataSet { DataSetName = "Xrg", Namespace = requestNamespace.Replace("request", "response") };
			DataTable table = dataset.Tables.Add("Polozka");
			table.Columns.Add("Kod", typeof(string));
			table.Columns.Add("Mnozstvi", typeof(int));
			table.Columns.Add("Cena", typeof(decimal));
			table.Columns.Add("Celkem", typeof(decimal));
			foreach (DataRow row in requestDataset.Tables["Polozka"].Rows) {
				string code = (string)row["Kod"];
				if (!m_coPrices.TryGetValue(code, out decimal price)) {
					GException exception = new GException(ITEM_NOT_FOUND, ThisAssembly, code);
					throw new GFaultException(exception, true, new GFaultDetail(GFaultDetail.FaultType.ObjectNotFound, ITEM_NOT_FOUND, 0, exception.Message, exception.ShortMessage));
				}
				int quantity = (int)row["Mnozstvi"];
				table.Rows.Add(code, quantity, price, price * quantity);
			}
			return dataset;
		}
	}
}
