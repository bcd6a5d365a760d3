/*
 * Keeps the selection of one pane: a zero-based active cell (Row, Col), a flags value and the
 * selected ranges. It is filled by LoadFrom, which appends ranges across records, or by
 * SetSelection. It is written back either by WriteSelection, which splits the ranges into chunks
 * of at most 1367 through FillRef, or by WriteSimpleSelection in a short fixed form.
 */
using FlexCel.Core;

namespace XlsRecords
{
internal class PaneSelection
{
    private int Row = 0;
    private int Col = 0; //Selected cell
    private int ActiveRef = 0;
    private TXlsCellRange[] Refs = null;

    internal static PaneSelection Clone(PaneSelection old)
    {
        if (old == null) return null;
        PaneSelection Result = new PaneSelection();
        Result.Row = old.Row;
        Result.Col = old.Col;
        if (old.Refs == null) Result.Refs = null;
        else
        {
            Result.Refs = new TXlsCellRange[old.Refs.Length];
            for (int i = 0; i < Result.Refs.Length; i++) Result.Refs[i] = (TXlsCellRange)old.Refs[i].Clone();
        }
        return Result;
    }
    /// <summary>
    /// Advances refCount by one chunk and returns that chunk's length, which is 13 plus 6 per
    /// range. With 1400 ranges, the first call moves 0 to 1367 and returns 8215. The second call
    /// would reach 2734, so it takes the 33 left, sets refCount to 1400 and returns 211.
    /// </summary>
    private ushort FillRef(ref int refCount)
    {
        if (refCount > Refs.Length) FlxMessages.ThrowException(FlxErr.ErrInternal);
            int num = 1367;
            refCount += num;
            int actualRefs = num;
            if (refCount > Refs.Length)
            {
                actualRefs = Refs.Length - (refCount - num);
                refCount = Refs.Length;
            }

        return (ushort)(13 + actualRefs * 6);
    }

    internal void WriteSelection(IBinaryWriter stream, RecordWriteContext activeCell, byte paneNumber)
    {
        if (Refs == null || Refs.Length == 0) return;
        if ((activeCell.ExcludedRecords & TExcludedRecords.CellSelection) != 0) return;

        byte[] paneNumberArray = new byte[]{paneNumber};

        int refIndex = 0;
        // The loop runs at least once, which is valid because empty Refs returned above. Each pass
        // writes one record for the ranges from oldRef to the new refIndex.
        do
        {
            int oldRef = refIndex;
            ushort cellRangeLength = FillRef(ref refIndex);
            // The length written here is the chunk length minus 4, which equals the bytes written
            // below: 1 pane byte, four 2-byte values and 6 bytes per range (9 + 6n).
            stream.WriteKeyedPair(0x1D, (ushort)(cellRangeLength - 4));

            stream.Write(paneNumberArray, paneNumberArray.Length);
            stream.WriteInt16(Row);
            stream.WriteInt16Checked(Col);
            stream.WriteUInt16((ushort)(ActiveRef));
            int number = refIndex - oldRef;
            stream.WriteUInt16((ushort)number);// 0	2	num of cell refs
            for (int i = 0; i < number; i++)
            {
                stream.WriteInt16(Refs[oldRef + i].Top);
                stream.WriteInt16(Refs[oldRef + i].Bottom);
                stream.WriteByte(Refs[oldRef + i].Left);
                stream.WriteByte(Refs[oldRef + i].Right);
            }
        }
        while (refIndex < Refs.Length);
    }

    internal void WriteSimpleSelection(BiffWriter visitor, WorkbookHelper workbook)
    {
        // A row or column past these limits is not written in this form, so nothing is emitted.
        if (Row > 16383) return;
        if (Col > 255) return;

        TXlsCellRange activeCell = new TXlsCellRange(Row, Col, Row, Col);
        // The first range replaces the single-cell default only if it is ordered and lies inside
        // the same limits.
        if (Refs != null && Refs.Length > 0)
        {
            TXlsCellRange range = Refs[0];
            if (range.Left >= 0 && range.Right <= 255 && range.Left <= range.Right
                && range.Top >= 0 && range.Bottom <= 16383 && range.Top <= range.Bottom)
                activeCell = range;
        }

        visitor.WriteByteValue(0x1D);
        visitor.WriteUInt16((ushort)activeCell.Top);
        visitor.WriteByteValue((byte)activeCell.Left);
        visitor.WriteUInt16((ushort)activeCell.Bottom);
        visitor.WriteByteValue((byte)activeCell.Right);

        visitor.WriteUInt16((ushort)Row);
        visitor.WriteByteValue((byte)Col);
    }

    /// <summary>
    /// Sums FillRef's chunk lengths over the same chunks that WriteSelection produces. The result
    /// is therefore a byte total that includes 4 per chunk.
    /// </summary>
    internal long CountCells()
    {
        if (Refs == null || Refs.Length == 0) return 0;
        long ret = 0;

        int refIndex = 0;
        do
        {
            ret += FillRef(ref refIndex);
        }
        while (refIndex < Refs.Length);

        return ret;
    }

    internal void LoadFrom(PaneRecord2 data)
    {
        Row = data.TopRow();
        Col = data.LeftColumn();

        TXlsCellRange[] ranges = data.SelectionRanges();
        // Ranges from later records for the same pane are appended, so a selection split over
        // several records is rebuilt whole. Row, Col and the flags come from the last record.
        if (Refs == null) Refs = ranges;
        else
        {
            TXlsCellRange[] Refs2 = new TXlsCellRange[Refs.Length + ranges.Length];
            System.Array.Copy(Refs, 0, Refs2, 0, Refs.Length);
            System.Array.Copy(ranges, 0, Refs2, Refs.Length, ranges.Length);
            Refs = Refs2;
        }

        ActiveRef = data.SelectionFlags();
    }

    internal TXlsCellRange[] GetRanges()
    {
        return Refs;
    }

    internal TCellAddress GetActiveCell()
    {
        // Converts to one-based, so Row 0 and Col 2 give (1, 3).
        return new TCellAddress(Row + 1, Col + 1);
    }

    internal int GetSelectionFlags()
    {
        return ActiveRef;
    }

    internal void SetSelection(TXlsCellRange[] Refs, int Row, int Col, int tab)
    {
        if (Refs == null || Refs.Length == 0)
        {
            return;
        }

        if (Row < 0) this.Row = Refs[0].Top;
        else this.Row = Row;

        if (Col < 0) this.Col = Refs[0].Left;
        else this.Col = Col;

        ActiveRef = tab;

        this.Refs = Refs;
    }
}
}
