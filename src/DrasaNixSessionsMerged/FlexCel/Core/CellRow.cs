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

        protected override void SetItem(T0 value, int index)
        {
            T0 item = this[index];
            if (item != null)
            {
                OnItemRemoved(item, index);
                item.Release();
            }

            items[index] = value;
            isSorted = (item != null);

            if (value != null) OnItemAdded(value, index);
        }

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

        internal void AdjustCellsFrom(int onRow, TXlsCellRange range, int colShift, ObjectLinkInfo fcs)
        {
            int prevCol = range.Left;
            for (int i = Count - 1; i >= 0; i--)
            {
                T0 item = this[i];

                if (item != null && item.Column < prevCol) return;

                if (item != null)
                    item.AdjustCellReference(onRow, range, 0, colShift, fcs, true);
            }
		}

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
                    if (col >= range.Left && col <= range.Right) item.WriteTo(writer, context, row);
                }
            }
        }

        internal virtual long GetSizeInRange(TXlsCellRange range)
        {
            long res = 0;
            for (int i = Count, k = 0; k < i; k++)
            {
                T0 item = this[k];
                if (item != null)
                {
                    int col = item.Column;
                    if (col >= range.Left && col <= range.Right) res += item.GetRecordSize();
                }
            }

            return res;
        }

        internal virtual void CopyFrom(CellRow<T0> vcellOld, ObjectLinkInfo fcs, bool copyOnly)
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
