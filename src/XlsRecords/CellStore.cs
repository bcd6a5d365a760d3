using System.Collections.Generic;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The cells of a sheet by row, sorted by column, with the row records of the sheet.
	/// </summary>
	internal class CellStore : RowCollection<CellRecord, CellRow<CellRecord>>
	{
		/// <summary>
		/// Row records are kept apart from the cells; a row can have one without cells and the
		/// reverse.
		/// </summary>
		private readonly RowList rowRecords = new RowList();

		/// <summary>1 based index of the sheet in the workbook, for a reader in virtual mode.</summary>
		internal int SheetIndex;

		/// <summary>What the cells read their values and formulas against.</summary>
		internal ISheetAccess Sheet;

		internal ISheetAccess GetSheet()
		{
			return Sheet;
		}

		/// <summary>Puts the cells of a MULBLANK or MULRK record in their row.</summary>
		internal void SetCells(CellBlockReader block, int row, VirtualCellReader reader)
		{
			while (!block.Eof()) SetCell(block.ReadNextRecord(), row, reader);
		}

		protected override CellRow<CellRecord> CreateRow()
		{
			return new CellRow<CellRecord>();
		}

		internal RowList Rows()
		{
			return rowRecords;
		}

		internal void AddRow(int row, RowRecord rowRecord)
		{
			rowRecords.AddRow(row, rowRecord);
		}

		/// <summary>
		/// Puts a cell in its row (0 based), over the cell already in that column. A reader in virtual mode gets the cell instead.
		/// </summary>
		internal void SetCell(CellRecord cell, int row, VirtualCellReader reader)
		{
			if (reader != null)
			{
				// A virtual-mode reader gets the cell with 1 based row and column, and the cell is
				// not stored.
				reader.BeginCell(SheetIndex, row + 1, cell.Column + 1, cell);
				return;
			}
			while (Count <= row) Add(CreateRow());
			// The rows up to this one were added just above, so this index exists.
			CellRow<CellRecord> cells = this[row];
			int index = 0;
			// Find sorts the row if needed. A cell already in that column is replaced and
			// released, otherwise the new one is inserted at the slot that keeps column order.
			if (cells.Find(cell.Column, ref index)) cells[index] = cell;
			else cells.InsertAt(index, cell);
		}

		/// <summary>
		/// Writes a range as its first row, last row, first column and last column (0 based words).
		/// </summary>
		internal static void WriteRangeRef(IBinaryWriter writer, RecordWriteContext context, TXlsCellRange range)
		{
			// The range is 1 based, so each bound is written minus 1; Top 1 is written as 0. A
			// bound of 0 would wrap to 65535.
			writer.WriteUInt16((ushort)(range.Top - 1));
			writer.WriteUInt16((ushort)(range.Bottom - 1));
			writer.WriteUInt16((ushort)(range.Left - 1));
			writer.WriteUInt16((ushort)(range.Right - 1));
		}

		internal static long GetRangeSize()
		{
			// Four 16 bit words, as WriteRangeRef writes.
			return 4 * 2;
		}

		/// <summary>
		/// The row records of a sheet, by 0 based row.
		/// </summary>
		internal class RowList
		{
			private readonly List<RowRecord> items = new List<RowRecord>();

			internal int Count
			{
				get { return items.Count; }
			}

			internal RowRecord this[int row]
			{
				get { return items[row]; }
			}

			internal void AddRow(int row, RowRecord rowRecord)
			{
				while (items.Count <= row) items.Add(null);
				// Rows skipped over stay null, and HasRow treats them as absent.
				items[row] = rowRecord;
			}

			internal bool HasRow(int row)
			{
				return row >= 0 && row < items.Count && items[row] != null;
			}

			/// <summary>
			/// Sets the row outline level of the sheet format to the deepest level of the rows.
			/// </summary>
			internal void ApplySheetFormat(SheetFormatRecord sheetFormat)
			{
				// The level starts at 0, so with no rows it is 0.
				int level = 0;
				for (int i = 0; i < items.Count; i++)
				{
					if (items[i] != null && items[i].GetRowOutlineLevel() > level) level = items[i].GetRowOutlineLevel();
				}
				sheetFormat.set_RowOutlineLevel(level);
			}
		}
	}
}
