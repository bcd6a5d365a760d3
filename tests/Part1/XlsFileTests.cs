/*
 * Tests XlsFile basics: cell values and formats, merges, column widths, row and sheet inserts and
 * deletes, named ranges, autofit, and the errors for a bad sheet or cell. DrawingColorTests checks
 * theme colors and color transforms.
 */
using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class XlsFileTests
{
    [Fact]
    public void NewFileKeepsValuesFormatsMergedCellsAndWidths()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        xls.ActiveSheet = 2;
        xls.SheetName = "Data";
        xls.SetCellValue(1, 1, "Name");
        // The fourth argument is format index 3, which GetCellFormat reads back.
        xls.SetCellValue(2, 1, 42.5, 3);
        xls.SetCellValue(3, 2, true);
        xls.MergeCells(1, 1, 1, 3);
        xls.SetColWidth(2, 5000);

        // Sheet lookup ignores case, so "data" finds "Data".
        Assert.Equal(2, xls.GetSheetIndex("data"));
        Assert.Equal("Sheet1", xls.GetSheetName(1));
        Assert.Equal(42.5, xls.GetCellValue(2, 1));
        Assert.Equal(3, xls.GetCellFormat(2, 1));
        Assert.Equal(true, xls.GetCellValue(3, 2));
        // The merge up to column C and the width of column 2 do not count; only the cells holding
        // values set RowCount 3 and ColCount 2.
        Assert.Equal(3, xls.RowCount);
        Assert.Equal(2, xls.ColCount);
        Assert.Equal(new TXlsCellRange(1, 1, 1, 3), xls.CellMergedBounds(1, 2));
        Assert.Equal(5000, xls.GetColWidth(2));
        Assert.Null(xls.GetCellValue(9, 9));
    }

    [Fact]
    public void InsertAndDeleteRangeShiftTheCellsBelow()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "a");
        xls.SetCellValue(2, 1, "b");
        // A copy of A1 goes into a new row 2, so "a" is at A2 and "b" shifts to A3.
        xls.InsertAndCopyRange(new TXlsCellRange(1, 1, 1, 1), 2, 1, 1, TFlxInsertMode.ShiftRangeDown);
        Assert.Equal("a", xls.GetCellValue(2, 1));
        Assert.Equal("b", xls.GetCellValue(3, 1));

        // Deleting rows 1 to 2 pulls "b" up from row 3 to row 1.
        xls.DeleteRange(new TXlsCellRange(1, 1, 2, 1), TFlxInsertMode.ShiftRangeDown);
        Assert.Equal("b", xls.GetCellValue(1, 1));
        Assert.Null(xls.GetCellValue(3, 1));
        Assert.Equal(1, xls.RowCount);

        // TRangeCopyMode.None inserts an empty row instead of a copy.
        xls.InsertAndCopyRange(new TXlsCellRange(1, 1, 1, 1), 1, 1, 1, TFlxInsertMode.ShiftRangeDown, TRangeCopyMode.None);
        Assert.Null(xls.GetCellValue(1, 1));
        Assert.Equal("b", xls.GetCellValue(2, 1));
    }

    [Fact]
    public void InsertAndCopySheetsCopiesTheSourceSheet()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, 7);
        // The first call copies sheet 1 to position 2. The second, with source 0, inserts an empty
        // sheet at 1. That pushes the original to 2, with ActiveSheet following it, and the copy
        // to 3.
        xls.InsertAndCopySheets(1, 2, 1);
        xls.InsertAndCopySheets(0, 1, 1);
        Assert.Equal(3, xls.SheetCount);
        Assert.Equal(2, xls.ActiveSheet);
        xls.ActiveSheet = 3;
        Assert.Equal(7.0, xls.GetCellValue(1, 1));
        xls.ActiveSheet = 1;
        Assert.Null(xls.GetCellValue(1, 1));
    }

    [Fact]
    public void NamedRangesLeaveOutNamesThatAreNotACellRange()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetNamedRange(new TXlsNamedRange("Items", 0, 0, "=Sheet1!$A$1:$B$2"));
        // A name whose formula is not a cell range is left out of NamedRangeCount and of the
        // indexes GetNamedRange uses.
        xls.SetNamedRange(new TXlsNamedRange("Twice", 0, 0, "=Sheet1!$A$1*2"));
        Assert.Equal(1, xls.NamedRangeCount);
        Assert.Equal("Items", xls.GetNamedRange(1).Name);
    }

    [Fact]
    public void MergeTakesInTheMergedCellsItsGrownRangeTouches()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.MergeCells(2, 1, 4, 1);
        xls.MergeCells(4, 2, 4, 3);
        // A1:B2 overlaps A2:A4 and grows to A1:B4, which touches B4:C4, so everything merges into
        // A1:C4.
        xls.MergeCells(1, 1, 2, 2);
        Assert.Equal(new TXlsCellRange(1, 1, 4, 3), xls.CellMergedBounds(1, 1));
        Assert.Equal(new TXlsCellRange(1, 1, 4, 3), xls.CellMergedBounds(4, 3));
    }

    [Fact]
    public void InsertedSheetsGetANameNoOtherSheetHas()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        xls.SheetName = "Sheet3";
        // Sheet 1 already holds the name "Sheet3", so the inserted third sheet must get a
        // different name, which then resolves to index 3.
        xls.InsertAndCopySheets(0, 3, 1);
        Assert.Equal(3, xls.SheetCount);
        Assert.Equal(1, xls.GetSheetIndex("Sheet3"));
        Assert.Equal(3, xls.GetSheetIndex(xls.GetSheetName(3)));
    }

    [Fact]
    public void AutofitMakesLongTextColumnsWider()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "x");
        xls.SetCellValue(1, 2, "a much longer text than the other");
        xls.AutofitCol(1, 2, false, 1f);
        Assert.True(xls.GetColWidth(2) > 3 * xls.GetColWidth(1));
    }

    [Fact]
    public void AutofitRowGrowsWithWrappedTextAndTheFontOfTheCells()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        TFlxFormat wrap = xls.GetDefaultFormat;
        wrap.WrapText = true;
        TFlxFormat big = xls.GetDefaultFormat;
        big.Font.Size20 = 480;
        xls.SetCellValue(1, 1, "one");
        xls.SetCellValue(2, 1, "many words that can not stand on one line of a narrow column", xls.AddFormat(wrap));
        xls.SetCellValue(3, 1, "one", xls.AddFormat(big));
        for (int r = 1; r <= 3; r++) xls.AutofitRow(r, false, 1f);
        Assert.True(xls.GetRowHeight(2) > 3 * xls.GetRowHeight(1));
        // The larger font must make row 3 more than one and a half times the height of row 1.
        Assert.True(xls.GetRowHeight(3) > 3 * xls.GetRowHeight(1) / 2);
    }

    [Fact]
    public void WrongSheetOrCellGivesFlexCelErrors()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        // With false, an unknown name returns -1; the default call throws a FlexCelException whose
        // message contains the name.
        Assert.Equal(-1, xls.GetSheetIndex("nope", false));
        FlexCelException e = Assert.Throws<FlexCelException>(() => xls.GetSheetIndex("nope"));
        Assert.Contains("nope", e.Message);
        Assert.Throws<FlexCelException>(() => xls.ActiveSheet = 2);
        // Row 0 is rejected, since rows start at 1.
        Assert.Throws<FlexCelException>(() => xls.SetCellValue(0, 1, "x"));
    }
}

