/*
 * Keeps a list of cell ranges and reports whether a cell lies in any of them, searching from the
 * newest range back. Ranges are stored with inclusive bounds and can be pruned once they end above
 * a row.
 */
using System.Collections.Generic;

using FlexCel.Core;

namespace App.Spreadsheets {
	class CellRangeList {

#nullable disable
		private List<TXlsCellRange> ranges;

		internal CellRangeList()
		{
			ranges = new List<TXlsCellRange>();
		}

		/// <summary>
		/// Returns the index of the most recently added range containing the cell, or -1 with false
		/// when none does.
		/// </summary>
		internal bool Find(int row, int col, out int i)
		{
			for (int i2 = ranges.Count - 1; i2 >= 0; i2--) {
				TXlsCellRange r = ranges[i2];
				if (r.HasRow(row) && r.HasCol(col)) {
					i = i2;
					return true;
				}
			}

            i = -1;
			return false;
		}

		internal bool Find(int row, int col)
		{
			int i;
			return Find(row, col, out i);
		}

		internal void Add(int top, int left, int bottom, int right)
		{
			// Bottom and right are exclusive here: Add(1, 1, 3, 3) stores rows 1..2 and columns
			// 1..2.
			ranges.Add(new TXlsCellRange(top, left, bottom - 1, right - 1));
		}

		internal void RemoveRangesBefore(int row)
		{
			for (int index = ranges.Count - 1; index >= 0; --index) {
				TXlsCellRange range = ranges[index];
				if (range.Bottom < row)
					ranges.RemoveAt(index);
			}
		}

		internal TXlsCellRange this[int i]
		{
			get { return ranges[i]; }
		}
#nullable restore

	}
}
