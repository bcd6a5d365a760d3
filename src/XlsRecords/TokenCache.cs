namespace XlsRecords
{
	/// <summary>
	/// The bounds of what the tokens of a formula refer to, gathered while they are adjusted to an inserted or
	/// deleted range, so the next insert or delete that falls outside them can leave the formula as it is.
	/// </summary>
	internal class TokenCache
	{
		/// <summary>Last row referenced; -2 when the formula has references that must always be adjusted.</summary>
		internal int LastRow;
		internal int LastCol;
		internal int FirstSheet;
		internal int LastSheet;

		internal TokenCache()
		{
			Clear();
		}

		internal void Clear()
		{
			LastRow = -1;
			LastCol = -1;
			// FirstSheet starts above any sheet and LastSheet below any, so the first AddSheets
			// sets both.
			FirstSheet = int.MaxValue;
			LastSheet = -1;
		}

		/// <summary>Adds the sheets of a 3D reference.</summary>
		internal void AddSheets(IndexPair sheets)
		{
			if (sheets.First < FirstSheet) FirstSheet = sheets.First;
			if (sheets.Last > LastSheet) LastSheet = sheets.Last;
		}

		/// <summary>Adds a referenced row.</summary>
		internal void AddRow(int row)
		{
			// Once LastRow is -2 it stays -2, and the formula is always adjusted.
			if (LastRow >= -1 && row > LastRow) LastRow = row;
		}

		/// <summary>Adds a referenced column.</summary>
		internal void AddCol(int col)
		{
			if (col > LastCol) LastCol = col;
		}

		/// <summary>
		/// True when inserting rowCount rows and colCount columns at range can't move what the formula refers to:
		/// all the rows (columns) it refers to are before the inserted ones.
		/// </summary>
		internal bool IsUnchanged(FlexCel.Core.TXlsCellRange range, ObjectLinkInfo links, int rowCount, int colCount)
		{
			if (LastRow < -1) return false;
			// Any insert at or above the last referenced row counts as a change. For example,
			// LastRow 5 with range.Top 5 gives false.
			if (rowCount != 0 && LastRow >= range.Top) return false;
			if (colCount != 0 && LastCol >= range.Left) return false;
			return true;
		}
	}
}
