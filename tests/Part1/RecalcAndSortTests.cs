/*
 * Tests how FlexCel recalculates and reorders cells. A TWorkspace links workbooks so that external
 * references and a user-defined function evaluate. A function the reopened file no longer knows is
 * reported. Rows are sorted by key columns, and inserts, deletes and sorts rewrite the references
 * held by formulas, names and merged cells. Each test builds its workbook in memory, changes it,
 * then checks cell values, formula text or results. Twice is the only user-defined function the
 * tests register.
 */
using System;
using System.IO;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class RecalcAndSortTests
{
    /// <summary>
    /// One-argument function registered under the name TWICE; it returns the argument doubled as a
    /// double.
    /// </summary>
    private class Twice : TUserDefinedFunction
    {
        public Twice() : base("TWICE") { }

        public override object Evaluate(TUdfEventArgs arguments, object[] parameters)
        {
            TFlxFormulaErrorValue err;
            // When the parameter count is not 1, the formula error in err becomes the cell's
            // result instead of an exception.
            if (!CheckParameters(parameters, 1, out err)) return err;
            return Convert.ToDouble(parameters[0]) * 2;
        }
    }

    /// <summary>
    /// order.xlsx reads prices.xlsx by the name it was added under. late.xlsx is supplied by the
    /// LoadLinkedFile handler. missing.xlsx is never supplied, so it ends as #N/A and is the single
    /// unsupported formula.
    /// </summary>
    [Fact]
    public void WorkspaceRecalculatesLinkedWorkbooksAndUserDefinedFunctions()
    {
        XlsFile prices = new XlsFile(true);
        prices.NewFile(1);
        prices.SheetName = "Prices";
        prices.SetCellValue(1, 1, 21.0);
        XlsFile order = new XlsFile(true);
        order.NewFile(1);
        // The function is registered only on the workbook whose formulas call it.
        order.AddUserDefinedFunction(new Twice());
        order.SetCellValue(1, 1, new TFormula("=[prices.xlsx]Prices!A1*2"));
        order.SetCellValue(2, 1, new TFormula("=TWICE(A1)+1"));
        order.SetCellValue(3, 1, new TFormula("=[missing.xlsx]Sheet1!A1"));

        TWorkspace work = new TWorkspace();
        work.Add("order.xlsx", order);
        work.Add("prices.xlsx", prices);
        // The handler answers only late.xlsx and leaves e.Xls unset for any other name, so
        // missing.xlsx stays unresolved.
        work.LoadLinkedFile += (sender, e) => { if (e.FileName == "late.xlsx") { XlsFile late = new XlsFile(true); late.NewFile(1); late.SetCellValue(1, 1, 5.0); e.Xls = late; } };
        // This link is added after the workspace is built, so late.xlsx is met only during
        // recalculation.
        order.SetCellValue(4, 1, new TFormula("=[late.xlsx]Sheet1!A1"));
        // RecalcAndVerify recalculates every workbook and returns the formulas it could not
        // compute.
        TUnsupportedFormulaList unsupported = work.RecalcAndVerify();

        // 21 from prices times 2 gives 42, and TWICE(42)+1 gives 85.
        Assert.Equal(42.0, ((TFormula)order.GetCellValue(1, 1)).Result);
        Assert.Equal(85.0, ((TFormula)order.GetCellValue(2, 1)).Result);
        Assert.Equal(5.0, ((TFormula)order.GetCellValue(4, 1)).Result);
        Assert.Equal(TFlxFormulaErrorValue.ErrNA, ((TFormula)order.GetCellValue(3, 1)).Result);
        // Only the missing.xlsx reference is listed; the workbook loaded through the event is not.
        Assert.Equal(1, unsupported.Count);
        // The workbook loaded through the event has joined the workspace, so there are 3 entries.
        Assert.Equal(3, work.Count);
        // Adding a name the workspace already holds throws.
        Assert.Throws<FlexCelException>(() => work.Add("order.xlsx", new XlsFile()));
    }

    /// <summary>References to two sheets of the same linked workbook each read their own sheet.</summary>
    [Fact]
    public void ReferencesToTwoSheetsOfALinkedWorkbookReadEachSheet()
    {
        XlsFile prices = new XlsFile(true);
        prices.NewFile(2);
        // ActiveSheet selects the sheet that SheetName and SetCellValue act on.
        prices.ActiveSheet = 1;
        prices.SheetName = "Prices";
        prices.SetCellValue(1, 1, 21.0);
        prices.ActiveSheet = 2;
        prices.SheetName = "Costs";
        prices.SetCellValue(1, 1, 5.0);
        XlsFile order = new XlsFile(true);
        order.NewFile(1);
        order.SetCellValue(1, 1, new TFormula("=[prices.xlsx]Prices!A1"));
        order.SetCellValue(2, 1, new TFormula("=[prices.xlsx]Costs!A1"));

        TWorkspace work = new TWorkspace();
        work.Add("order.xlsx", order);
        work.Add("prices.xlsx", prices);
        work.Recalc(true);

        Assert.Equal(21.0, ((TFormula)order.GetCellValue(1, 1)).Result);
        Assert.Equal(5.0, ((TFormula)order.GetCellValue(2, 1)).Result);
    }

    /// <summary>
    /// After a save and reopen, TWICE is not registered on the new instance, so it yields #NAME?
    /// and is reported as MissingFunction. The formula text still keeps the name, moves with
    /// inserted rows and saves again. Both Xls and Xlsx are checked.
    /// </summary>
    [Fact]
    public void AFunctionNotRegisteredWhenOpenedGivesNameErrorAndIsReported()
    {
        foreach (TFileFormats format in new[] { TFileFormats.Xls, TFileFormats.Xlsx })
        {
            XlsFile xls = new XlsFile(true);
            xls.NewFile(1);
            xls.AddUserDefinedFunction(new Twice());
            xls.SetCellValue(1, 1, 21.0);
            xls.SetCellValue(1, 2, new TFormula("=TWICE(A1)"));
            xls.Recalc();
            MemoryStream ms = new MemoryStream();
            xls.Save(ms, format);

            // No AddUserDefinedFunction call is made on this instance.
            XlsFile back = new XlsFile(true);
            back.Open(new MemoryStream(ms.ToArray()));
            TUnsupportedFormulaList unsupported = back.RecalcAndVerify();
            Assert.Equal(TFlxFormulaErrorValue.ErrName, ((TFormula)back.GetCellValue(1, 2)).Result);
            Assert.Equal(1, unsupported.Count);
            Assert.Equal(new object[] { TUnsupportedFormulaErrorType.MissingFunction, "TWICE" }, new object[] { unsupported[0].ErrorType, unsupported[0].FunctionName });
            // Inserts a copy of A1:B1 at row 1, so the original B1 moves to B2 and its reference
            // to A1 becomes A2.
            back.InsertAndCopyRange(new TXlsCellRange(1, 1, 1, 2), 1, 1, 1, TFlxInsertMode.ShiftRangeDown);
            Assert.Equal("=TWICE(A2)", ((TFormula)back.GetCellValue(2, 2)).Text);
            // Saving a formula whose function is unknown must not throw.
            back.Save(new MemoryStream(), format);
        }
    }

    [Fact]
    public void SortsRowsByKeysAndOrder()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        object[,] data = { { "b", 2.0 }, { "a", 2.0 }, { "c", 1.0 }, { null, 3.0 } };
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 2; c++) xls.SetCellValue(r + 1, c + 1, data[r, c]);

        // Key column 2 descending puts 3 (blank A) first, then the two 2s, which column 1
        // ascending orders as a, b, then c with 1. Row 5 stays empty because only the given range
        // moves.
        xls.Sort(new TXlsCellRange(1, 1, 4, 2), true, new int[] { 2, 1 }, new TSortOrder[] { TSortOrder.Descending, TSortOrder.Ascending }, null);
        Assert.Equal(new object[] { null, "a", "b", "c" }, new object[] { xls.GetCellValue(1, 1), xls.GetCellValue(2, 1), xls.GetCellValue(3, 1), xls.GetCellValue(4, 1) });
        Assert.Equal(3.0, xls.GetCellValue(1, 2));
        Assert.Null(xls.GetCellValue(5, 1));

        // With no keys or orders given, rows end up ordered by column A ascending, and the blank A
        // cell goes last rather than first.
        xls.Sort(new TXlsCellRange(1, 1, 4, 2), true, null, null, null);
        Assert.Equal("a", xls.GetCellValue(1, 1));
        Assert.Null(xls.GetCellValue(4, 1));
    }

    /// <summary>
    /// Rows 2 to 7 hold B=r, C=2 and D=B*C, so D8 = 2*(2+3+…+7) = 54. A second sheet refers to D8
    /// and D4, and a merged row and a name cover the block; inserts and deletes must carry all of
    /// these.
    /// </summary>
    [Fact]
    public void InsertDeleteAndSortMoveTheReferencesOfFormulasNamesAndMergedCells()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        xls.SheetName = "Sales";
        for (int r = 2; r <= 7; r++)
        {
            xls.SetCellValue(r, 2, (double)r);
            xls.SetCellValue(r, 3, 2.0);
            xls.SetCellValue(r, 4, new TFormula("=B" + r + "*C" + r));
        }
        xls.SetCellValue(8, 4, new TFormula("=SUM(D2:D7)"));
        xls.MergeCells(10, 1, 10, 4);
        xls.SetNamedRange(new TXlsNamedRange("Data", 0, 0, "=Sales!$B$2:$C$7"));
        xls.SetCellValue(2, 1, 1, new TFormula("=Sales!D8"), -1);
        xls.SetCellValue(2, 2, 1, new TFormula("=Sales!D4"), -1);
        // These local helpers read a given sheet without changing ActiveSheet; the format index
        // returned through xf is ignored.
        TFormula Formula(int sheet, int row, int col) { int xf = -1; return (TFormula)xls.GetCellValue(sheet, row, col, ref xf); }
        string Text(int sheet, int row, int col) => Formula(sheet, row, col).Text;

        // Inserts two empty rows (rows 4 to 5, TRangeCopyMode.None) at row 4, moving everything
        // from row 4 down by 2. D4 becomes D6, D8 becomes D10 with SUM(D2:D9), the merge moves
        // from row 10 to 12 and the name's bottom moves from 7 to 9. The empty rows leave the sum
        // at 54.
        xls.InsertAndCopyRange(new TXlsCellRange(4, 1, 5, 4), 4, 1, 1, TFlxInsertMode.ShiftRangeDown, TRangeCopyMode.None);
        xls.Recalc();
        Assert.Equal(new[] { "=B6*C6", "=SUM(D2:D9)", "=Sales!D10", "=Sales!D6" }, new[] { Text(1, 6, 4), Text(1, 10, 4), Text(2, 1, 1), Text(2, 2, 1) });
        Assert.Equal(54.0, Formula(1, 10, 4).Result);
        // Any cell inside a merge returns the bounds of the whole merge.
        Assert.Equal(new TXlsCellRange(12, 1, 12, 4), xls.CellMergedBounds(12, 2));
        Assert.Equal(9, xls.GetNamedRange(1).Bottom);

        // Deleting row 6 removes the former D4 row (4*2 = 8). The total becomes 54-8 = 46 in D9.
        // The reference that pointed at the deleted cell becomes #REF!, and the merge and the name
        // move up one row.
        xls.DeleteRange(new TXlsCellRange(6, 1, 6, 4), TFlxInsertMode.ShiftRangeDown);
        xls.Recalc();
        Assert.Equal(new[] { "=SUM(D2:D8)", "=Sales!D9", "=Sales!#REF!" }, new[] { Text(1, 9, 4), Text(2, 1, 1), Text(2, 2, 1) });
        Assert.Equal(46.0, Formula(2, 1, 1).Result);
        Assert.Equal(new TXlsCellRange(11, 1, 11, 4), xls.CellMergedBounds(11, 1));
        Assert.Equal(8, xls.GetNamedRange(1).Bottom);

        // Keys 3, 1, 2 each carry a formula on their own row. After an ascending sort, row 1 holds
        // key 1 with =A1*10 = 10 and row 3 holds key 3 with 30, so each formula follows its row
        // and reads its new row.
        XlsFile sorted = new XlsFile(true);
        sorted.NewFile(1);
        double[] keys = { 3, 1, 2 };
        for (int r = 1; r <= 3; r++)
        {
            sorted.SetCellValue(r, 1, keys[r - 1]);
            sorted.SetCellValue(r, 2, new TFormula("=A" + r + "*10"));
        }
        sorted.Sort(new TXlsCellRange(1, 1, 3, 2), true, new int[] { 1 }, null, null);
        sorted.Recalc();
        Assert.Equal(new object[] { "=A1*10", 10.0, "=A3*10", 30.0 }, new object[] { ((TFormula)sorted.GetCellValue(1, 2)).Text, ((TFormula)sorted.GetCellValue(1, 2)).Result, ((TFormula)sorted.GetCellValue(3, 2)).Text, ((TFormula)sorted.GetCellValue(3, 2)).Result });
    }
}
