/*
 * Holds one row's cells in column order, sorted lazily: Find and the write and size methods
 * re-sort when an edit has cleared the sorted flag. Lookups by column use an interpolating search
 * that also gives the insertion index. Adjacent cells that CellRecord reports as contiguous are
 * packed into one multi-cell record, and GetSizeInRange groups cells the same way so its total
 * matches what WriteCells emits.
 */
using System;
using FlexCel.Core;

namespace XlsRecords
{
    internal class CellRow<T0> : ItemList<T0> where T0 : IndexedCell
	{
		internal CellRow()
		{
		}


		internal T0 this[int index]
		{
            get { return items[index]; }
			set
			{
                SetItem(value, index);
			}
		}

        /// <summary>
        /// The old cell is reported removed and released before being overwritten. The sorted flag
        /// survives only when the old and new cells both exist and share a column; filling a null
        /// slot or changing the column forces a re-sort on the next Find or write.
        /// </summary>
        protected override void SetItem(T0 value, int index)
        {
            T0 item = this[index];
            if (item != null)
            {
                OnItemRemoved(item, index);
                item.Release();
            }

            items[index] = value;
            isSorted = isSorted && item != null && value != null && item.Column == value.Column;

            if (value != null) OnItemAdded(value, index);
        }

        /// <summary>
        /// Releases the cell, then raises OnItemRemoved, which fires even for a null slot.
        /// </summary>
        internal override void RemoveAt(int index)
		{
            T0 item = this[index];
			if (item != null)  
            {
                item.Release();
            }
			OnItemRemoved(item, index);
			items.RemoveAt(index);
		}

        /// <summary>
        /// Detaches without releasing, for cells that RowCollection moves into another row.
        /// </summary>
        internal void RemoveCellAt(int index)
        {
            T0 item = items[index];
            OnItemRemoved(item, index);
            items.RemoveAt(index);
        }

        internal void ReleaseCells()
        {
			for (int i = 0; i < Count; i++)
			{
				T0 item = items[i];
				if (item != null)
				{
                    item.Release();
                }
			}
		}

        public override void Clear()
        {
            ReleaseCells();
            base.Clear();
        }

        internal override void Sort()
        {
            items.Sort(CellComparer);
            isSorted = true;
        }

        /// <summary>
        /// Needs ascending Column order and no null slots. The first guess is index = col, exact
        /// when the row holds one cell per column from 0; each miss narrows [low, upr] and jumps by
        /// the column difference, clamped into the bounds. On failure index ends at low, the
        /// insertion point: for columns [1,3,5] and col 4 it guesses 2, then 1, then low=2 &gt;
        /// upr=1, returning false with index 2.
        /// </summary>
        internal bool BinarySearch(int col, ref int index)
        {
			int low = 0;
			index = col;
            int upr = Count - 1;

			for(;;)
			{
				if (index > upr) index = upr;
				if (index < low) index = low;
                if (low > upr) return false;
                int record = items[index].Column;
                if (record == col)
                {
                    return true;
                }
                if (record > col)
                {
                    upr = index - 1;
                    index += col - record;
                }
                else
                {
                    low = index + 1;
                    index += col - record;
                }
            }
		}

        internal bool Find(int col, ref int index)
        {
            if (!isSorted) Sort();
            return BinarySearch(col, ref index);
        }

        /// <summary>
        /// Walks back from the end and stops at the first cell left of range.Left, relying on
        /// column order.
        /// </summary>
        internal void AdjustCellsFrom(int row, TXlsCellRange range, int colShift, ObjectLinkInfo linkInfo)
        {
            int prevCol = range.Left;
            for (int i = Count - 1; i >= 0; i--)
            {
                T0 item = this[i];

                if (item != null && item.Column < prevCol) return;

                if (item != null)
                    item.AdjustCellReference(row, range, 0, colShift, linkInfo, true);
            }
		}

