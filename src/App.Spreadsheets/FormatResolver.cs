/*
 * Resolves the format to draw for a cell, caching base formats by id and remembering whether the
 * last row and column were visible. A cell in a hidden row or column gets the workbook default
 * format unless the caller sets dontUseCache. Between BeginRangeOverride and EndRangeOverride, the
 * results for cells in the range are kept in a FormatGrid and returned directly on later calls.
 */
using System.Collections.Generic;

using FlexCel.Core;

namespace App.Spreadsheets {
	class FormatResolver {

#nullable disable
		private int cachedRow;
		private int cachedCol;
		private bool rowVisible;
		private bool colVisible;
		private FormatGrid rangeFormats;
		private Dictionary<int, TFlxFormat> formatCache;


		public FormatResolver() {
			formatCache = new Dictionary<int, TFlxFormat>();
			cachedRow = -1;
			cachedCol = -1;
		}

		private void UpdateVisibility(ExcelFile xls, int row, int col)
		{
			// Only queries height or width when the row or column changes, so a scan along one row
			// queries the row once; -1 forces the next query.
			if (row != cachedRow) {
				rowVisible = xls.GetRowHeight(row, true) > 0;
				cachedRow = row;
			}

			if (col != cachedCol) {
				colVisible = xls.GetColWidth(col, true) > 0;
				cachedCol = col;
			}
		}

		public TFlxFormat GetCellVisibleFormatDef(ExcelFile xls, int row, int col, bool dontUseCache)
		{
			int ixfe = xls.DefaultFormatId;

			UpdateVisibility(xls, row, col);
			bool useCache = dontUseCache || (rowVisible && colVisible);
			if (useCache) {
				if (rangeFormats != null && rangeFormats.HasFormat(row, col)) return rangeFormats.GetFormat(row, col);
				ixfe = xls.GetCellVisibleFormat(row, col);
			}
			TFlxFormat format;
			if (!formatCache.TryGetValue(ixfe, out format)) {
				format = xls.GetFormat(ixfe);
				formatCache[ixfe] = format;
			}
			// Conditional formatting is applied after the id cache lookup, so formatCache holds
			// only unmodified formats, while the grid stores the final result.
			TFlxFormat modifiedFormat = xls.ConditionallyModifyFormat(format, row, col);
			if (modifiedFormat != null) {
				if (rangeFormats != null) {
					if (useCache) {
						rangeFormats.SetFormat(row, col, modifiedFormat);
					}
				}

				return modifiedFormat;
			}

			if (rangeFormats != null) {
				if (useCache) {
					rangeFormats.SetFormat(row, col, format);
				}
			}
			return format;
		}


		public void Clear()
		{
			formatCache.Clear();
			cachedRow = -1;
			cachedCol = -1;
		}

		public void BeginRangeOverride(TXlsCellRange range)
		{
			rangeFormats = new FormatGrid(range.Top, range.Left, range.RowCount, range.ColCount);
		}

		public void EndRangeOverride()
		{
			rangeFormats = null;
		}
#nullable restore

	}
}
