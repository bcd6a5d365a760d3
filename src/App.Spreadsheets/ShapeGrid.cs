/*
 * Indexes printable, visible, non-comment shapes over a cell range by splitting the range into
 * blocks and adding each shape to every block its anchor overlaps. IndexObjects must run before
 * FindObjectsInRange, which collects shapes from the blocks covering a rectangle, keeps those
 * whose anchor intersects it, and returns them sorted by ZOrder without duplicates.
 */
using System;
using System.Linq;

using FlexCel.Core;
using Support;

namespace App.Spreadsheets {
	class ShapeGrid {
		
#nullable disable
		private int rowsPerBlock;
		private int colsPerBlock;
		private int firstRow;
		private int firstCol;
		private ShapePropertiesList[,] blocks;

		internal ShapeGrid(int blockRows, int blockCols, TXlsCellRange range)
		{
			// Block sizes are forced to at least 1 so the divisions below never divide by zero.
			this.rowsPerBlock = Math.Max(blockRows, 1);
			this.colsPerBlock = Math.Max(blockCols, 1);
			// Block counts round up: 10 rows in blocks of 4 give (10 − 1) / 4 + 1 = 3 blocks.
			this.blocks = new ShapePropertiesList[(range.RowCount - 1) / rowsPerBlock + 1, (range.ColCount - 1) / colsPerBlock + 1];
			this.firstRow = range.Top;
			this.firstCol = range.Left;
		}

		internal void IndexObjects(ExcelFile xls)
		{
			for (int objectIndex = xls.ObjectCount; objectIndex >= 1; --objectIndex) {
				TShapeProperties sp = xls.GetObjectProperties(objectIndex, true);
				if (sp.Print && sp.Visible && sp.ObjectType != TObjectType.Comment) {
					
					TClientAnchor ca = sp.NestedAnchor;
					if (ca != null) {

						// Anchor rows and columns become block indexes clamped to the grid, so a
						// shape extending past the range still goes in the edge blocks.
						int startRow = (ca.Row1 - firstRow) / rowsPerBlock;
						if (startRow < 0) startRow = 0;
						int endRow = (ca.Row2 - firstRow) / rowsPerBlock;
						if (endRow >= blocks.GetLength(0)) endRow = blocks.GetLength(0) - 1;
						int startCol = (ca.Col1 - firstCol) / colsPerBlock;
						if (startCol < 0) startCol = 0;
						int endCol = (ca.Col2 - firstCol) / colsPerBlock;
						if (endCol >= blocks.GetLength(1)) endCol = blocks.GetLength(1) - 1;
						for (int blockRow = startRow; blockRow <= endRow; ++blockRow)
							for (int blockCol = startCol; blockCol <= endCol; ++blockCol) {
								// The object's index becomes its ZOrder, which the comparer sorts
								// on and uses to recognise the same shape found in several blocks.
								sp.ZOrder = objectIndex;
								if (blocks[blockRow, blockCol] == null)
									blocks[blockRow, blockCol] = new ShapePropertiesList();
								blocks[blockRow, blockCol].Add(sp);
							}
					}
				}
			}
		}

		internal ShapePropertiesList FindObjectsInRange(int top, int left, int bottom, int right)
		{
			// Same conversion and clamping as in IndexObjects, applied to the query rectangle.
			int startRow = (top - firstRow) / rowsPerBlock;
			if (startRow < 0)
				startRow = 0;
			int endRow = (bottom - firstRow) / rowsPerBlock;
			if (endRow >= blocks.GetLength(0))
				endRow = blocks.GetLength(0) - 1;
			int startCol = (left - firstCol) / this.colsPerBlock;
			if (startCol < 0)
				startCol = 0;
			int endCol = (right - firstCol) / this.colsPerBlock;
			if (endCol >= this.blocks.GetLength(1))
				endCol = this.blocks.GetLength(1) - 1;
			ShapePropertiesList result = new ShapePropertiesList();
			for (int blockRow = startRow; blockRow <= endRow; ++blockRow)
				for (int blockCol = startCol; blockCol <= endCol; ++blockCol)
					if (this.blocks[blockRow, blockCol] != null)
						for (int item = this.blocks[blockRow, blockCol].Count - 1; item >= 0; --item) {
							TClientAnchor clientAnchor = this.blocks[blockRow, blockCol][item].NestedAnchor;
							// Blocks are coarser than cells, so each candidate is rechecked for
							// overlap with the exact rectangle, with inclusive bounds.
							if (clientAnchor.Row1 <= bottom && clientAnchor.Row2 >= top && clientAnchor.Col1 <= right && clientAnchor.Col2 >= left) {
								int position = result.FindSorted(this.blocks[blockRow, blockCol][item], zOrderComparer);
								// A negative result means the shape is not yet listed, and
								// ~position is where it goes to keep the list ordered by ZOrder. A
								// shape already added from another block is skipped.
								if (position < 0) {
									int insertAt = ~position;
									result.InsertAt(insertAt, this.blocks[blockRow, blockCol][item]);
								}
							}
						}
			return result;
		}

		private static readonly ShapePropertiesComparer zOrderComparer = new ShapePropertiesComparer();
#nullable restore
	}
}