public class DrawingColorTests
{
    [Fact]
    public void TransformsApplyInOrderAndThemeColorsComeFromTheOfficeTheme()
    {
        TDrawingColor accent = TDrawingColor.FromTheme(TThemeColor.Accent1);
        Assert.Equal(System.Drawing.Color.FromArgb(0x4F, 0x81, 0xBD).ToArgb(), accent.ToColor(null).ToArgb());

        // Shade 0.5 on white gives a grey whose channels are equal.
        TDrawingColor shaded = TDrawingColor.AddTransform(System.Drawing.Color.White, new[] { new TColorTransform(TColorTransformType.Shade, 0.5) });
        System.Drawing.Color c = shaded.ToColor(null);
        Assert.Equal(c.R, c.G);
        Assert.InRange(c.R, 150, 200); // half the linear intensity of white is about 188 in sRGB

        // Shading the shaded color again adds a second transform, giving a distinct and darker
        // color.
        TDrawingColor twice = TDrawingColor.AddTransform(shaded, new[] { new TColorTransform(TColorTransformType.Shade, 0.5) });
        Assert.NotEqual(shaded, twice);
        Assert.True(twice.ToColor(null).R < c.R);
        // Inverse turns white into a color whose red channel is 0.
        Assert.Equal(0, TDrawingColor.AddTransform(System.Drawing.Color.White, new[] { new TColorTransform(TColorTransformType.Inverse, 0) }).ToColor(null).R);
    }
}
