using System.Collections.Generic;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The fill patterns the cell formats of a workbook use, each stored once; formats keep the index.
	/// </summary>
	internal class FillPatternList
	{
		private List<TFlxFillPattern> items = new List<TFlxFillPattern>();
		private Dictionary<TFlxFillPattern, int> indexes = new Dictionary<TFlxFillPattern, int>();

		internal TFlxFillPattern this[int index]
		{
			get { return items[index]; }
		}

		internal int Add(TFlxFillPattern value)
		{
			int index;
			if (indexes.TryGetValue(value, out index)) return index;
			items.Add(value);
			indexes[value] = items.Count - 1;
			return items.Count - 1;
		}

		internal int Update(int index, TFlxFillPattern value)
		{
			if (index >= 0 && index < items.Count && items[index].Equals(value)) return index;
			return Add(value);
		}
	}
}
