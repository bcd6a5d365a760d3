/*
 * Holds up to four pane selections, indexed by pane position 0 to 3. Each slot is created only
 * when a record or a setter targets it. A pane is counted and written only if IsPaneVisible allows
 * it, which depends on the sheet's frozen-pane option and its active pane. The getters return
 * null, or 0 for flags, when the position is out of range or was never set.
 */
using FlexCel.Core;

namespace XlsRecords
{
internal class PaneSet
{
    private PaneSelection[] PaneCol;

    internal PaneSet()
    {
        PaneCol = new PaneSelection[4];
    }

    internal static PaneSet Clone(PaneSet old)
    {
        if (old == null) return null;
        PaneSet Result = new PaneSet();
        for (int i = 0; i < Result.PaneCol.Length; i++) Result.PaneCol[i] = PaneSelection.Clone(old.PaneCol[i]);
        return Result;
    }

    /// <summary>
    /// Only visible, non-null panes contribute. The result is the sum of each such pane's
    /// CountCells.
    /// </summary>
    internal long CountAllCells(SheetBlock sheet)
    {
        long ret = 0;

        for (int i = PaneCol.Length - 1; i >= 0; i--)
            if (IsPaneVisible(i, sheet))
                ret += PaneCol[i].CountCells();

        return ret;
    }


    /// <summary>
    /// Returns false for an empty slot or a missing sheet. Otherwise every pane counts when panes
    /// are not frozen, and only the active pane counts when they are.
    /// </summary>
    internal bool IsPaneVisible(int cellPane, SheetBlock sheet)
    {
        if (PaneCol[cellPane] == null || sheet == null) return false;
        return !sheet.SheetOptions.get_FrozenPanes() || (cellPane == sheet.Comments.ActivePane);
    }

    /// <summary>
    /// Positions outside 0 to 3 are ignored. Repeated records for one position feed the same
    /// PaneSelection, which appends their ranges.
    /// </summary>
    internal void LoadPane(PaneRecord2 data)
    {
        int paneNumber = (int)data.PanePosition();
        if (paneNumber < 0 || paneNumber > 3) return;
        if (PaneCol[paneNumber] == null) PaneCol[paneNumber] = new PaneSelection();
        PaneCol[paneNumber].LoadFrom(data);
    }

    internal void SetPane(TPanePosition panePosition, TXlsCellRange[] Refs, int Row, int Col, int activeTab)
    {
        int paneNumber = (int)panePosition;
        if (paneNumber < 0 || paneNumber > 3) return;
        if (PaneCol[paneNumber] == null) PaneCol[paneNumber] = new PaneSelection();
        PaneCol[paneNumber].SetSelection(Refs, Row, Col, activeTab);
    }

    private PaneSelection GetPane(TPanePosition panePosition)
    {
        int paneNumber = (int)panePosition;
        if (paneNumber < 0 || paneNumber > 3) return null;
        if (PaneCol[paneNumber] == null)
            return null;
        return PaneCol[paneNumber];
    }

    internal TXlsCellRange[] GetPaneRanges(TPanePosition panePosition)
    {
        PaneSelection pane = GetPane(panePosition);
        if (pane == null) return null;
        return pane.GetRanges();
    }

    internal TCellAddress GetPaneActiveCell(TPanePosition panePosition)
    {
        PaneSelection pane = GetPane(panePosition);
        if (pane == null) return null;
        return pane.GetActiveCell();
    }

    internal int GetPaneFlags(TPanePosition panePosition)
    {
        PaneSelection pane = GetPane(panePosition);
        if (pane == null) return 0;
        return pane.GetSelectionFlags();
    }

    internal void WriteSelections(IBinaryWriter stream, RecordWriteContext activeCell, SheetBlock sheet)
    {
        // Panes are written in this fixed order rather than by index. IsPaneVisible also makes
        // sure the slot is non-null before WriteSelection is called.
        byte[] order = new byte[] { 3, 1, 2, 0 };
        for (int i = 0; i < PaneCol.Length; i++)
        {
            if (IsPaneVisible(order[i], sheet))
                PaneCol[order[i]].WriteSelection(stream, activeCell, order[i]);
        }
    }

    internal void WriteSimpleSelections(BiffWriter visitor, WorkbookHelper workbook)
    {
        // Only the pane at position 3 is written in the short form.
        PaneSelection pane = PaneCol[3];
        if (pane == null) return;
        pane.WriteSimpleSelection(visitor, workbook);
    }
}
}