        /// <summary>
        /// Each in-range cell starts either a single record or a run from RunEnd; k then jumps to
        /// the run's end so no cell is written twice.
        /// </summary>
        internal virtual void WriteCells(IBinaryWriter writer, RecordWriteContext context, int row, TXlsCellRange range)
        {

            if (!isSorted) Sort();
            if (row < range.Top || row > range.Bottom) return;

            for (int i = Count, k = 0; k < i; k++)
            {
                T0 item = this[k];
                if (item != null)
                {
                    int col = item.Column;
                    if (col < range.Left || col > range.Right) continue;
                    int last = RunEnd(k, range.Right);
                    if (last == k) item.WriteTo(writer, context, row); else WriteRun(writer, context, row, k, last);
                    k = last;
                }
            }
        }

        /// <summary>The index of the last cell of the run of contiguous RK (or blank) cells that starts at index, for one MULRK (MULBLANK) record.</summary>
        private int RunEnd(int index, int lastColumn)
        {
            while (index + 1 < Count && this[index] is CellRecord && ((CellRecord)(object)this[index]).IsContiguousWith(this[index + 1] as CellRecord, lastColumn)) index++;
            return index;
        }

        /// <summary>
        /// Example: a run over cells 4 to 6 takes 8 plus the header sizes of cells 4 and 5 plus the
        /// trailer size of cell 6.
        /// </summary>
        private int RunSize(int first, int last)
        {
            return first == last ? this[first].GetRecordSize() : 8 + (last - first) * ((CellRecord)(object)this[first]).GetHeaderSize() + ((CellRecord)(object)this[last]).GetTrailerSize();
        }

        /// <summary>
        /// The first cell picks MULRK (if it is an RkCell) or MULBLANK and writes the opening with
        /// RunSize's total; the middle cells write bodies and the last cell closes the record.
        /// </summary>
        private void WriteRun(IBinaryWriter writer, RecordWriteContext context, int row, int first, int last)
        {
            CellRecord cell = (CellRecord)(object)this[first];
            bool rk = cell is RkCell;
            if (rk) cell.WriteMulRk(writer, context, row, RunSize(first, last)); else cell.WriteMulBlank(writer, context, row, RunSize(first, last));
            for (int k = first + 1; k < last; k++)
                if (rk) ((CellRecord)(object)this[k]).WriteRkBody(writer, context); else ((CellRecord)(object)this[k]).WriteBlankBody(writer, context);
            cell = (CellRecord)(object)this[last];
            if (rk) cell.WriteTrailer(writer, context); else cell.WriteBlankTrailer(writer, context);
        }

        public override void WriteRecords(IBinaryWriter writer, RecordWriteContext context, int row)
        {
            WriteCells(writer, context, row, new TXlsCellRange(0, 0, FlxConsts.Max_Rows, FlxConsts.Max_Columns));
        }

        internal override long TotalRecordSize()
        {
            return GetSizeInRange(new TXlsCellRange(0, 0, FlxConsts.Max_Rows, FlxConsts.Max_Columns));
        }

        internal virtual long GetSizeInRange(TXlsCellRange range)
        {
            long res = 0;
            if (!isSorted) Sort();
            for (int i = Count, k = 0; k < i; k++)
            {
                T0 item = this[k];
                if (item != null)
                {
                    int col = item.Column;
                    if (col < range.Left || col > range.Right) continue;
                    int last = RunEnd(k, range.Right);
                    res += RunSize(k, last);
                    k = last;
                }
            }

            return res;
        }

        internal virtual void CopyFrom(CellRow<T0> vcellOld, ObjectLinkInfo linkInfo, bool copyOnly)
		{
		}

        internal virtual void PrepareFrom(CellRow<T0> vcellOld)
        {
        }

        internal virtual bool HasCells()
        {
            return Count > 0;
        }

        protected static readonly CellOrderComparer<T0> CellComparer = new CellOrderComparer<T0>();
    }
}
