using System.Collections.Generic;
using FlexCel.Core;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// Defined names with a range, kept in memory (the report reads its bands from them).
	/// </summary>
	public partial class XlsFile
	{
		private readonly List<TXlsNamedRange> FNamedRanges = new List<TXlsNamedRange>();

		public override int NamedRangeCount { get { return FNamedRanges.Count; } }

		public override TXlsNamedRange GetNamedRange(int index)
		{
			if (index < 1 || index > FNamedRanges.Count) return base.GetNamedRange(index);
			return FNamedRanges[index - 1];
		}

		/// <summary>Adds the name, or replaces the one of the same name and sheet; gives its index (1 based). Formulas see it through ExcelFile.SetNamedRange.</summary>
		public new int SetNamedRange(TXlsNamedRange rangeData)
		{
			base.SetNamedRange(rangeData);
			for (int i = 0; i < FNamedRanges.Count; i++)
			{
				if (FNamedRanges[i].NameSheetIndex == rangeData.NameSheetIndex && string.Equals(FNamedRanges[i].Name, rangeData.Name, System.StringComparison.CurrentCultureIgnoreCase))
				{
					FNamedRanges[i] = rangeData;
					return i + 1;
				}
			}
			FNamedRanges.Add(rangeData);
			return FNamedRanges.Count;
		}
	}
}
