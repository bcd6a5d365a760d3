/*
 * Maps data point indexes to label placements and tracks the highest index added, so callers can
 * loop from 0 to MaxIndex; a missing index reads as null.
 */
using System.Collections.Generic;

namespace App.Spreadsheets
{
	internal class LabelCollection : Dictionary<int, LabelPlacement>
	{
		internal int MaxIndex;

		internal LabelPlacement this[int index]
		{
			get
			{
				if (!TryGetValue(index, out var value))
				{
					return null;
				}
				return value;
			}
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate index. MaxIndex starts at 0, so a negative index
		/// leaves it unchanged.
		/// </summary>
		internal void Add(int index, LabelPlacement placement)
		{
			if (index > MaxIndex)
			{
				MaxIndex = index;
			}
			base.Add(index, placement);
		}
	}
}
