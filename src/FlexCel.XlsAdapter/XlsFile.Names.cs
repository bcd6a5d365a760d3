using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace FlexCel.XlsAdapter
{
	public partial class XlsFile
	{
		private List<TXlsNamedRange> FNamedRanges = new List<TXlsNamedRange>();

		/// <summary>
		/// Adds the defined name, or replaces the one with the same name on the same sheet (NameSheetIndex 0 is global).
		/// </summary>
		public void SetNamedRange(TXlsNamedRange rangeData)
		{
			for (int i = 0; i < FNamedRanges.Count; i++)
			{
				if (FNamedRanges[i].NameSheetIndex == rangeData.NameSheetIndex && string.Equals(FNamedRanges[i].Name, rangeData.Name, StringComparison.InvariantCultureIgnoreCase))
				{
					FNamedRanges[i] = rangeData;
					return;
				}
			}
			FNamedRanges.Add(rangeData);
		}

		public override int NamedRangeCount { get { return FNamedRanges.Count; } }

		public override TXlsNamedRange GetNamedRange(int index)
		{
			if (index < 1 || index > FNamedRanges.Count) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, index, FNamedRanges.Count);
			return FNamedRanges[index - 1];
		}
	}
}
