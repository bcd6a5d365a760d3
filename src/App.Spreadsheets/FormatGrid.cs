/*
 * Stores one format per cell for a rectangular block of the sheet in an array offset by the
 * block's top-left corner, so callers use sheet coordinates.
 */
using System;
using System.Linq;

using FlexCel.Core;

namespace App.Spreadsheets {
	class FormatGrid {
		
#nullable disable
		private TFlxFormat[,] formats;
		private int firstRow;
		private int firstCol;

		internal FormatGrid(int top, int left, int rowCount, int colCount)
		{
			this.firstRow = top;
			this.firstCol = left;
			this.formats = new TFlxFormat[rowCount, colCount];
		}

		internal bool Contains(int row, int col)
		{
			// Bounds are half-open: top 5 with rowCount 3 covers rows 5, 6 and 7.
			return row >= this.firstRow && row < this.firstRow + this.formats.GetLength(0) && col >= this.firstCol && col < this.firstCol + this.formats.GetLength(1);
		}

		internal bool HasFormat(int row, int col)
		{
			return this.Contains(row, col) && this.formats[row - this.firstRow, col - this.firstCol] != null;
		}

		internal void SetFormat(int row, int col, TFlxFormat format)
		{
			// Writes outside the block are dropped.
			if (!this.Contains(row, col))
				return;
			this.formats[row - this.firstRow, col - this.firstCol] = format;
		}

		internal TFlxFormat GetFormat(int row, int col)
		{
			// No bounds check, so callers must check HasFormat or Contains first; a cell outside
			// the block makes the array index throw.
			return this.formats[row - this.firstRow, col - this.firstCol];
		}
#nullable restore

	}
}
