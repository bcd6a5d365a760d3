using System;

namespace FlexCel.Core
{
	/// <summary>
	/// A range of cells (1 based rows and columns).
	/// </summary>
	public class TXlsCellRange : ICloneable
	{
		private int fTop;
		private int fLeft;
		private int fBottom;
		private int fRight;

		public TXlsCellRange()
		{
		}

		public TXlsCellRange(int aFirstRow, int aFirstCol, int aLastRow, int aLastCol)
		{
			fTop = aFirstRow;
			fLeft = aFirstCol;
			fBottom = aLastRow;
			fRight = aLastCol;
		}

		public int Top { get { return fTop; } set { fTop = value; } }
		public int Left { get { return fLeft; } set { fLeft = value; } }
		public int Bottom { get { return fBottom; } set { fBottom = value; } }
		public int Right { get { return fRight; } set { fRight = value; } }

		/// <summary>
		/// Bounds are inclusive, so Top 2 and Bottom 5 give 4 rows.
		/// </summary>
		public int RowCount { get { return fBottom - fTop + 1; } }
		public int ColCount { get { return fRight - fLeft + 1; } }

		public virtual bool IsOneCell { get { return fTop == fBottom && fLeft == fRight; } }

		public bool HasRow(int row)
		{
			return row >= fTop && row <= fBottom;
		}

		public bool HasCol(int col)
		{
			return col >= fLeft && col <= fRight;
		}

		/// <summary>
		/// The same range moved so its top left cell is at (newTop, newLeft).
		/// </summary>
		public TXlsCellRange Offset(int newTop, int newLeft)
		{
			// The size is kept. Rows 2 to 5 and columns 3 to 4, moved to (10, 1), become rows 10
			// to 13 and columns 1 to 2.
			return new TXlsCellRange(newTop, newLeft, newTop + fBottom - fTop, newLeft + fRight - fLeft);
		}

		/// <summary>
		/// The range copies of this one land in when they are inserted at (destRow, destCol), whatever the cells there shift to.
		/// </summary>
		internal TXlsCellRange GetMovedRange(int destRow, int destCol, TFlxInsertMode insertMode)
		{
			return Offset(destRow, destCol);
		}

		/// <summary>
		/// The cells count copies of this range take when they are inserted at it: its rows times rowCount, or its columns times colCount when the cells shift right.
		/// </summary>
		internal TXlsCellRange GetInsertedRange(int rowCount, int colCount, TFlxInsertMode insertMode)
		{
			// Only ShiftRangeRight grows columns; every other mode grows rows. Columns 2 to 3 with
			// colCount 2 give columns 2 to 5. Rows 3 to 4 with rowCount 3 give rows 3 to 8.
			if (insertMode == TFlxInsertMode.ShiftRangeRight) return new TXlsCellRange(fTop, fLeft, fBottom, fLeft + ColCount * colCount - 1);
			return new TXlsCellRange(fTop, fLeft, fTop + RowCount * rowCount - 1, fRight);
		}

		/// <summary>
		/// The range with rows and columns swapped.
		/// </summary>
		public TXlsCellRange Transpose()
		{
			// Rows 1 to 2 and columns 3 to 7 become rows 3 to 7 and columns 1 to 2.
			return new TXlsCellRange(fLeft, fTop, fRight, fBottom);
		}

		/// <summary>
		/// The whole sheet.
		/// </summary>
		public static TXlsCellRange FullRange()
		{
			return new TXlsCellRange(1, 1, FlxConsts.Max_Rows + 1, FlxConsts.Max_Columns + 1);
		}

		public virtual object Clone()
		{
			// All fields are ints, so a shallow copy is fully independent.
			return MemberwiseClone();
		}

		public override bool Equals(object obj)
		{
			TXlsCellRange o = obj as TXlsCellRange;
			if (o == null) return false;
			return o.fTop == fTop && o.fLeft == fLeft && o.fBottom == fBottom && o.fRight == fRight;
		}

		public override int GetHashCode()
		{
			// The hash uses the same four fields as Equals. The fields are settable, so changing a
			// range stored as a hash key makes it unreachable.
			return ((fTop * 31 + fLeft) * 31 + fBottom) * 31 + fRight;
		}
	}
}
