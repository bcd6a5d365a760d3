/*
 * Sorts a block of cells by rows or by columns. Sort recalculates, reads the key values of each
 * row (or column) into a SortRow, sorts the list, and then moves cells into the sorted order.
 * Reposition works in place: it inserts one empty spare line just past the range, moves lines
 * around cycles through that spare, and deletes it afterwards. Column sorting reuses the row logic
 * by transposing the range, so "row" below can also mean column.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	internal static class RangeSorter
	{
        /// <summary>
        /// Without explicit keys, only the first 8 cells of each line are keys; for example, a
        /// 12-column range compares only columns Left through Left + 7.
        /// </summary>
        private const int MaxCols = 8;

        internal static void Sort(XlsFile xls, TXlsCellRange range, bool byRows, int[] sortKeys, TSortOrder[] sortOrder, IComparer comparer)
		{
			// Recalculating first lets formula cells supply their current values as keys.
			xls.Recalc();

			SortRowList list = new SortRowList();

			if (byRows) 
				LoadItemsByRow(list, xls, range, sortKeys, sortOrder, comparer); 
			else 
				LoadItemsByCol(list, xls, range, sortKeys, sortOrder, comparer);

			list.Sort();

			Reposition(list, xls, range, byRows);
		}

		private static void LoadItemsByRow(SortRowList list, XlsFile xls, TXlsCellRange range, int[] sortKeys, TSortOrder[] sortOrder, IComparer comparer)
		{
			for (int row = range.Top; row <= range.Bottom; row++)
			{
				object[] keys;
				if (sortKeys == null)
				{
                    int cols = range.ColCount;
                    if (cols > MaxCols)
                        cols = MaxCols;

                    keys = new Object[cols];
					for (int i = 0; i < keys.Length; i++)
						keys[i] = xls.GetCellValue(row, range.Left + i);
				}
				else
				{
					
					// sortKeys holds absolute column numbers here, not offsets into the range.
					keys = new Object[sortKeys.Length];
					for (int i = 0; i < keys.Length; i++)
						keys[i] = xls.GetCellValue(row, sortKeys[i]);
				}
				// Index starts as the row's current position. After sorting, list[k].Index is the
				// row that belongs at position Top + k.
				list.Add(new SortRow(row, keys, sortOrder, comparer, xls.OptionsDates1904));
			}
		}

		private static void LoadItemsByCol(SortRowList list, XlsFile xls, TXlsCellRange range, int[] sortKeys, TSortOrder[] sortOrder, IComparer comparer)
		{
			for (int col = range.Left; col <= range.Right; col++)
			{
				object[] keys;
				if (sortKeys == null)
				{
                    int rows = range.RowCount;
                    if (rows > MaxCols)
                        rows = MaxCols;
                    keys = new Object[rows];
					for (int i = 0; i < keys.Length; i++)
						keys[i] = xls.GetCellValue(range.Top + i, col);
				}
				else
				{
					
					keys = new Object[sortKeys.Length];
					for (int i = 0; i < keys.Length; i++)
						keys[i] = xls.GetCellValue(sortKeys[i], col);
				}
				list.Add(new SortRow(col, keys, sortOrder, comparer, xls.OptionsDates1904));
			}

		}

		private static void Reposition(SortRowList list, ExcelFile xls, TXlsCellRange range, bool byRows)
		{
			// After transposing, Top and Bottom give the first and last column and Left and Right
			// the row span, so the code below handles lines the same way in both directions.
			if (!byRows) //switch rows & cols if we work in columns
                range = range.Transpose();

			int i = range.Top;

			i = FindNextItemOutOfPlace(list, range, i);

			if (i > range.Bottom) return; //nothing needs to be sorted, array already in order.

			int firstRowLastCol = range.Bottom;
			// The spare line sits right after the range; for example, for rows 5 to 9, an empty
			// row 10 is inserted as a holding slot.
			int destinationRow = firstRowLastCol + 1;

			// Inserts one empty line with no copying and shifts what lies beyond it, so parking a
			// line does not overwrite cells outside the range.
			if (byRows)
                xls.InsertAndCopyRange(new TXlsCellRange(destinationRow, range.Left, destinationRow, range.Right), destinationRow, range.Left, 1, TFlxInsertMode.ShiftRangeDown, TRangeCopyMode.None);
			else
                xls.InsertAndCopyRange( new TXlsCellRange(range.Left, destinationRow, range.Right, destinationRow), range.Left, destinationRow, 1, TFlxInsertMode.ShiftRangeRight, TRangeCopyMode.None);
			

			// Each pass rotates one cycle of misplaced lines and then looks for the next misplaced
			// position. If the search does not advance, an internal error is thrown instead of
			// looping forever.
			do
			{
				RotateItems(list, xls, range, byRows, i, destinationRow); //Rotate items, now i has the first item out of order, 
				//but list[i] might not be the item i need to sort, since we rotated items down.
				int d1 = i;

				i = FindNextItemOutOfPlace(list, range, i);
                if (d1 == i) FlexCel.Core.FlxMessages.ThrowException(FlxErr.ErrInternal);
            }
			while (i < range.Bottom);

			// Removes the spare line again, shifting the following lines back.
			if (byRows)
				xls.DeleteRange(new TXlsCellRange(destinationRow, range.Left, destinationRow, range.Right), TFlxInsertMode.ShiftRangeDown);
			else
					xls.DeleteRange(new TXlsCellRange(range.Left, destinationRow, range.Right, destinationRow), TFlxInsertMode.ShiftRangeRight);
		}

		/// <summary>
		/// Returns the first position at or after next whose entry is not already there, or Bottom
		/// + 1 when every entry is in place.
		/// </summary>
		private static int FindNextItemOutOfPlace(SortRowList list, TXlsCellRange range, int next)
		{
			while (next <= range.Bottom)
			{
				if (list[next - range.Top].Index != next) break;
				next++;
			}
			return next;
		}

		/// <summary>
		/// Moves one cycle of lines. The line at first is parked in the spare line, and each
		/// vacated slot is then filled with the line that belongs there, until the parked line
		/// itself is needed and fills the last slot. The Index of each placed entry is updated. For
		/// example, Top 1, Indexes {3,1,2} and spare 4 give the moves 1→4, 3→1, 2→3, 4→2.
		/// </summary>
		private static void RotateItems(SortRowList list, ExcelFile xls, TXlsCellRange range, bool byRows, int first, int destinationRow)
		{

			int firstIndex = first - range.Top;
			int lastItem = -1;
			int lastIndex = destinationRow;
			int current = first;
			
			for(;;)
			{
                // A source equal to its target would mean the Index chain is inconsistent, so this
                // is raised as an internal error.
                if (current == lastIndex) FlexCel.Core.FlxMessages.ThrowException(FlxErr.ErrInternal);
                MoveItem(xls, range, byRows, current, lastIndex);

				if (lastItem >= 0)
					list[lastItem].Index = lastIndex;

				int lastFirst = current;

				// firstIndex reaches list.Count only after the parked line at destinationRow has
				// been placed, which closes the cycle.
				if (firstIndex == list.Count) break;
				current = list[firstIndex].Index;
				// The line that was at first now sits in the spare line, so it is taken from
				// there.
				if (current == first) current = destinationRow;
                lastItem = firstIndex;
				firstIndex = current - range.Top;
				lastIndex = lastFirst;
				
			}
		}

		/// <summary>
		/// Moves a whole line across the range's span. NoneDown shifts no other cells, since the
		/// target slot has already been vacated.
		/// </summary>
		private static void MoveItem(ExcelFile xls, TXlsCellRange range, bool byRows, int first, int lastIndex)
		{
			if (byRows)
				xls.MoveRange(new TXlsCellRange(first, range.Left, first, range.Right), lastIndex, range.Left, TFlxInsertMode.NoneDown);
			else
					xls.MoveRange(new TXlsCellRange(range.Left, first, range.Right, first), range.Left, lastIndex, TFlxInsertMode.NoneDown);
		}

	}
}
