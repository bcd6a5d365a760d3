namespace XlsRecords
{
	/// <summary>
	/// A row of a sheet as the xlsx writer sees it: its row record and its cells, by column.
	/// </summary>
	internal class RowCells
	{
		private readonly CellRow<CellRecord> cells;
		internal readonly RowRecord RowInfo;

		internal RowCells(RowRecord aRowInfo, CellRow<CellRecord> aCells)
		{
			RowInfo = aRowInfo;
			cells = aCells;
		}

		internal int Count
		{
			get { return cells == null ? 0 : cells.Count; }
		}

		internal CellRecord this[int index]
		{
			get { return cells[index]; }
		}

		/// <summary>Cells are written by column.</summary>
		internal void PrepareForSave()
		{
			if (cells != null) cells.SortIfNeeded();
		}
	}
}
