using System.Collections.Generic;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The borders the cell formats of a workbook use, each stored once; formats keep the index.
	/// </summary>
	internal class BorderList
	{
		private List<TFlxBorders> items = new List<TFlxBorders>();
		private Dictionary<TFlxBorders, int> indexes = new Dictionary<TFlxBorders, int>();

		internal TFlxBorders this[int index]
		{
			get { return items[index]; }
		}

		internal int Add(TFlxBorders value)
		{
			int index;
			if (indexes.TryGetValue(value, out index)) return index;
			TFlxBorders copy = (TFlxBorders)value.Clone();
			items.Add(copy);
			indexes[copy] = items.Count - 1;
			return items.Count - 1;
		}

		internal int Update(int index, TFlxBorders value)
		{
			if (index >= 0 && index < items.Count && items[index].Equals(value)) return index;
			return Add(value);
		}
	}
}
