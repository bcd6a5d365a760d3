using FlexCel.Core;


namespace XlsRecords
{
/// <summary>
/// A record holding the cell selection of one pane of a sheet.
/// </summary>
internal class PaneRecord2: BiffRecord2
{
    /// <summary>
    /// Creates a new pane selection record.
    /// </summary>
    internal PaneRecord2(int id, byte[] data) : base(id, data) { }

    /// <summary>
    /// Layout after byte 0: top row at 1, left column at 3, active range index at 5 and range count
    /// at 7.
    /// </summary>
    internal FlexCel.Core.TPanePosition PanePosition() => (TPanePosition)Data[0];

    internal int TopRow() => GetWord(1);

    internal int LeftColumn() => GetWord(3);

    internal int SelectionFlags() => GetWord(5);

    /// <summary>
    /// Each range takes 6 bytes from offset 9: first row, last row, then first and last column as
    /// single bytes. For example, range 1 is read at offsets 15, 17, 19 and 20.
    /// </summary>
    internal TXlsCellRange[] SelectionRanges()
    {
        TXlsCellRange[] ret = new TXlsCellRange[GetWord(7)];
        for (int i = 0; i < ret.Length; i++)
        {
            ret[i] = new TXlsCellRange(GetWord(9 + i * 6), Data[13 + i * 6], GetWord(11 + i * 6), Data[14 + i * 6]);
        }

        return ret;
    }


    /// <summary>
    /// Loads into the worksheet being built when there is one, otherwise into the current sheet of
    /// the context.
    /// </summary>
    internal override void Accept(ChartBuildContext context, int row, XlsWriterBase writer, ref SheetEntry sheet)
    {
        if (sheet.Worksheet != null)
        {
            sheet.Worksheet.Protection.LoadPane(this);
            return;
        }

        context.CurrentSheet.Protection.LoadPane(this);
    }
}
}
