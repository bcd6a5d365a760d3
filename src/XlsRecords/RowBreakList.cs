/*
 * Keeps an ordered list of horizontal page breaks keyed by row and shifts or trims it as rows are
 * inserted or deleted. Add and merge insert at the position Find leaves in idx when the row is not
 * yet present, while AddBreak appends. A placeholder break exactly at the first affected row stays
 * where it is.
 */
using System;
using XlsRecords;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using FlexCel.Render;

namespace XlsRecords;
internal class RowBreakList:PageBreakCollection<HorizontalPageBreak>
{
    internal RowBreakList():base(1026)
    {
        recordId=27; 
        searchKey=new HorizontalPageBreak(0, 0, 0, false, false);
    }

    /// <summary>
    /// Takes the first break at or after r.Top, if the base call left idx negative, and the last at
    /// or before r.Bottom. With breaks at rows 2, 5 and 9, rows 3 to 8 give idx 1 and count 1. Rows
    /// 6 to 8 find nothing inside and return 0, 0.
    /// </summary>
    protected override void GetRangeBounds(FlexCel.Core.TXlsCellRange r, ref int idx, ref int count)
    {
        base.GetRangeBounds(r, ref idx, ref count);
        int last=-1;

        for (int i=0; i<GetEffectiveCount(); i++)
        {
            if (idx<0 && items[i].breakId>=r.Top) idx=i; 
            if (items[i].breakId<=r.Bottom) last=i; 
        }

        if (idx>=0 && last >=0 && idx<=last)
        {
            count=last-idx+1;
            return;
        }
        
        idx=0;
        count=0;
    }

    internal void MergeRowBreaks(HorizontalPageBreaks list)
    {
        int idx=-1;

        for (int i=0; i<list.get_Count(); i++)
        {
            if (!Find(list.GetBreakId(i), ref idx))
                items.Insert(idx, list.GetHorizontalBreak(i));
        }
    }

	/// <summary>
	/// The new break covers columns 0 to Max_Columns. A row that already has a break is left
	/// unchanged.
	/// </summary>
	internal void AddRowBreak(int row, bool collapsed)
	{
		int idx=-1;
        
        if (!Find(row, ref idx))
            items.Insert(idx, new HorizontalPageBreak(row, 0, FlxConsts.Max_Columns, false, collapsed));
    }

    public override void AddBreak(int row, int minCol, int maxCol, bool collapsed)
    {
        items.Add(new HorizontalPageBreak(row, minCol, maxCol, false, collapsed));
    }

    internal void RemoveRowBreak(int row)
	{
		int idx=-1;
        
        if (Find(row, ref idx))
            items.RemoveAt(idx);
    }

    internal void CopyRowBreaksFrom(RowBreakList list)
    {
        if (list == null)return;
        // The source count is re-read every pass, so copying a list into its own storage would
        // never stop.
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
    internal void ShiftRowBreaks(int firstRow, int insertedRows)
    {
        int i = -1;
        Find(firstRow, ref i);
        if (i < CountItems() && i >= 0 && items[i].isPlaceholder && items[i].breakId == firstRow) i++; //Top row will not be moved down.

        // A row pushed past Max_Rows raises ErrTooManyRows through AddIntChecked.
        for (int j=i; j<CountItems(); j++) ByteBufferHelper.AddIntChecked(ref items[j].breakId, insertedRows, FlxConsts.Max_Rows, XlsErr.ErrTooManyRows);
    }

    internal void CollapseRowBreaks(int firstRow, int deletedRows)
    {
        int i = -1;
        Find(firstRow, ref i);
        if (i < CountItems() && i >= 0 && items[i].isPlaceholder && items[i].breakId == firstRow) i++; //Top row will not be moved down.

        // Runs from the end so removals do not shift unvisited items. With firstRow 4 and 3
        // deleted rows, a break at 5 is removed and one at 10 moves to 7.
        for (int j= CountItems()-1; j>=i; j--)
        {
            if (items[j].breakId < firstRow + deletedRows) items.RemoveAt(j);
            else items[j].breakId -= deletedRows;
        }
    }

    internal bool HasRowBreak(int row)
    {
        int idx = -1;
        return Find(row, ref idx);
    }

}
