/*
 * Keeps an ordered list of vertical page breaks keyed by column and updates it when columns are
 * inserted or deleted. On a miss, Find leaves the insertion point in idx, and the add and merge
 * paths insert there so the order holds. AddBreak appends instead. Shift and collapse skip a
 * placeholder break sitting exactly at the first affected column, then move or drop the breaks
 * after it.
 */
using System;
using XlsRecords;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using FlexCel.Render;

namespace XlsRecords;
internal class ColumnBreakList:PageBreakCollection<VerticalPageBreak>
{
    internal ColumnBreakList():base(1026)
    {
        recordId=26; 
        searchKey=new VerticalPageBreak(0, 0, 0, false, false);
    }

    /// <summary>
    /// Finds the first break at or after r.Left, but only if the base call left idx negative, and
    /// the last break at or before r.Right. With breaks 2, 5 and 9, columns 3 to 8 give idx 1 and
    /// count 1. Columns 6 to 8 give a first of 2 past a last of 1, so 0 and 0 are returned.
    /// </summary>
    protected override void GetRangeBounds(FlexCel.Core.TXlsCellRange r, ref int idx, ref int count)
    {
        base.GetRangeBounds(r, ref idx, ref count);
        int last=-1;

        for (int i=0; i<GetEffectiveCount(); i++)
        {
            if (idx<0 && items[i].breakId>=r.Left) idx=i; 
            if (items[i].breakId<=r.Right) last=i; 
        }

        if (idx>=0 && last >=0 && idx<=last)
        {
            count=last-idx+1;
            return;
        }
        
        idx=0;
        count=0;
    }

    internal void MergeColumnBreaks(VerticalPageBreaks list)
    {
        int idx=-1;

        for (int i=0; i<list.get_Count(); i++)
        {
            if (!Find(list.GetVerticalBreakId(i), ref idx))
                items.Insert(idx, list.GetVerticalBreak(i));
        }
    }

    /// <summary>
    /// Spans rows 0 to Max_Rows and does nothing if a break already exists at col.
    /// </summary>
    internal void AddColumnBreak(int col, bool collapsed)
	{
		int idx=-1;
        
        if (!Find(col, ref idx))
            items.Insert(idx, new VerticalPageBreak(col, 0, FlxConsts.Max_Rows, false, collapsed));
    }

    public override void AddBreak(int col, int minRow, int maxRow, bool collapsed)
    {
        items.Add(new VerticalPageBreak(col, minRow, maxRow, false, collapsed));
    }

    internal void RemoveColumnBreak(int col)
	{
		int idx=-1;
        
        if (Find(col, ref idx))
            items.RemoveAt(idx);
    }

    internal void CopyColumnBreaksFrom(ColumnBreakList list)
    {
        if (list == null)return;
        // The loop re-reads the source count on each pass, so adding into the same storage would
        // keep the loop running.
        if (list.items == items) 
        {
            ErrorHandler.ThrowException(XlsErr.ErrInternal);
        }
        else
        {
            for (int i=0; i<list.CountItems(); i++) 
                items.Add(list[i].CopyTo());
        }
    }
    internal void ShiftColumnBreaks(int firstCol, int insertedCols)
    {
        int i = -1;
        Find(firstCol, ref i);
        if (i < CountItems() && i >= 0 && items[i].isPlaceholder && items[i].breakId == firstCol) i++; //Top Col will not be moved right.

        // AddIntChecked raises ErrTooManyColumns when a shifted column would pass Max_Columns.
        for (int j = i; j < CountItems(); j++) ByteBufferHelper.AddIntChecked(ref items[j].breakId, insertedCols, FlxConsts.Max_Columns, XlsErr.ErrTooManyColumns);
    }

    internal void CollapseColumnBreaks(int firstCol, int deletedCols)
    {
        int i = -1;
        Find(firstCol, ref i);
        if (i < CountItems() && i >= 0 && items[i].isPlaceholder && items[i].breakId == firstCol) i++; //Top Col will not be moved right.

        // Walks backwards so RemoveAt never skips an item. With firstCol 4 and 3 deleted columns,
        // a break at 5 is dropped and a break at 10 becomes 7.
        for (int j = CountItems()-1; j >= i; j--)
        {
            if (items[j].breakId < firstCol + deletedCols) items.RemoveAt(j);
            else items[j].breakId -= deletedCols;
        }
    }

    internal bool HasColumnBreak(int col)
    {
        int idx = -1;
        return Find(col, ref idx);
    }

}
