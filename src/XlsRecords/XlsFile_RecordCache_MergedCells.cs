/*
 * Keeps a sheet's merged-cell rectangles as a list, reads them from a record chain and writes them
 * back in fixed-size blocks, and reshapes them when cells are inserted, shifted, moved, copied or
 * deleted. MergedCellList holds the rectangles and does all the geometry; MergeCellsRecord wraps
 * one such list, built with blocks of 513 entries and with overlap joining off, and adds lookup,
 * merge and unmerge. Whole-list writing depends on GetBlockCount, GetBlockRecordSize and
 * WriteBlock splitting the entries into the same blocks. Range writing also depends on
 * CountIntersecting and FindNextContained applying the same containment test. The edit methods
 * walk the list from the end and append split-off pieces at the end, so an index being processed
 * stays valid and new pieces are not visited again in the same loop.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Render;
using System.Drawing.Imaging;
using FlexCel.XlsAdapter;
using FlexCel.Pdf;

namespace XlsRecords
{
    internal class MergedCellList
    {
        /// <summary>
        /// Extra bytes per block, added both in GetRecordSize and in GetBlockRecordSize.
        /// </summary>
        private int indexSize;
        /// <summary>
        /// Most entries one block may hold; GetBlockCount divides by it, so it must be positive.
        /// </summary>
        internal int BlockSize;
        /// <summary>
        /// When true, AddMergedRange joins a new rectangle into an aligned overlapping one. When
        /// false, the edit methods drop pieces that shrink to a single cell.
        /// </summary>
        internal bool MergeOverlaps = true;
        /// <summary>
        /// Passed to CellRangeAddress.ReadFromBytes and ToBytes to pick the entry encoding.
        /// </summary>
        internal bool IsBiff8;
        /// <summary>
        /// The rectangles in list order. TryGetMergedCell returns the first hit in this order, and
        /// blocks are written in this order.
        /// </summary>
        protected List<CellRangeAddress> Ranges;

        internal MergedCellList(int blockSize, int indexSize, bool mergeOverlaps, bool isBiff8)
        {
            this.BlockSize = blockSize;
            this.indexSize = indexSize;
            this.Ranges = new List<CellRangeAddress>();
            this.MergeOverlaps = mergeOverlaps;
            this.IsBiff8 = isBiff8;
        }

        internal int IndexSize
        {
            get
            {
                return this.indexSize;
            }
            set
            {
                this.indexSize = value;
            }
        }

        /// <summary>
        /// Appends as is, with no overlap or duplicate check.
        /// </summary>
        internal void AddRange(CellRangeAddress range)
        {
            this.Ranges.Add(range);
        }

        /// <summary>
        /// Scans from the newest entry. If one has the same columns and overlapping rows, or the
        /// same rows and overlapping columns, it is widened to the union and nothing is appended.
        /// Example: existing rows 2–5, cols 1–3, new rows 4–8, cols 1–3 gives existing rows 2–8. A
        /// new rows 7–8 only touches 2–5 and does not overlap it, so it is appended on its own.
        /// </summary>
        internal void AddMergedRange(CellRangeAddress range)
        {
            if (this.MergeOverlaps)
            {
                for (int i = this.Count - 1; i >= 0; i--)
                {
                    CellRangeAddress existing = this.Ranges[i];
                    // Only rectangles lying in one column band can be joined, so the union stays a
                    // rectangle.
                    if (existing.FirstCol == range.FirstCol && existing.LastCol == range.LastCol)
                    {
                        if (existing.LastRow >= range.FirstRow && existing.FirstRow <= range.LastRow)
                        {
                            existing.FirstRow = Math.Min(existing.FirstRow, range.FirstRow);
                            existing.LastRow = Math.Max(existing.LastRow, range.LastRow);
                            return;
                        }
                    }
                    else if (existing.FirstRow == range.FirstRow && existing.LastRow == range.LastRow && existing.LastCol >= range.FirstCol && existing.FirstCol <= range.LastCol)
                    {
                        existing.FirstCol = Math.Min(existing.FirstCol, range.FirstCol);
                        existing.LastCol = Math.Max(existing.LastCol, range.LastCol);
                        return;
                    }
                }
            }
            // Reached when MergeOverlaps is off or no aligned overlap was found.
            this.Ranges.Add(range);
        }

        internal CellRangeAddress this[int index]
        {
            get
            {
                return this.Ranges[index];
            }
            set
            {
                this.Ranges[index] = value;
            }
        }

        internal int Count
        {
            get
            {
                return this.Ranges.Count;
            }
        }

        internal virtual void Clear()
        {
            this.Ranges.Clear();
        }

        internal void RemoveAt(int index)
        {
            this.Ranges.RemoveAt(index);
        }

        /// <summary>
        /// Reads a 2-byte entry count and then that many fixed-length entries. Each read goes
        /// through CopyRecordChain, which takes current and position by ref and is given the
        /// updated values on the next read. Entries are appended to whatever the list already
        /// holds.
        /// </summary>
        internal void ReadRecord(BiffRecord2 record, int offset)
        {
            int position = offset;
            BiffRecord2 current = record;

            byte[] countBytes = new byte[2];
            ByteBufferHelper.CopyRecordChain(ref current, ref position, countBytes);

            byte[] data = new byte[CellRangeAddress.Length];
            // The count is decoded again on each pass but comes from the same two bytes, so it is
            // at most 65535.
            for (int i = 0; i < BitConverter.ToUInt16(countBytes, 0); i++)
            {
                CellRangeAddress range = new CellRangeAddress();
                ByteBufferHelper.CopyRecordChain(ref current, ref position, data);
                range.ReadFromBytes(data, this.IsBiff8);
                this.AddRange(range);
            }
        }

        /// <summary>
        /// Writes one block: a 16-bit entry count followed by the entries. The block holds
        /// BlockSize entries, or fewer for the last block. Example: with BlockSize 513 and 1100
        /// entries, blocks 0 and 1 hold 513 each and block 2 holds 1100 - 1026 = 74.
        /// </summary>
        internal void WriteBlock(IBinaryWriter writer, RecordWriteContext context, int block)
        {
            int blockSize = this.BlockSize;
            ushort blockCount = 0;
            if ((block + 1) * blockSize > this.Count)
            {
                blockCount = (ushort)(this.Count - block * blockSize);
            }
            else
            {
                blockCount = (ushort)blockSize;
            }
            writer.WriteUInt16(blockCount);
            for (int i = block * blockSize; i < block * blockSize + blockCount; i++)
            {
                writer.Write(this[i].ToBytes(this.IsBiff8), CellRangeAddress.Length);
            }
        }

        /// <summary>
        /// Returns the first index after start whose rectangle lies wholly inside range, or -1.
        /// Passing -1 as start searches from index 0. The test must stay identical to the one in
        /// CountIntersecting.
        /// </summary>
        private int FindNextContained(TXlsCellRange range, int start)
        {
            for (int i = start + 1; i < this.Count; i++)
            {
                if (range.Top <= this[i].FirstRow && range.Bottom >= this[i].LastRow && range.Left <= this[i].FirstCol && range.Right >= this[i].LastCol)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Writes block number block of only those entries lying wholly inside range. total must be
        /// the CountIntersecting result for the same range, or the loop would index with -1 once
        /// the matches run out.
        /// </summary>
        internal void WriteBlockRange(IBinaryWriter writer, RecordWriteContext context, int block, int total, TXlsCellRange range)
        {
            int blockSize = this.BlockSize;
            ushort blockCount = 0;
            if ((block + 1) * blockSize > total)
            {
                blockCount = (ushort)(total - block * blockSize);
            }
            else
            {
                blockCount = (ushort)blockSize;
            }
            writer.WriteUInt16(blockCount);
            // Moves to the first contained entry, then skips the block * blockSize contained
            // entries that earlier blocks already wrote.
            int index = this.FindNextContained(range, -1);
            for (int k = 0; k < block * blockSize; k++)
            {
                index = this.FindNextContained(range, index);
            }
            for (int j = block * blockSize; j < block * blockSize + blockCount; j++)
            {
                writer.Write(this[index].ToBytes(this.IsBiff8), CellRangeAddress.Length);
                // Steps to the next contained entry. After the last written entry this can be -1,
                // but it is not used again.
                index = this.FindNextContained(range, index);
            }
        }

        /// <summary>
        /// Total bytes for count entries. Each block costs 6 + indexSize, which is 4 more than the
        /// 2 + indexSize counted in GetBlockRecordSize. Example: 1100 entries, BlockSize 513 and
        /// indexSize 0 give 3 blocks, so 18 + 1100 * CellRangeAddress.Length.
        /// </summary>
        internal long GetRecordSize(int count)
        {
            return (6 + this.indexSize) * this.GetBlockCount(count) + CellRangeAddress.Length * count;
        }

        /// <summary>
        /// Rounds count / BlockSize up, so 513 gives 1 and 514 gives 2. A count of zero or less
        /// still gives 1; the record methods return before that case is reached.
        /// </summary>
        internal int GetBlockCount(int count)
        {
            int blockSize = this.BlockSize;
            if (count > 0)
            {
                return (count - 1) / blockSize + 1;
            }
            return 1;
        }

        /// <summary>
        /// Size of one block's body: the 2-byte count, indexSize, and that block's share of total
        /// entries, split the same way as in WriteBlock.
        /// </summary>
        internal int GetBlockRecordSize(int block, int total)
        {
            int blockSize = this.BlockSize;
            int blockCount = 0;
            if ((block + 1) * blockSize > total)
            {
                blockCount = total - block * blockSize;
            }
            else
            {
                blockCount = blockSize;
            }
            return 2 + this.indexSize + blockCount * CellRangeAddress.Length;
        }

        /// <summary>
        /// Counts the entries wholly inside range, not merely touching it. WriteBlockRange uses
        /// this count as its total.
        /// </summary>
        internal int CountIntersecting(TXlsCellRange range)
        {
            int result = 0;
            for (int i = 0; i < this.Count; i++)
            {
                if (range.Top <= this[i].FirstRow && range.Bottom >= this[i].LastRow && range.Left <= this[i].FirstCol && range.Right >= this[i].LastCol)
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Deep-copies every entry of source onto the end of this list. A null source does nothing.
        /// </summary>
        internal void Append(MergedCellList source)
        {
            // A list that shares its backing List with source would grow source.Count while being
            // read from it, so that case raises an internal error.
            if (source != null && source.Ranges == this.Ranges)
            {
                ErrorHandler.ThrowException(XlsErr.ErrInternal, new object[0]);
            }
            if (source != null)
            {
                this.Ranges.Capacity += source.Count;
                for (int i = 0; i < source.Count; i++)
                {
                    CellRangeAddress copy = (CellRangeAddress)source[i].Clone();
                    this.Ranges.Add(copy);
                }
            }
        }

        /// <summary>
        /// Shifts the row ends that lie at or below range.Top by count * range.RowCount.
        /// ClampOffset is given Max_Rows and a floor: range.Top for FirstRow and FirstRow - 1 for
        /// LastRow. A rectangle whose rows are all removed can therefore end with LastRow below
        /// FirstRow.
        /// </summary>
        private static bool OffsetRows(CellRangeAddress cell, TXlsCellRange range, int count)
        {
            if (cell.FirstRow >= range.Top)
            {
                cell.FirstRow = ByteBufferHelper.ClampOffset(cell.FirstRow, count * range.RowCount, FlxConsts.Max_Rows, range.Top);
            }
            if (cell.LastRow >= range.Top)
            {
                cell.LastRow = ByteBufferHelper.ClampOffset(cell.LastRow, count * range.RowCount, FlxConsts.Max_Rows, cell.FirstRow - 1);
            }
            // False means the rectangle no longer covers any row, and the caller removes it.
            return cell.LastRow >= cell.FirstRow;
        }

        /// <summary>
        /// Cuts cell after column col. cell keeps columns up to col and a copy holding col + 1
        /// onward is appended at the end of the list. The other three Split helpers cut the same
        /// way at their edge.
        /// </summary>
        private void SplitAfterColumn(CellRangeAddress cell, int col)
        {
            CellRangeAddress part = (CellRangeAddress)cell.Clone();
            part.FirstCol = col + 1;
            cell.LastCol = col;
            this.AddRange(part);
        }

        private void SplitBeforeColumn(CellRangeAddress cell, int col)
        {
            CellRangeAddress part = (CellRangeAddress)cell.Clone();
            part.LastCol = col - 1;
            cell.FirstCol = col;
            this.AddRange(part);
        }

        private static bool OffsetColumns(CellRangeAddress cell, TXlsCellRange range, int count)
        {
            if (cell.FirstCol >= range.Left)
            {
                cell.FirstCol = ByteBufferHelper.ClampOffset(cell.FirstCol, count * range.ColCount, FlxConsts.Max_Columns, range.Left);
            }
            if (cell.LastCol >= range.Left)
            {
                cell.LastCol = ByteBufferHelper.ClampOffset(cell.LastCol, count * range.ColCount, FlxConsts.Max_Columns, cell.FirstCol - 1);
            }
            return cell.LastCol >= cell.FirstCol;
        }

        private void SplitAfterRow(CellRangeAddress cell, int row)
        {
            CellRangeAddress part = (CellRangeAddress)cell.Clone();
            part.FirstRow = row + 1;
            cell.LastRow = row;
            this.AddRange(part);
        }

        private void SplitBeforeRow(CellRangeAddress cell, int row)
        {
            CellRangeAddress part = (CellRangeAddress)cell.Clone();
            part.LastRow = row - 1;
            cell.FirstRow = row;
            this.AddRange(part);
        }

        /// <summary>
        /// Used when MergeOverlaps is off, so a piece that has shrunk to one cell does not stay as
        /// a merge.
        /// </summary>
        private void RemoveIfSingleCell(int index)
        {
            if (this[index].IsOneCell)
            {
                this.RemoveAt(index);
            }
        }

        /// <summary>
        /// Trims entry index to the parts inside range, on the right, bottom, left and top in that
        /// order, and appends each trimmed-off part. Because every piece goes to the end, index
        /// stays valid even when a single-cell piece is removed straight after its split. The first
        /// cut keeps the full height, so the later pieces come out narrower.
        /// </summary>
        private void SplitOutside(int index, TXlsCellRange range)
        {
            // Marks the entry as processed for MoveInside's second pass.
            this[index].IsNormalized = true;
            if (this[index].LastCol > range.Right)
            {
                this.SplitAfterColumn(this[index], range.Right);
                if (!this.MergeOverlaps)
                {
                    this.RemoveIfSingleCell(this.Count - 1);
                }
            }
            if (this[index].LastRow > range.Bottom)
            {
                this.SplitAfterRow(this[index], range.Bottom);
                if (!this.MergeOverlaps)
                {
                    this.RemoveIfSingleCell(this.Count - 1);
                }
            }
            if (this[index].FirstCol < range.Left)
            {
                this.SplitBeforeColumn(this[index], range.Left);
                if (!this.MergeOverlaps)
                {
                    this.RemoveIfSingleCell(this.Count - 1);
                }
            }
            if (this[index].FirstRow < range.Top)
            {
                this.SplitBeforeRow(this[index], range.Top);
                if (!this.MergeOverlaps)
                {
                    this.RemoveIfSingleCell(this.Count - 1);
                }
            }
        }

        /// <summary>
        /// With move true, every rectangle overlapping range is clipped to it and moved by (destRow
        /// - range.Top, destCol - range.Left). Example: range rows 5–9, cols 2–4, and dest (20, 2)
        /// take a merge at rows 6–7, cols 2–3 to rows 21–22. With move false, rectangles still
        /// unmarked that overlap range lose their inside part and keep only the outside pieces.
        /// </summary>
        private void MoveInside(TXlsCellRange range, int destRow, int destCol, bool move)
        {
            for (int i = this.Count - 1; i >= 0; i--)
            {
                // The moving pass first clears the mark on every entry it visits. SplitOutside
                // then sets the mark again on the entries that were moved.
                if (move)
                {
                    this[i].IsNormalized = false;
                }
                else if (this[i].IsNormalized)
                {
                    continue;
                }
                // Overlap test: the rectangle shares at least one row and one column with range.
                if (this[i].LastRow >= range.Top && this[i].FirstRow <= range.Bottom && this[i].LastCol >= range.Left && this[i].FirstCol <= range.Right)
                {
                    this.SplitOutside(i, range);
                    if (move)
                    {
                        this[i].FirstRow += destRow - range.Top;
                        this[i].LastRow += destRow - range.Top;
                        this[i].FirstCol += destCol - range.Left;
                        this[i].LastCol += destCol - range.Left;
                    }
                    else
                    {
                        // Removes the inside part in the clearing pass. The pieces SplitOutside
                        // appended outside range stay.
                        this.RemoveAt(i);
                        continue;
                    }
                    if (!this.MergeOverlaps)
                    {
                        this.RemoveIfSingleCell(i);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless links.FirstIndex equals links.ObjectId. The first pass moves the
        /// merges, and the second pass over range.Offset(destRow, destCol) clears merges there that
        /// the first pass did not mark.
        /// </summary>
        internal void InsertCells(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo links)
        {
            if (links.FirstIndex != links.ObjectId)
            {
                return;
            }
            this.MoveInside(range, destRow, destCol, true);
            this.MoveInside(range.Offset(destRow, destCol), 0, 0, false);
        }

        /// <summary>
        /// Shifts rows, then columns, for rectangles at or past range's top or left edge. Each
        /// rectangle is first cut at range's column span (or row span), so only the part inside
        /// that band moves. Example: for range rows 10–12 and rowCount 2, the shift is 6 rows.
        /// Merge rows 11–14 becomes 17–20, and merge rows 8–11 keeps row 8 and stretches to 17,
        /// since only ends at row 10 or below move.
        /// </summary>
        internal void AdjustForShift(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
        {
            for (int i = this.Count - 1; i >= 0; i--)
            {
                if (rowCount != 0)
                {
                    // Rectangles wholly above the range are not touched by a row shift.
                    if (this[i].LastRow < range.Top)
                    {
                        continue;
                    }
                    // Both columns are inside the band, so the whole rectangle shifts.
                    if (range.HasCol(this[i].FirstCol) && range.HasCol(this[i].LastCol))
                    {
                        if (!MergedCellList.OffsetRows(this[i], range, rowCount))
                        {
                            this.RemoveAt(i);
                        }
                        else if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(i);
                        }
                    }
                    else if (range.HasCol(this[i].FirstCol))
                    {
                        // Only the left edge is in the band. The piece right of range.Right is
                        // appended unshifted, and this[i], now inside the band, is shifted.
                        this.SplitAfterColumn(this[i], range.Right);
                        if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(this.Count - 1);
                        }
                        if (!MergedCellList.OffsetRows(this[i], range, rowCount))
                        {
                            this.RemoveAt(i);
                        }
                        else if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(i);
                        }
                    }
                    else if (range.HasCol(this[i].LastCol))
                    {
                        // Only the right edge is in the band. this[i] keeps the unshifted part
                        // left of range.Left, and the appended piece, the last entry, is the part
                        // that shifts.
                        this.SplitAfterColumn(this[i], range.Left - 1);
                        if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(i);
                        }
                        // The appended piece is still the last entry even if the line above
                        // removed entry i.
                        if (!MergedCellList.OffsetRows(this[this.Count - 1], range, rowCount))
                        {
                            this.RemoveAt(this.Count - 1);
                        }
                        else if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(this.Count - 1);
                        }
                    }
                    else if (this[i].FirstCol < range.Left && this[i].LastCol > range.Right)
                    {
                        // The rectangle sticks out on both sides. The right part is cut off first,
                        // then this[i] is cut at range.Left - 1, leaving the middle as the last
                        // entry, and only the middle shifts.
                        this.SplitAfterColumn(this[i], range.Right);
                        if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(this.Count - 1);
                        }
                        this.SplitAfterColumn(this[i], range.Left - 1);
                        if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(i);
                        }
                        if (!MergedCellList.OffsetRows(this[this.Count - 1], range, rowCount))
                        {
                            this.RemoveAt(this.Count - 1);
                        }
                        else if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(this.Count - 1);
                        }
                    }
                }
                // The row step may have removed entry i, so the index is checked again. Column
                // shifting mirrors the row logic using rows as the band.
                if (colCount != 0 && i < this.Count && this[i].LastCol >= range.Left)
                {
                    if (range.HasRow(this[i].FirstRow) && range.HasRow(this[i].LastRow))
                    {
                        if (!MergedCellList.OffsetColumns(this[i], range, colCount))
                        {
                            this.RemoveAt(i);
                        }
                        else if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(i);
                        }
                    }
                    else if (range.HasRow(this[i].FirstRow))
                    {
                        this.SplitAfterRow(this[i], range.Bottom);
                        if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(this.Count - 1);
                        }
                        if (!MergedCellList.OffsetColumns(this[i], range, colCount))
                        {
                            this.RemoveAt(i);
                        }
                        else if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(i);
                        }
                    }
                    else if (range.HasRow(this[i].LastRow))
                    {
                        this.SplitAfterRow(this[i], range.Top - 1);
                        if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(i);
                        }
                        if (!MergedCellList.OffsetColumns(this[this.Count - 1], range, colCount))
                        {
                            this.RemoveAt(this.Count - 1);
                        }
                        else if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(this.Count - 1);
                        }
                    }
                    else if (this[i].FirstRow < range.Top && this[i].LastRow > range.Bottom)
                    {
                        this.SplitAfterRow(this[i], range.Bottom);
                        if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(this.Count - 1);
                        }
                        this.SplitAfterRow(this[i], range.Top - 1);
                        if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(i);
                        }
                        if (!MergedCellList.OffsetColumns(this[this.Count - 1], range, colCount))
                        {
                            this.RemoveAt(this.Count - 1);
                        }
                        else if (!this.MergeOverlaps)
                        {
                            this.RemoveIfSingleCell(this.Count - 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every overlapping rectangle keeps only its parts outside range. Example: merge rows 1–5,
        /// col 1 against range row 3, cols 0–9 leaves rows 4–5 and rows 1–2 as two merges.
        /// </summary>
        internal void RemoveRange(TXlsCellRange range)
        {
            for (int i = this.Count - 1; i >= 0; i--)
            {
                if (this[i].LastRow >= range.Top && this[i].FirstRow <= range.Bottom && this[i].LastCol >= range.Left && this[i].FirstCol <= range.Right)
                {
                    // The pieces outside range are appended before entry i, now clipped to range,
                    // is removed.
                    this.SplitOutside(i, range);
                    this.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Adds a copy of cell moved by the gap from range's corner to (destRow, destCol) plus
        /// rowCopy or colCopy whole range heights or widths. AddIntChecked raises the given
        /// too-many error if the result passes the limit. Example: range rows 2–3, destRow 10 and
        /// rowCopy 1 give an offset of 10 - 2 + 2 = 10, so rows 2–3 become rows 12–13.
        /// </summary>
        private void AddCopyOffset(CellRangeAddress cell, TXlsCellRange range, int destRow, int destCol, int rowCopy, int colCopy)
        {
            CellRangeAddress copy = (CellRangeAddress)cell.Clone();
            ByteBufferHelper.AddIntChecked(ref copy.FirstCol, destCol - range.Left + range.ColCount * colCopy, FlxConsts.Max_Columns, XlsErr.ErrTooManyColumns);
            ByteBufferHelper.AddIntChecked(ref copy.LastCol, destCol - range.Left + range.ColCount * colCopy, FlxConsts.Max_Columns, XlsErr.ErrTooManyColumns);
            ByteBufferHelper.AddIntChecked(ref copy.FirstRow, destRow - range.Top + range.RowCount * rowCopy, FlxConsts.Max_Rows, XlsErr.ErrTooManyRows);
            ByteBufferHelper.AddIntChecked(ref copy.LastRow, destRow - range.Top + range.RowCount * rowCopy, FlxConsts.Max_Rows, XlsErr.ErrTooManyRows);
            // Goes through AddMergedRange, so when MergeOverlaps is on the copy may be joined into
            // an aligned neighbour.
            this.AddMergedRange(copy);
        }

        /// <summary>
        /// Builds the merges for the pasted area at (destRow, destCol) from a cell that overlaps
        /// range, and widens the ref bounds to cover each merge added. Columns are mapped relative
        /// to destCol and clipped to range's width. The column step does the same along columns.
        /// </summary>
        private void AddExpanded(CellRangeAddress cell, TXlsCellRange range, int destRow, int destCol, int rowCopies, int colCopies, ref int minRow, ref int maxRow, ref int minCol, ref int maxCol)
        {
            if (rowCopies > 0)
            {
                int rowSpan = range.RowCount * rowCopies;
                // A rectangle covering range's full height becomes one merge over all rowCopies
                // copies. Example: range rows 10–12, cols 2–4, dest (20, 2) and 2 copies: rows
                // 9–13, cols 3–5 become rows 20–25, cols 3–4.
                if (cell.FirstRow <= range.Top && cell.LastRow >= range.Bottom)
                {
                    CellRangeAddress expanded = (CellRangeAddress)cell.Clone();
                    expanded.FirstRow = destRow;
                    expanded.LastRow = destRow + rowSpan - 1;
                    expanded.FirstCol = Math.Max(destCol + expanded.FirstCol - range.Left, destCol);
                    expanded.LastCol = Math.Min(destCol + expanded.LastCol - range.Left, destCol + range.ColCount - 1);
                    this.AddMergedRange(expanded);
                    if (expanded.FirstCol < minCol)
                    {
                        minCol = expanded.FirstCol;
                    }
                    if (expanded.LastCol > maxCol)
                    {
                        maxCol = expanded.LastCol;
                    }
                    if (expanded.FirstRow < minRow)
                    {
                        minRow = expanded.FirstRow;
                    }
                    if (expanded.LastRow > maxRow)
                    {
                        maxRow = expanded.LastRow;
                    }
                }
                else
                {
                    // Otherwise each copy gets its own merge, inset by the rectangle's offsets
                    // from range's top and bottom. In the example above, rows 11–12 map to rows
                    // 21–22 and 24–25.
                    for (int k = 0; k < rowCopies; k++)
                    {
                        CellRangeAddress copy = (CellRangeAddress)cell.Clone();
                        copy.FirstRow = destRow + range.RowCount * k;
                        if (cell.FirstRow > range.Top)
                        {
                            copy.FirstRow += cell.FirstRow - range.Top;
                        }
                        copy.LastRow = destRow + range.RowCount * (k + 1) - 1;
                        if (cell.LastRow < range.Bottom)
                        {
                            copy.LastRow -= range.Bottom - cell.LastRow;
                        }
                        copy.FirstCol = Math.Max(destCol + copy.FirstCol - range.Left, destCol);
                        copy.LastCol = Math.Min(destCol + copy.LastCol - range.Left, destCol + range.ColCount - 1);
                        this.AddMergedRange(copy);
                        if (copy.FirstCol < minCol)
                        {
                            minCol = copy.FirstCol;
                        }
                        if (copy.LastCol > maxCol)
                        {
                            maxCol = copy.LastCol;
                        }
                        if (copy.FirstRow < minRow)
                        {
                            minRow = copy.FirstRow;
                        }
                        if (copy.LastRow > maxRow)
                        {
                            maxRow = copy.LastRow;
                        }
                    }
                }
            }
            if (colCopies > 0)
            {
                int colSpan = range.ColCount * colCopies;
                if (cell.FirstCol <= range.Left && cell.LastCol >= range.Right)
                {
                    CellRangeAddress expanded = (CellRangeAddress)cell.Clone();
                    expanded.FirstCol = destCol;
                    expanded.LastCol = destCol + colSpan - 1;
                    expanded.FirstRow = Math.Max(destRow + expanded.FirstRow - range.Top, destRow);
                    expanded.LastRow = Math.Min(destRow + expanded.LastRow - range.Top, destRow + range.RowCount - 1);
                    this.AddMergedRange(expanded);
                    if (expanded.FirstCol < minCol)
                    {
                        minCol = expanded.FirstCol;
                    }
                    if (expanded.LastCol > maxCol)
                    {
                        maxCol = expanded.LastCol;
                    }
                    if (expanded.FirstRow < minRow)
                    {
                        minRow = expanded.FirstRow;
                    }
                    if (expanded.LastRow > maxRow)
                    {
                        maxRow = expanded.LastRow;
                        return;
                    }
                }
                else
                {
                    for (int l = 0; l < colCopies; l++)
                    {
                        CellRangeAddress copy = (CellRangeAddress)cell.Clone();
                        copy.FirstCol = destCol + range.ColCount * l;
                        if (cell.FirstCol > range.Left)
                        {
                            copy.FirstCol += cell.FirstCol - range.Left;
                        }
                        copy.LastCol = destCol + range.ColCount * (l + 1) - 1;
                        if (cell.LastCol < range.Right)
                        {
                            copy.LastCol -= range.Right - cell.LastCol;
                        }
                        copy.FirstRow = Math.Max(destRow + copy.FirstRow - range.Top, destRow);
                        copy.LastRow = Math.Min(destRow + copy.LastRow - range.Top, destRow + range.RowCount - 1);
                        this.AddMergedRange(copy);
                        if (copy.FirstCol < minCol)
                        {
                            minCol = copy.FirstCol;
                        }
                        if (copy.LastCol > maxCol)
                        {
                            maxCol = copy.LastCol;
                        }
                        if (copy.FirstRow < minRow)
                        {
                            minRow = copy.FirstRow;
                        }
                        if (copy.LastRow > maxRow)
                        {
                            maxRow = copy.LastRow;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates merges after copies of range are inserted at (destRow, destCol). It loops over
        /// the rectangles that existed before the call and overlap the source's position after the
        /// insertion. A merge lying right next to the inserted block along the same edge is
        /// stretched over the copies, and other overlapping merges get new merges through
        /// AddExpanded.
        /// </summary>
        internal void AdjustForMove(TXlsCellRange range, int destRow, int destCol, int rowCopies, int colCopies, ref int minRow, ref int maxRow, ref int minCol, ref int maxCol)
        {
            if (rowCopies > 0)
            {
                int rowSpan = range.RowCount * rowCopies;
                // top and bottom are the source rows after insertion: a source at or below destRow
                // is pushed down by rowSpan.
                int top = range.Top;
                int bottom = range.Bottom;
                if (range.Top >= destRow)
                {
                    top += rowSpan;
                }
                if (range.Bottom >= destRow)
                {
                    bottom += rowSpan;
                }
                // Count is read once, so the merges added by AddExpanded are not visited again.
                int count = this.Count;
                for (int j = 0; j < count; j++)
                {
                    CellRangeAddress cell = this[j];
                    if (cell.FirstRow <= bottom && cell.LastRow >= top && cell.FirstCol <= range.Right && cell.LastCol >= range.Left)
                    {
                        if (range.Top >= destRow)
                        {
                            if (cell.FirstRow >= destRow + rowSpan || range.Left != destCol)
                            {
                                // The merge starts right after the inserted block and reaches the
                                // source's last row, so it grows upward to cover the copies.
                                // Example: for range rows 5–6, destRow 5, destCol equal to
                                // range.Left and 1 copy, a merge now at rows 7–10 becomes 5–10.
                                if (cell.FirstRow == destRow + rowSpan && cell.LastRow >= bottom && range.Left == destCol)
                                {
                                    cell.FirstRow -= rowSpan;
                                    if (cell.FirstRow < minRow)
                                    {
                                        minRow = cell.FirstRow;
                                    }
                                }
                                else
                                {
                                    this.AddExpanded(cell, new TXlsCellRange(top, range.Left, bottom, range.Right), destRow, destCol, rowCopies, colCopies, ref minRow, ref maxRow, ref minCol, ref maxCol);
                                }
                            }
                        }
                        else if (cell.LastRow <= destRow - 1 || range.Left != destCol)
                        {
                            // Mirror case: the source is above the insert point and the merge ends
                            // on row destRow - 1, so it grows downward by rowSpan.
                            if (cell.LastRow == destRow - 1 && cell.FirstRow <= top && range.Left == destCol)
                            {
                                cell.LastRow += rowSpan;
                                if (cell.LastRow > maxRow)
                                {
                                    maxRow = cell.LastRow;
                                }
                            }
                            else
                            {
                                this.AddExpanded(cell, new TXlsCellRange(top, range.Left, bottom, range.Right), destRow, destCol, rowCopies, colCopies, ref minRow, ref maxRow, ref minCol, ref maxCol);
                            }
                        }
                    }
                }
            }
            // The same logic along columns, using range's rows without the row shift.
            if (colCopies > 0)
            {
                int colSpan = range.ColCount * colCopies;
                int left = range.Left;
                int right = range.Right;
                if (range.Left >= destCol)
                {
                    left += colSpan;
                }
                if (range.Right >= destCol)
                {
                    right += colSpan;
                }
                int count = this.Count;
                for (int j = 0; j < count; j++)
                {
                    CellRangeAddress cell = this[j];
                    if (cell.FirstCol <= right && cell.LastCol >= left && cell.FirstRow <= range.Bottom && cell.LastRow >= range.Top)
                    {
                        if (range.Left >= destCol)
                        {
                            if (cell.FirstCol >= destCol + colSpan || range.Top != destRow)
                            {
                                if (cell.FirstCol == destCol + colSpan && cell.LastCol >= right && range.Top == destRow)
                                {
                                    cell.FirstCol -= colSpan;
                                    if (cell.FirstCol < minCol)
                                    {
                                        minCol = cell.FirstCol;
                                    }
                                }
                                else
                                {
                                    this.AddExpanded(cell, new TXlsCellRange(range.Top, left, range.Bottom, right), destRow, destCol, rowCopies, colCopies, ref minRow, ref maxRow, ref minCol, ref maxCol);
                                }
                            }
                        }
                        else if (cell.LastCol <= destCol - 1 || range.Top != destRow)
                        {
                            if (cell.LastCol == destCol - 1 && cell.FirstCol <= left && range.Top == destRow)
                            {
                                cell.LastCol += colSpan;
                                if (cell.LastCol > maxCol)
                                {
                                    maxCol = cell.LastCol;
                                }
                            }
                            else
                            {
                                this.AddExpanded(cell, new TXlsCellRange(range.Top, left, range.Bottom, right), destRow, destCol, rowCopies, colCopies, ref minRow, ref maxRow, ref minCol, ref maxCol);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each rectangle wholly inside the source's position after the insertion, adds one
        /// copy per inserted block: rowCopies copies down and colCopies copies across. The copies
        /// are appended, and Count is read on every pass.
        /// </summary>
        internal void CopyRange(TXlsCellRange range, int destRow, int destCol, int rowCopies, int colCopies)
        {
            int rowSpan = range.RowCount * rowCopies;
            int colSpan = range.ColCount * colCopies;
            int top = range.Top;
            int bottom = range.Bottom;
            // top and bottom account for the inserted rows pushing the source down.
            if (range.Top >= destRow)
            {
                top += rowSpan;
            }
            if (range.Bottom >= destRow)
            {
                bottom += rowSpan;
            }
            int left = range.Left;
            int right = range.Right;
            if (range.Left >= destCol)
            {
                left += colSpan;
            }
            if (range.Right >= destCol)
            {
                right += colSpan;
            }
            for (int i = 0; i < this.Count; i++)
            {
                CellRangeAddress cell = this[i];
                if (cell.FirstRow >= top && cell.LastRow <= bottom && cell.FirstCol >= left && cell.LastCol <= right)
                {
                    for (int j = 0; j < rowCopies; j++)
                    {
                        int rowCopy = j;
                        // When the source was pushed down, its coordinates are rowSpan past
                        // range.Top, so negative copy indexes map it back into the inserted rows.
                        // Example: range rows 5–6, destRow 3 and 2 copies put the source at rows
                        // 9–10. Index -1 lands on rows 5–6 and -2 on rows 3–4.
                        if (range.Top >= destRow)
                        {
                            rowCopy = -(j + 1);
                        }
                        this.AddCopyOffset(cell, range, destRow, destCol, rowCopy, 0);
                    }
                    for (int k = 0; k < colCopies; k++)
                    {
                        int colCopy = k;
                        if (range.Left >= destCol)
                        {
                            colCopy = -(k + 1);
                        }
                        this.AddCopyOffset(cell, range, destRow, destCol, 0, colCopy);
                    }
                }
            }
        }

        /// <summary>
        /// Grows the given rectangle to take in every stored merge it overlaps, and removes those
        /// merges from the list. There is one pass from the end, and each hit widens the rectangle
        /// used for the entries still to come. Example: request rows 2–2, cols 2–4 and merge rows
        /// 1–3, col 3 give rows 1–3, cols 2–4, and that merge is removed.
        /// </summary>
        internal void AbsorbOverlapping(ref int firstRow, ref int firstCol, ref int lastRow, ref int lastCol)
        {
            // Negative, reversed or out-of-limit bounds return with the arguments unchanged.
            if (firstRow < 0 || lastRow < firstRow || lastRow > FlxConsts.Max_Rows || firstCol < 0 || lastCol < firstCol || lastCol > FlxConsts.Max_Columns)
            {
                return;
            }
            // A single cell is returned as is.
            if (firstRow == lastRow && firstCol == lastCol)
            {
                return;
            }
            for (int i = this.Count - 1; i >= 0; i--)
            {
                CellRangeAddress cell = this[i];
                int overlapLeft = Math.Max(cell.FirstCol, firstCol);
                int overlapTop = Math.Max(cell.FirstRow, firstRow);
                int overlapRight = Math.Min(cell.LastCol, lastCol);
                int overlapBottom = Math.Min(cell.LastRow, lastRow);
                if (overlapLeft <= overlapRight && overlapTop <= overlapBottom)
                {
                    firstRow = Math.Min(cell.FirstRow, firstRow);
                    lastRow = Math.Max(cell.LastRow, lastRow);
                    firstCol = Math.Min(cell.FirstCol, firstCol);
                    lastCol = Math.Max(cell.LastCol, lastCol);
                    this.Ranges.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Appends the rectangle as a merge with no overlap check. Invalid bounds and single cells
        /// are ignored without an error.
        /// </summary>
        internal void AddRectangle(int firstRow, int firstCol, int lastRow, int lastCol)
        {
            if (firstRow < 0 || lastRow < firstRow || lastRow > FlxConsts.Max_Rows || firstCol < 0 || lastCol < firstCol || lastCol > FlxConsts.Max_Columns)
            {
                return;
            }
            if (firstRow == lastRow && firstCol == lastCol)
            {
                return;
            }
            CellRangeAddress cell = new CellRangeAddress();
            cell.FirstRow = firstRow;
            cell.LastRow = lastRow;
            cell.FirstCol = firstCol;
            cell.LastCol = lastCol;
            this.AddRange(cell);
        }
    }
}
namespace XlsRecords
{
    /// <summary>
    /// Sheet-level holder of one MergedCellList. It reads and writes the list as records of id 229,
    /// one record per block, and forwards merge, unmerge, lookup and range-copy requests to the
    /// list.
    /// </summary>
    internal class MergeCellsRecord : CellRecordBase
    {
        internal MergeCellsRecord()
        {
            // Blocks of 513 entries, no index bytes, no joining of overlaps, IsBiff8 false.
            this.ranges = new MergedCellList(513, 0, false, false);
        }

        /// <summary>
        /// Empties the list but keeps the list object.
        /// </summary>
        internal void Clear()
        {
            if (this.ranges != null)
            {
                this.ranges.Clear();
            }
        }

        /// <summary>
        /// Reads from the start of the record. The entries are added to any already held.
        /// </summary>
        internal override void ReadRecord(XlsWriterBase reader, BiffRecord2 record)
        {
            this.ranges.ReadRecord(record, 0);
        }

        /// <summary>
        /// An empty list writes nothing. Otherwise each block becomes one record. Example: 1100
        /// merges make three records holding 513, 513 and 74 entries.
        /// </summary>
        internal override void WriteRecords(IBinaryWriter writer, RecordWriteContext context)
        {
            if (this.ranges.Count == 0)
            {
                return;
            }
            for (int blockCount = this.ranges.GetBlockCount(this.ranges.Count), block = 0; block < blockCount; block++)
            {
                writer.WriteKeyedPair(229, (ushort)this.ranges.GetBlockRecordSize(block, this.ranges.Count));
                this.ranges.WriteBlock(writer, context, block);
            }
        }

        /// <summary>
        /// Writes only the merges wholly inside range, split into blocks by that count, which
        /// WriteBlockRange needs as its total.
        /// </summary>
        internal override void WriteRangeRecords(IBinaryWriter writer, RecordWriteContext context, TXlsCellRange range)
        {
            int mergeCount = this.ranges.CountIntersecting(range);
            if (mergeCount == 0)
            {
                return;
            }
            for (int blockCount = this.ranges.GetBlockCount(mergeCount), block = 0; block < blockCount; block++)
            {
                writer.WriteKeyedPair(229, (ushort)this.ranges.GetBlockRecordSize(block, mergeCount));
                this.ranges.WriteBlockRange(writer, context, block, mergeCount, range);
            }
        }

        /// <summary>
        /// Zero when empty, matching WriteRecords writing nothing.
        /// </summary>
        internal override long GetRecordSize()
        {
            if (this.ranges.Count == 0)
            {
                return 0L;
            }
            return this.ranges.GetRecordSize(this.ranges.Count);
        }

        /// <summary>
        /// Uses the same containment count as WriteRangeRecords, so the size matches what is
        /// written.
        /// </summary>
        internal override long GetRangeSize(TXlsCellRange range)
        {
            if (this.ranges.Count == 0 || this.ranges.CountIntersecting(range) == 0)
            {
                return 0L;
            }
            return this.ranges.GetRecordSize(this.ranges.CountIntersecting(range));
        }

        /// <summary>
        /// After the base step, merges inside the source are copied into the inserted area, unless
        /// copyMode is None.
        /// </summary>
        internal override void InsertAndCopyRange(TXlsCellRange range, int destRow, int destCol, int rowCopies, int colCopies, TRangeCopyMode copyMode, TFlxInsertMode insertMode, ObjectLinkInfo links)
        {
            base.InsertAndCopyRange(range, destRow, destCol, rowCopies, colCopies, copyMode, insertMode, links);
            if (copyMode != TRangeCopyMode.None)
            {
                this.ranges.CopyRange(range, destRow, destCol, rowCopies, colCopies);
            }
        }

        internal override void DeleteRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
        {
            base.DeleteRange(range, rowCount, colCount, links);
        }

        internal override void MoveRange(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo links)
        {
            base.MoveRange(range, destRow, destCol, links);
        }

        internal override void ShiftRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
        {
            base.ShiftRange(range, rowCount, colCount, links);
        }

        /// <summary>
        /// Linear scan. On the first merge containing (row, col), copies its bounds into result and
        /// returns true. If none contains it, result is left unchanged.
        /// </summary>
        internal bool TryGetMergedCell(int row, int col, TXlsCellRange result)
        {
            int count = this.ranges.Count;
            for (int i = 0; i < count; i++)
            {
                CellRangeAddress cell = this.ranges[i];
                if (cell.FirstRow <= row && cell.LastRow >= row && cell.FirstCol <= col && cell.LastCol >= col)
                {
                    result.Left = cell.FirstCol;
                    result.Top = cell.FirstRow;
                    result.Right = cell.LastCol;
                    result.Bottom = cell.LastRow;
                    return true;
                }
            }
            return false;
        }

        internal int GetMergeCount()
        {
            return this.ranges.Count;
        }

        /// <summary>
        /// TXlsCellRange is built as (top, left, bottom, right).
        /// </summary>
        internal TXlsCellRange GetMergedRange(int index)
        {
            return new TXlsCellRange(this.ranges[index].FirstRow, this.ranges[index].FirstCol, this.ranges[index].LastRow, this.ranges[index].LastCol);
        }

        /// <summary>
        /// The merges taken into the expanded area are removed from the list.
        /// </summary>
        internal void ExpandMergedArea(ref int firstRow, ref int firstCol, ref int lastRow, ref int lastCol)
        {
            this.ranges.AbsorbOverlapping(ref firstRow, ref firstCol, ref lastRow, ref lastCol);
        }

        /// <summary>
        /// Invalid or single-cell requests are ignored, and overlaps with existing merges are not
        /// checked.
        /// </summary>
        internal void MergeCells(int firstRow, int firstCol, int lastRow, int lastCol)
        {
            this.ranges.AddRectangle(firstRow, firstCol, lastRow, lastCol);
        }

        /// <summary>
        /// Removes only merges with exactly these bounds, including every duplicate. Merges that
        /// only overlap the bounds stay.
        /// </summary>
        internal void UnMergeCells(int firstRow, int firstCol, int lastRow, int lastCol)
        {
            for (int i = this.ranges.Count - 1; i >= 0; i--)
            {
                if (this.ranges[i].FirstRow == firstRow && this.ranges[i].LastRow == lastRow && this.ranges[i].FirstCol == firstCol && this.ranges[i].LastCol == lastCol)
                {
                    this.ranges.RemoveAt(i);
                }
            }
        }
    }
}
