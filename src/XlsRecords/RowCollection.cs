/*
 * Keeps a sheet's rows in a list where a row's position is its row number, so inserting or
 * removing list entries moves every later row. Range edits combine whole-row list operations with
 * per-cell moves: an insert pushes full rows down with InsertRow and ShiftInsertedRows then pulls
 * cells outside the destination columns back up, while a partial-width delete clears cells and
 * ShiftDeletedRows pulls the cells below up. Column shifts go through AdjustReferences, and
 * writing and sizing delegate to the rows.
 */
using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
    /// <summary>
    /// Stores a list of rows, each one holding its cells sorted by column.
    /// </summary>
    /// <typeparam name="T0">Type of cell stored in each row.</typeparam>
    /// <typeparam name="T1">Type of row stored in the list.</typeparam>
    internal abstract class RowCollection<T0, T1>
        where T0 : IndexedCell
        where T1 : CellRow<T0>
    {
        protected System.Collections.Generic.List<T1> Rows;

        protected abstract T1 CreateRow();

        internal RowCollection()
        {
            Rows = new System.Collections.Generic.List<T1>();
        }

        internal void Add(T1 row)
        {
            Rows.Add(row);
        }

        /// <summary>
        /// Inserts a row at the given index.
        /// </summary>
        /// <param name="index">Index where to insert.</param>
        /// <param name="row">The row to insert.</param>
        internal void InsertRow(int index, T1 row)
        {
            Rows.Insert(index, row);
            // The check runs after inserting, so the over-limit row is already in the list when
            // the exception is thrown.
            if (Count > FlxConsts.Max_Rows + 1) ErrorHandler.ThrowException(XlsErr.ErrTooManyRows, Count, FlxConsts.Max_Rows + 1);
        }

        internal T1 this[int index]
        {
            get { return Rows[index]; }
        }

        /// <summary>
        /// Raises OnItemRemoved for each cell, last to first, but releases none; DeleteRange calls
        /// ReleaseCells first.
        /// </summary>
        internal void RemoveAt(int index)
        {
            T1 row = this[index];
            for (int i = row.Count - 1; i >= 0; i--)
            {
                row.OnItemRemoved(row[i], i);
            }

            Rows.RemoveAt(index);
        }

        internal int Count
        {
            get { return Rows.Count; }
        }

        public virtual void Clear()
        {
            for (int i = Count, h = 0; h < i; h++)
            {
                T1 row = this[h];
                row.ReleaseCells();
            }
            Rows.Clear();
        }

        /// <summary>
        /// Appends empty rows until Count equals rowCount, so newRow lands at index rowCount: with
        /// 3 rows and rowCount 5, rows 3 and 4 are padding and newRow is row 5. If Count already
        /// exceeds rowCount, newRow is simply appended.
        /// </summary>
        internal void PadAndAddRow(T1 newRow, int rowCount)
        {
            for (int i = Count; i < rowCount; i++)
            {

                Rows.Add(CreateRow());
            }
            Rows.Add(newRow);
        }

        internal void CopyRowsFrom(RowCollection<T0, T1> source, ObjectLinkInfo linkInfo)
        {
            // Copying into itself would add a row for each row read, so source.Count would keep
            // growing and the loop would not end.
            if (source.Rows == Rows)
                ErrorHandler.ThrowException(XlsErr.ErrInternal);

            for (int i = 0; i < source.Count; i++)
            {
                T1 newRow = CreateRow();
                newRow.CopyFrom(source[i], linkInfo);
                Rows.Add(newRow);
            }

        }

        internal void WriteRange(IBinaryWriter writer, RecordWriteContext context, TXlsCellRange range)
        {
            if (range == null)
            {
                WriteAllRows(writer, context);
                return;
            }

            WriteRowsInRange(writer, context, range);
        }

        private void WriteAllRows(IBinaryWriter writer, RecordWriteContext context)
        {
            for (int i = Count, row = 0; row < i; row++)
            {
                T1 vcell = this[row];
                vcell.WriteRecords(writer, context, row);
            }
        }

        private void WriteRowsInRange(IBinaryWriter writer, RecordWriteContext context, TXlsCellRange range)
        {
            for (int i = Count, row = 0; row < i; row++)
            {
                T1 vcell = this[row];
                vcell.WriteCells(writer, context, row, range);
            }
        }

        internal long GetTotalSize(TXlsCellRange range)
        {
            if (range == null)
            {
                return GetAllTotalSize();
            }

            return GetTotalSizeInRange(range);
        }

        private long GetAllTotalSize()
        {
            long res = 0;
            for (int i = Count, h = 0; h < i; h++)
            {
                T1 vcell = this[h];
                res += vcell.TotalRecordSize();
            }

            return res;
        }

        private long GetTotalSizeInRange(TXlsCellRange range)
        {
            long res = 0;
            // Rows are limited here because GetSizeInRange checks only columns.
            for (int i = range.Top; i <= Math.Min(range.Bottom, Count - 1); i++)
            {
                T1 vcell = this[i];
                res += vcell.GetSizeInRange(range);
            }

            return res;
        }

        internal long GetSize()
        {
            long res = 0;
            for (int i = Count, h = 0; h < i; h++)
            {
                T1 vcell = this[h];
                res += vcell.TotalDataSize();
            }

            return res;
        }

        /// <summary>
        /// Moves cells in columns firstCol to lastCol up by offset rows, for each row from
        /// firstRowToMove + offset on. Rows are taken top-down, so each target row's band has
        /// already been emptied, by the delete or by moving its own cells up, before cells arrive.
        /// Moved cells are detached with RemoveCellAt because the same object is reinserted; if the
        /// target still has a cell at that column, the incoming one is removed and released
        /// instead.
        /// </summary>
        private void ShiftDeletedRows(int firstRowToMove, int firstCol, int lastCol, int offset)
        {
            for (int i = Count, h = firstRowToMove + offset; h < i; h++)
            {
                T1 vcellNew = this[h];
                for (int k = vcellNew.Count - 1; k >= 0; k--)
                {
                    T0 vitem = vcellNew[k];
                    if (vitem.Column >= firstCol && vitem.Column <= lastCol)
                    {
                        int vidx = 0;
                        T1 row = this[h - offset];
                        if (!row.Find(vitem.Column, ref vidx))
                        {
                            vcellNew.RemoveCellAt(k);
                            this[h - offset].InsertAt(vidx, vitem);
                        }
                        else
                        {
                            vcellNew.RemoveAt(k);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After InsertRow has pushed whole rows down by offset, returns cells outside firstCol to
        /// lastCol to their old rows so only the destination columns are displaced. Example:
        /// inserting 2 rows in columns 3 to 4 at row 10 pushes everything from row 10 down; cells
        /// of other columns now in row 12 go back to row 10, and so on. Whole-width inserts return
        /// at once.
        /// </summary>
        private void ShiftInsertedRows(int firstRowToMove, int firstCol, int lastCol, int offset)
        {
            if (firstCol <= 0 && lastCol >= FlxConsts.Max_Columns) return;

            for (int i = Count, h = firstRowToMove + offset; h < i; h++)
            {
                T1 vcellNew = this[h];
                T1 row = this[h - offset];
                row.PrepareFrom(vcellNew);
                for (int k = vcellNew.Count - 1; k >= 0; k--)
                {
                    T0 vitem = vcellNew[k];
                    if (vitem.Column < firstCol || vitem.Column > lastCol)
                    {
                        int vidx = 0;
                        if (!row.Find(vitem.Column, ref vidx))
                        {
                            vcellNew.RemoveCellAt(k);
                            row.InsertAt(vidx, vitem);
                        }
                        else
                        {
                            vcellNew.RemoveAt(k);
                        }
                    }
                }
            }

            // Trims trailing rows left without cells by the moves.
            while (Count > 0)
            {
                T1 row = this[Count - 1];
                if (!row.HasCells()) RemoveAt(Count - 1); else break;
            }
        }

        /// <summary>
        /// For rows &gt; 0, each of the rows copies inserts one new row per source row, holding
        /// clones of the range's cells; for cols &gt; 0, each copy clones cells column by column
        /// into existing rows. copyMode filters what is copied. AdjustReferences runs first with
        /// the positive counts, so column copies find source cells already shifted right.
        /// </summary>
        internal virtual void InsertAndCopyRange(TXlsCellRange range, TFlxInsertMode shiftMode, int destRow, int destCol, int rows, int cols, TRangeCopyMode copyMode, ObjectLinkInfo linkInfo)
        {
            TXlsCellRange destRange = range.GetMovedRange(destRow, destCol, shiftMode);
            AdjustReferences(destRange, rows, cols, linkInfo);

            if (rows > 0)
            {
                // destShift is the next insertion row; srcShift tracks how far source rows have
                // been pushed down by rows inserted above them.
                int destShift = destRow;
                int srcShift = 0;
                bool wholeRow = range.Left <= 0 && range.Right >= FlxConsts.Max_Columns;
                for (int row = 1; row <= rows; row++)
                {
                    for (int r = range.Top; r <= range.Bottom; r++)
                    {
                        // Past the end of the sheet there is no source row and nothing to push, so
                        // the rest of the block is skipped by advancing destShift, and srcShift
                        // too unless the source lies above destRow.
                        if (r + srcShift >= Count && destShift >= Count)
                        {
                            int missingRows = range.Bottom - r + 1;
                            destShift += missingRows;
                            if (range.Top < destRow) break; //no need to add rows that will be overwritten.
                            srcShift += missingRows;
                            break;
                        }

                        T1 newRecords = CreateRow();
                        if (r + srcShift < Count && copyMode != TRangeCopyMode.None)
                        {
                            T1 ls = this[r + srcShift];
                            newRecords.CopyFrom(ls, linkInfo, wholeRow);

                            for (int i = 0; i < ls.Count; i++)
                            {
                                // OnlyFormulas modes skip non-formula cells; Formats keeps only a
                                // CellRecord's format as a BlankCell at the same column; other
                                // modes clone the cell.
                                if (copyMode == TRangeCopyMode.OnlyFormulas || copyMode == TRangeCopyMode.OnlyFormulasAndNoObjects) if (!ls[i].IsFormula()) continue;
                                if (ls[i].Column >= range.Left && ls[i].Column <= range.Right)
                                {
                                    CellRecord xf;
                                    T0 cell;
                                    if (copyMode == TRangeCopyMode.Formats && ls[i] is CellRecord)
                                    {
                                        xf = ls[i] as CellRecord;
                                        cell = (T0)(object)new BlankCell(xf.Column, xf.ActualXfInCells);
                                    }
                                    else
                                        cell = (T0)BiffRecord.Clone(ls[i], linkInfo);

                                    // When the source is at or below destRow and the cell's column
                                    // lies in destRange, the row shift given to OffsetColumn also
                                    // subtracts all inserted rows (rows × RowCount); the column
                                    // shift takes the cell from range.Left to destCol.
                                    int nrows = 0;
                                    if (range.Top >= destRow && destRange.HasCol(cell.Column))
                                    {
                                        nrows = rows * range.RowCount;
                                    }
                                    cell.OffsetColumn(range, r + srcShift, destShift - (r + nrows), destCol - range.Left, linkInfo);
                                    newRecords.Add(cell);
                                }
                            }
                        }

                        // An empty copy is still inserted inside the sheet so rows below move down
                        // by the full block; past the end it is dropped. Padding makes destShift a
                        // valid InsertRow index.
                        if (newRecords.HasCells() || destShift < Count)
                        {

                            for (int i = Count; i < destShift; i++)
                            {

                                Add(CreateRow());
                            }


                            InsertRow(destShift, newRecords);
                        }


                        destShift += 1;
                        // Only a source at or below the insertion point is pushed down by the row
                        // just inserted.
                        if (range.Top >= destRow) srcShift++;
                    }
                }

                if (rows != 0 && !wholeRow)
                {
                    ShiftInsertedRows(destRow, destCol, destCol + range.ColCount - 1, rows * range.RowCount);
                }
            }




            if (cols > 0)
            {

                int shiftRight = 0;
                // This matches the shift AdjustReferences applied through AdjustCellsFrom to cells
                // at or after the destination's left column, so a source at or right of destCol is
                // looked up shiftRight further on.
                if (range.Left >= destCol)
                {
                    shiftRight = cols * range.ColCount;

                }

                int oldRowCount = Count;
                int maxSrcRowToCopy = Math.Min(oldRowCount, range.Bottom + 1);
                for (int i = 1; i <= cols; i++)
                {

                    for (int c = range.Left; c <= range.Right; c++)
                    {
                        for (int r = range.Top; r < maxSrcRowToCopy; r++)
                        {
                            int idx = 0;
                            if (copyMode != TRangeCopyMode.None)
                            {
                                T1 ls = this[r];
                                if (ls.Find(c + shiftRight, ref idx))
                                {
                                    CellRecord xf;
                                    T0 cell;
                                    // continue moves to the next source row, leaving non-formula
                                    // cells uncopied.
                                    if (copyMode == TRangeCopyMode.OnlyFormulas || copyMode == TRangeCopyMode.OnlyFormulasAndNoObjects) { cell = ls[idx]; if (!cell.IsFormula()) continue; }
                                    if (copyMode == TRangeCopyMode.Formats && ls[idx] is CellRecord)
                                    {
                                        xf = ls[idx] as CellRecord;
                                        cell = (T0)(object)new BlankCell(xf.Column, xf.ActualXfInCells);
                                    }
                                    else
                                        cell = (T0)BiffRecord.Clone(ls[idx], linkInfo);

                                    // The clone moves from column c + shiftRight to destCol and
                                    // down by destRow - range.Top; its target row is padded into
                                    // existence if needed and the cell goes in at Find's insertion
                                    // index.
                                    cell.OffsetColumn(range, r, destRow - range.Top, destCol - (c + shiftRight), linkInfo);

                                    int newIdx = 0;
                                    if (r + destRow - range.Top >= Count) for (int k = Count; k <= r + destRow - range.Top; k++) Rows.Add(CreateRow());
                                    this[r + destRow - range.Top].Find(cell.Column, ref newIdx);
                                    this[r + destRow - range.Top].InsertAt(newIdx, cell);
                                }
                            }
                        }
                        // Each source column advances destCol, so copy i starts at the original
                        // destCol + (i - 1) × ColCount.
                        destCol += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Whole-width row deletes remove the row entries so later rows move up; partial ones clear
        /// the band's cells, and after AdjustReferences runs with negative counts, ShiftDeletedRows
        /// pulls the cells below up, which needs the band already empty. Column deletes remove the
        /// range's cells and rely on AdjustReferences to move later cells left.
        /// </summary>
        internal void DeleteRange(TXlsCellRange range, int deleteRows, int deleteCols, ObjectLinkInfo linkInfo)
        {
            if (deleteRows > 0)
            {
                // ncount is one past the last deleted row, clamped to Count: Top 4, deleteRows 2
                // and height 3 give 10.
                int ncount = range.Top + deleteRows * range.RowCount;
                if (ncount > Count) ncount = Count;

                if (range.Left <= 0 && range.Right >= FlxConsts.Max_Columns)
                {

                    // OnRowsDeleted runs before any row is removed; rows go bottom-up so indexes
                    // below i stay valid.
                    OnRowsDeleted(range.Top, deleteRows);


                    for (int i = ncount - 1; i >= range.Top; i--)
                    {
                        T1 ls = this[i];
                        ls.ReleaseCells();
                        RemoveAt(i);
                    }
                }
                else
                {
                    for (int i = ncount - 1; i >= range.Top; i--)
                    {
                        T1 ls = this[i];
                        for (int j = ls.Count - 1; j >= 0; j--)
                        {
                            if (range.HasCol(ls[j].Column)) ls.RemoveAt(j);
                        }
                    }
                }
            }

            if (deleteCols > 0)
            {
                int idx = 0;
                for (int i = range.Top; i <= range.Bottom; i++)
                {
                    if (i >= Count) break;
                    T1 ls = this[i];
                    // idx is the first cell at or after range.Left; removing at j brings the next
                    // cell to j, and since cells are in column order the loop stops at the first
                    // cell past idx outside the range.
                    ls.Find(range.Left, ref idx);
                    for (int j = idx; j < ls.Count;)
                    {
                        if (range.HasCol(ls[j].Column)) ls.RemoveAt(j);
                        else
                        {
                            if (j > idx) break;
                            j++;
                        }
                    }
                }
            }

            AdjustReferences(range, -deleteRows, -deleteCols, linkInfo);
            if (deleteRows > 0)
            {
                if (range.Left > 0 || range.Right < FlxConsts.Max_Columns) ShiftDeletedRows(range.Top, range.Left, range.Right, deleteRows * range.RowCount);
            }

        }

        internal virtual void OnRowsDeleted(int topRow, int numberOfRowsToDelete)
        {
        }

        internal void RemoveCellsInRange(TXlsCellRange range)
        {
            int ncount = range.Bottom + 1;
            if (ncount > Count) ncount = Count;
            for (int i = ncount - 1; i >= range.Top; i--)
            {
                T1 ls = this[i];
                for (int j = ls.Count - 1; j >= 0; j--)
                {
                    if (range.HasCol(ls[j].Column)) ls.RemoveAt(j);
                }
            }
        }

        /// <summary>
        /// Blank cells carry only a format, so they are removed; other CellRecords fall back to XF
        /// 0.
        /// </summary>
        internal void ClearFormatsInRange(TXlsCellRange range)
        {
            int ncount = range.Bottom + 1;
            if (ncount > Count) ncount = Count;
            for (int i = ncount - 1; i >= range.Top; i--)
            {
                T1 ls = this[i];
                for (int j = ls.Count - 1; j >= 0; j--)
                {
                    if (range.HasCol(ls[j].Column))
                    {
                        T0 pitem = ls[j];
                        if (pitem is BlankCell) ls.RemoveAt(j);
                        else
                        {
                            CellRecord record = pitem as CellRecord;
                            if (record != null) record.ActualXfInCells = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the range's cells so its top-left lands at destRow/destCol, overwriting what was
        /// there. A whole-width move to column 0 moves row objects; otherwise cells in the range's
        /// columns are detached from each source row, renumbered by destCol - range.Left and placed
        /// in the target row. OnRangeMoved runs afterwards.
        /// </summary>
        internal void MoveRange(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo linkInfo)
        {
            // Moving down walks from the bottom row upward and moving up walks top-down, so an
            // overlapping source row is read before the destination overwrites it; row only counts
            // iterations.
            bool towardEnd = destRow > range.Top; //Moving to the bottom.
            int first = (towardEnd ? range.Bottom : range.Top);
            int last = (towardEnd ? -1 : +1);

            int offset = destRow - range.Top;

            TXlsCellRange destRange = range.Offset(destRow, destCol);

            if (range.Left <= 0 && range.Right >= FlxConsts.Max_Columns && destCol == 0)
            {
                for (int row = range.Bottom; row >= range.Top; row--)
                {
                    T1 ls = null;
                    if (first < Count && first >= 0)
                    {
                        ls = this[first];
                    }

                    // The target row is cleared, which releases its cells, and replaced by the
                    // source row object, or by an empty row when the source lies beyond the sheet;
                    // an existing source slot then gets a fresh empty row.
                    if (first + offset < Count && first + offset >= 0)
                    {

                        T1 ls2 = this[first + offset];
                        ls2.Clear();
                        if (ls == null) Rows[first + offset] = CreateRow();
                        else Rows[first + offset] = ls;
                    }
                    else
                    {
                        if (ls != null) PadAndAddRow(ls, first + offset);
                    }
                    if (ls != null) Rows[first] = CreateRow();

                    first += last;
                }
            }
            else
            {
                for (int row = range.Bottom; row >= range.Top; row--)
                {
                    T1 ls = null;
                    if (first < Count && first >= 0)
                    {
                        ls = this[first];
                    }

                    T1 ls2 = null;
                    if (first + offset < Count && first + offset >= 0)
                    {
                        ls2 = this[first + offset];
                    }
                    else
                    {
                        if (ls != null) { ls2 = CreateRow(); PadAndAddRow(ls2, first + offset); }
                    }

                    // Destination cells are removed unless they belong to the source range in the
                    // same row, since those are moved themselves below.
                    if (ls2 != null)
                        for (int i = ls2.Count - 1; i >= 0; i--)
                        {
                            if (destRange.HasCol(ls2[i].Column))
                            {
                                bool curRange = (range.HasCol(ls2[i].Column)) && (range.HasRow(first + offset));
                                if (!curRange) ls2.RemoveAt(i);
                            }
                        }

                    if (ls != null)
                    {
                        // Cells are renumbered and detached without release because the same
                        // objects go into ls2; a cell already at the new column is replaced,
                        // otherwise the cell is inserted at Find's index.
                        T0[] moving = new T0[ls.Count]; int j = 0;
                        for (int k = ls.Count - 1; k >= 0; k--)
                        {
                            if (range.HasCol(ls[k].Column))
                            {
                                moving[j] = ls[k];
                                moving[j].Column += destCol - range.Left;
                                j++;
                                ls.RemoveCellAt(k);
                            }
                        }

                        for (int k = 0; k < j; k++)
                        {
                            int idx = -1;
                            if (ls2.Find(moving[k].Column, ref idx))
                            {
                                T0 prev = ls2[idx];
                                prev.Release();
                                ls2[idx] = moving[k];
                            }
                            else
                            {
                                ls2.InsertAt(idx, moving[k]);
                            }
                        }
                    }
                    first += last;
                }
            }


            OnRangeMoved(range, destRow, destCol, linkInfo);


        }

        internal virtual void OnRangeMoved(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo linkInfo)
        {
        }

        /// <summary>
        /// Only column changes are handled: for rows range.Top to the smaller of range.Bottom and
        /// the last row, AdjustCellsFrom moves cells at or after range.Left by deleteCols ×
        /// ColCount. Deleting columns 4 to 5 once (ColCount 2, deleteCols -1) moves a cell at
        /// column 7 to 5.
        /// </summary>
        internal virtual void AdjustReferences(TXlsCellRange range, int deleteRows, int deleteCols, ObjectLinkInfo linkInfo)
        {
            if (linkInfo.ObjectId < 0 || linkInfo.FirstIndex != linkInfo.ObjectId)
                return;



            if (deleteCols != 0)
            {
                for (int i = Math.Min(Count - 1, range.Bottom), h = range.Top; h <= i; h++)
                {
                    T1 vvcell = this[h];
                    vvcell.AdjustCellsFrom(h, range, deleteCols, linkInfo);
                }
            }






        }
    }
}
