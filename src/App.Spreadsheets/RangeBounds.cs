/*
 * Holds inclusive, zero-based row and column bounds and clips them to a sheet's row or column
 * count to count the cells actually covered. A comparer orders cell ranges by top row, then left
 * column, or by left column first when asked.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace App.Spreadsheets
{
	internal class RangeBounds
	{
		internal int FirstRow, LastRow, FirstColumn, LastColumn;

		internal RangeBounds(int firstRow, int lastRow, int firstColumn, int lastColumn)
		{
            FirstRow = firstRow;
            LastRow = lastRow;
            FirstColumn = firstColumn;
            LastColumn = lastColumn;
		}

        internal int ClampRow(int rowCount)
        {
            // Clips to the last valid index; for example, LastRow 10 with rowCount 5 gives 4.
            return Math.Min(LastRow, rowCount - 1);
        }

        internal int ClampColumn(int columnCount)
        {
            return Math.Min(LastColumn, columnCount - 1);
        }

        internal int CountRows(int rowCount)
        {
            int last = ClampRow(rowCount);
            // A range starting past the clipped end, such as FirstRow 6 with rowCount 5, counts 0
            // rather than a negative number.
            if (last >= FirstRow)
                return last - FirstRow + 1;

            return 0;
        }

        internal int CountColumns(int columnCount)
        {
            int last = ClampColumn(columnCount);
            if (last >= FirstColumn)
                return last - FirstColumn + 1;

            return 0;
        }
	}

	internal class CellRangeComparer : IComparer<TXlsCellRange>
	{
		private bool columnsFirst;

		public CellRangeComparer(bool columnsFirst)
		{
            this.columnsFirst = columnsFirst;
		}

		public int Compare(TXlsCellRange x, TXlsCellRange y)
		{
			int result;
			// When set, ranges sort by Left column before Top row.
			if(columnsFirst)
			{
				result = x.Left.CompareTo(y.Left);
				if (result != 0)
					return result;
			}

            result = x.Top.CompareTo(y.Top);
			if (result != 0)
				return result;

			// Ranges equal on both Top and Left compare as 0.
			return x.Left.CompareTo(y.Left);
		}
	}
}
