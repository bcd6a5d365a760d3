/*
 * Gives the report tags row and column hiding, autofit marks and page breaks. Hiding sets a size
 * of 0. Autofit marks are kept by row or column number. Page breaks are kept per sheet in sorted
 * sets keyed by ActiveSheet, so the sheet must be made active before breaks are inserted or
 * checked.
 */
using System.Collections.Generic;

namespace FlexCel.Core
{
	/// <summary>
	/// The row/column and page break members the report tags call. A hidden row or column is one of size 0.
	/// </summary>
	public abstract partial class ExcelFile
	{
		/// <summary>
		/// Key is the sheet index; value is the rows with a break, kept sorted.
		/// </summary>
		private readonly Dictionary<int, SortedSet<int>> hPageBreaks = new Dictionary<int, SortedSet<int>>();
		private readonly Dictionary<int, SortedSet<int>> vPageBreaks = new Dictionary<int, SortedSet<int>>();
		internal readonly Dictionary<int, float> RowsToAutofit = new Dictionary<int, float>();
		internal readonly Dictionary<int, float> ColsToAutofit = new Dictionary<int, float>();

		public void SetRowHidden(int row, bool hide)
		{
			// Showing again gives the default size only when the size is 0; a row with a nonzero
			// height keeps it.
			if (hide) SetRowHeight(row, 0);
			else if (GetRowHeight(row) == 0) SetRowHeight(row, GetDefaultRowHeight());
		}

		public void SetColHidden(int col, bool hide)
		{
			if (hide) SetColWidth(col, 0);
			else if (GetColWidth(col) == 0) SetColWidth(col, GetDefaultColWidth());
		}

		/// <summary>Marks a row to be autofitted once the report has filled the sheet.</summary>
		public void MarkRowForAutofit(int row, bool autofit, float adjustment, int adjustmentFixed, int minHeight, int maxHeight, bool isMerged)
		{
			// An adjustment of 0 or less, such as -0.5, is stored as 1; false removes the mark.
			if (autofit) RowsToAutofit[row] = adjustment <= 0 ? 1f : adjustment;
			else RowsToAutofit.Remove(row);
		}

		public void MarkColForAutofit(int col, bool autofit, float adjustment, int adjustmentFixed, int minWidth, int maxWidth, bool isMerged)
		{
			if (autofit) ColsToAutofit[col] = adjustment <= 0 ? 1f : adjustment;
			else ColsToAutofit.Remove(col);
		}

		public void InsertHPageBreak(int row, bool goesToNextPage)
		{
			// Adding a row that is already there changes nothing.
			Breaks(hPageBreaks).Add(row);
		}

		public void InsertVPageBreak(int col, bool goesToNextPage)
		{
			Breaks(vPageBreaks).Add(col);
		}

		public bool HasHPageBreak(int row)
		{
			return Breaks(hPageBreaks).Contains(row);
		}

		private SortedSet<int> Breaks(Dictionary<int, SortedSet<int>> all)
		{
			SortedSet<int> result;
			// A sheet with no set yet gets an empty one, even when only checked.
			if (!all.TryGetValue(ActiveSheet, out result))
			{
				result = new SortedSet<int>();
				all[ActiveSheet] = result;
			}
			return result;
		}
	}
}
