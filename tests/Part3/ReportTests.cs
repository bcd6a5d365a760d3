/*
 * Drives the spreadsheet report engine end to end. Each test builds a workbook in memory with
 * template tags in its cells, binds DataTables or values to a FlexCelReport, runs it over the
 * workbook and reads the cells back, checking where rows landed and what each tag became. A named
 * range of the form __Table__ marks the rows that repeat for each record of that table. NewReport
 * supplies the shared data: a Title value and three Items records whose Qty values sum to 9. One
 * test calls RangeComparer directly and runs no report.
 */
using System.Data;
using System.Linq;
using FlexCel.Core;
using FlexCel.Report;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part3;

/// <summary>
/// xUnit runs the classes that share this collection name one after another, never in parallel with
/// each other.
/// </summary>
[Collection("System.Drawing")]
public class ReportTests
{
    private static FlexCelReport NewReport()
    {
        var items = new DataTable("Items");
        items.Columns.Add("Name", typeof(string));
        items.Columns.Add("Qty", typeof(double));
        items.Rows.Add("a", 1.0);
        items.Rows.Add("b", 3.0);
        // The third name is itself tag text, and the asserts expect it written out literally
        // rather than expanded again.
        items.Rows.Add("<#c>", 5.0);
        var report = new FlexCelReport();
        report.AddTable("Items", items);
        report.SetValue("Title", "Hello");
        return report;
    }

    [Fact]
    public void TemplateBandRepeatsPerRecordAndTagsAreFilled()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "Report <#Title><#hpagebreak>");
        xls.SetCellValue(2, 1, "<#merge range(A2:C2)>merged");
        xls.SetCellValue(3, 1, "<#Items.Name>");
        xls.SetCellValue(3, 2, "<#Items.Qty>");
        xls.SetCellValue(3, 3, "<#evaluate(<#Items.Qty>*2)>");
        xls.SetCellValue(3, 4, "<#if(<#Items.Qty> > 2;big;small)>");
        // For the record with Qty 3 this tag deletes the band's second row, so record b writes
        // only one row.
        xls.SetCellValue(4, 1, "<#if(<#Items.Qty> = 3;<#delete row>;)>");
        xls.SetCellValue(4, 2, "<#Items.Name>");
        xls.SetCellValue(5, 1, "Total: <#aggregate(sum;Items.Qty)>");
        xls.SetCellValue(6, 1, "<#delete row>");
        xls.SetCellValue(6, 2, "gone");
        xls.SetCellValue(7, 1, "after");
        // Rows 3 to 4, columns A to D, form the Items band, so each record writes two rows and the
        // template rows after the band shift down by the rows it adds.
        xls.SetNamedRange(new TXlsNamedRange("__Items__", 0, 1, 3, 1, 4, 4, 0));

        // Trace: record a fills rows 3 to 4, record b row 5 and record c rows 6 to 7. The Total
        // row moves from 5 to 8, and the delete-row line at 6 removes itself, so "after" ends on
        // row 9 rather than 10.
        NewReport().Run(xls);

        Assert.Equal("Report Hello", xls.GetCellValue(1, 1));
        Assert.True(xls.HasHPageBreak(1));
        Assert.Equal("merged", xls.GetCellValue(2, 1));
        Assert.Equal(3, xls.CellMergedBounds(2, 1).Right);
        // Qty 1 gives evaluate 2 and "small" because 1 is not above 2. The if in row 4 leaves
        // column A empty for record a.
        Assert.Equal(new object[] { "a", 1.0, 2.0, "small", "a" }, new[] { xls.GetCellValue(3, 1), xls.GetCellValue(3, 2), xls.GetCellValue(3, 3), xls.GetCellValue(3, 4), xls.GetCellValue(4, 2) });
        Assert.Equal(new object[] { "b", 6.0, "big" }, new[] { xls.GetCellValue(5, 1), xls.GetCellValue(5, 3), xls.GetCellValue(5, 4) });
        Assert.Equal(new object[] { "<#c>", 10.0, "<#c>" }, new[] { xls.GetCellValue(6, 1), xls.GetCellValue(6, 3), xls.GetCellValue(7, 2) });
        Assert.Equal("Total: 9", xls.GetCellValue(8, 1));
        Assert.Equal("after", xls.GetCellValue(9, 1));
        // Column B of row 9 is empty because "gone" was removed with its row.
        Assert.Null(xls.GetCellValue(9, 2));
    }

    [Fact]
    public void AggregatesSkipTheRecordsWithANullValue()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "<#aggregate(average;Items.Qty)>");
        xls.SetCellValue(1, 2, "<#aggregate(min;Items.Qty)>");
        var items = new DataTable("Items") { Columns = { { "Qty", typeof(double) } } };
        items.Rows.Add(2.0);
        items.Rows.Add(System.DBNull.Value);
        items.Rows.Add(4.0);
        var report = new FlexCelReport();
        report.AddTable("Items", items);
        report.Run(xls);
        // Null values are skipped rather than counted as zero: average is (2+4)/2 = 3 and min is
        // 2, where counting null as 0 would give 2 and 0.
        Assert.Equal(new object[] { 3.0, 2.0 }, new[] { xls.GetCellValue(1, 1), xls.GetCellValue(1, 2) });
    }

    [Fact]
    public void RangeComparerNamesWhichRangeLiesInsideTheOther()
    {
        var big = new TXlsCellRange(1, 1, 10, 10);
        var small = new TXlsCellRange(2, 2, 3, 3);
        // Cells are given as top, left, bottom, right: A1:J10 holds B2:C3, and swapping the
        // arguments flips the result.
        Assert.Equal(App.Reporting.Values.AnchorKind.Range2InRange1, App.Reporting.Values.RangeComparer.CompareRanges(big, small));
        Assert.Equal(App.Reporting.Values.AnchorKind.Range1InRange2, App.Reporting.Values.RangeComparer.CompareRanges(small, big));
    }

    [Fact]
    public void EmptyBandIsRemoved()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "<#Items.Name>");
        xls.SetCellValue(2, 1, "end");
        xls.SetNamedRange(new TXlsNamedRange("__Items__", 0, 1, 1, 1, 1, 1, 0));
        var report = new FlexCelReport();
        report.AddTable("Items", new DataTable("Items") { Columns = { "Name" } });
        // With no records the band's only row is removed, so "end" moves up from row 2 to row 1.
        report.Run(xls);
        Assert.Equal("end", xls.GetCellValue(1, 1));
    }

    [Fact]
    public void DbValueGivesTheDefaultForAColumnPastTheLast()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "<#dbvalue(Items;1;1;none)>");
        xls.SetCellValue(1, 2, "<#dbvalue(Items;1;2;none)>");
        // Row and column indexes are zero-based: row 1, column 1 is record b's Qty, 3. Column 2
        // lies past Qty, the last column, so the default "none" comes back.
        NewReport().Run(xls);
        Assert.Equal(3.0, xls.GetCellValue(1, 1));
        Assert.Equal("none", System.Convert.ToString(xls.GetCellValue(1, 2)));
    }

    [Fact]
    public void BandCopiesMoveTheFormulasTotalsAndMergedCellsBelowIt()
    {
        // Builds the same template for any number of orders. The band is row 4, columns A to E,
        // with a formula in E4 that refers to its own row, a SUM below the band at B6 and merged
        // cells A8:C8 further down. Recalc fills in the formula results.
        XlsFile Run(params double[] amounts)
        {
            var xls = new XlsFile();
            xls.NewFile(1);
            xls.SetCellValue(4, 1, "<#Orders.Name>");
            xls.SetCellValue(4, 2, "<#Orders.Amount>");
            xls.SetCellValue(4, 5, new TFormula("=B4*10"));
            xls.SetCellValue(6, 2, new TFormula("=SUM(B4:B5)"));
            xls.MergeCells(8, 1, 8, 3);
            xls.SetNamedRange(new TXlsNamedRange("__Orders__", 0, 1, 4, 1, 4, 5, 0));
            var orders = new DataTable("Orders") { Columns = { "Name", { "Amount", typeof(double) } } };
            foreach (double a in amounts) orders.Rows.Add("o", a);
            var report = new FlexCelReport();
            report.AddTable("Orders", orders);
            report.Run(xls);
            xls.Recalc();
            return xls;
        }

        var full = Run(50, 150, 120.5);
        // Three records grow the band by two rows, so each copy of E4 refers to its own row. The
        // SUM moves from row 6 to 8 and its range stretches from B4:B5 to B4:B7. The lambda reads
        // column E for band rows and column B for row 8.
        Assert.Equal(new[] { "=B4*10", "=B5*10", "=B6*10", "=SUM(B4:B7)" }, new[] { 4, 5, 6, 8 }.Select(r => ((TFormula)full.GetCellValue(r, r == 8 ? 2 : 5)).Text).ToArray());
        // 50 + 150 + 120.5 = 320.5.
        Assert.Equal(320.5, ((TFormula)full.GetCellValue(8, 2)).Result);
        Assert.Equal(new TXlsCellRange(10, 1, 10, 3), full.CellMergedBounds(10, 1));

        var empty = Run();
        // With no orders the band row is deleted, so the SUM moves up to row 5 and the merged
        // cells to row 7, and the total is 0.
        Assert.Equal(0.0, ((TFormula)empty.GetCellValue(5, 2)).Result);
        Assert.Equal(new TXlsCellRange(7, 1, 7, 3), empty.CellMergedBounds(7, 1));
    }

    /// <summary>
    /// Each case must fail the run with a FlexCelException whose message contains the offending tag
    /// text. The cases are an unknown value, an unknown column of a bound table, an if with only a
    /// condition and one branch, and an unclosed quote.
    /// </summary>
    [Theory]
    [InlineData("<#NoSuchValue>", "NoSuchValue")]
    [InlineData("<#Items.NoColumn>", "NoColumn")]
    [InlineData("<#if(1>0;a)>", "if(1>0;a)")]
    [InlineData("<#Title(\"x)>", "\"x")]
    public void TagErrorsGiveTheReportErrorNamingTheTag(string cell, string named)
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, cell);
        // The Items band covers A1 so that the column tag is read inside a band of its table.
        xls.SetNamedRange(new TXlsNamedRange("__Items__", 0, 1, 1, 1, 1, 1, 0));
        var e = Assert.Throws<FlexCelException>(() => NewReport().Run(xls));
        Assert.Contains(named, e.Message);
    }

    /// <summary>
    /// User function that converts its first argument to double and doubles it; it is registered as
    /// "twice" further down.
    /// </summary>
    private class Twice : TFlexCelUserFunction
    {
        public override object Evaluate(object[] parameters) { return System.Convert.ToDouble(parameters[0]) * 2; }
    }

    [Fact]
    public void DetailBandRepeatsPerMasterRecordThroughTheDataSetRelation()
    {
        var ds = new DataSet();
        var master = ds.Tables.Add("Orders");
        master.Columns.Add("Id", typeof(int));
        master.Rows.Add(1);
        master.Rows.Add(2);
        var detail = ds.Tables.Add("Lines");
        detail.Columns.Add("OrderId", typeof(int));
        detail.Columns.Add("Item", typeof(string));
        detail.Rows.Add(1, "x");
        detail.Rows.Add(2, "y");
        detail.Rows.Add(2, "z");
        ds.Relations.Add(master.Columns[0], detail.Columns[0]);

        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "Order <#Orders.Id>");
        xls.SetCellValue(2, 1, "<#Lines.Item> <#twice(<#Lines.OrderId>)> <#lookup(Lines;Item;z;OrderId)>");
        xls.SetCellValue(3, 1, "<#list(Lines.Item;,)>");
        // The Orders band, rows 1 to 3, nests the one-row Lines band at row 2. The DataSet
        // relation limits each order's lines to those carrying its Id.
        xls.SetNamedRange(new TXlsNamedRange("__Orders__", 0, 1, 1, 1, 3, 1, 0));
        xls.SetNamedRange(new TXlsNamedRange("__Lines__", 0, 1, 2, 1, 2, 1, 0));
        var report = new FlexCelReport();
        report.AddTable(ds);
        report.SetUserFunction("twice", new Twice());
        report.Run(xls);

        // Order 1 has line x and order 2 has lines y and z. twice doubles OrderId, giving 2 and 4.
        // lookup searches the whole Lines table for Item z, so it gives 2 even under order 1. list
        // joins each order's related items with a comma.
        Assert.Equal(new object[] { "Order 1", "x 2 2", "x", "Order 2", "y 4 2", "z 4 2", "y,z" },
            new[] { 1, 2, 3, 4, 5, 6, 7 }.Select(r => xls.GetCellValue(r, 1)).ToArray());
    }

    [Fact]
    public void IncludeRunsTheIncludedTemplateAndInsertsItsNamedRange()
    {
        var sub = new XlsFile();
        sub.NewFile(1);
        sub.SetCellValue(1, 1, "<#Title> inc");
        sub.SetCellValue(2, 1, "second");
        sub.SetNamedRange(new TXlsNamedRange("Block", 0, 1, 1, 1, 2, 1, 0));
        var data = new System.IO.MemoryStream();
        // The included template is passed over as xlsx bytes, and the GetInclude handler returns
        // them for the file named in the tag.
        sub.Save(data, TFileFormats.Xlsx);

        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "<#include(sub.xlsx;Block;FullUp)>");
        xls.SetCellValue(2, 1, "below");
        var report = NewReport();
        report.GetInclude += (sender, e) => e.IncludeData = data.ToArray();
        report.Run(xls);

        // The included Block runs with this report's values, so its Title becomes Hello. Its two
        // rows replace the tag's one row, pushing "below" from row 2 to row 3.
        Assert.Equal(new object[] { "Hello inc", "second", "below" }, new[] { 1, 2, 3 }.Select(r => xls.GetCellValue(r, 1)).ToArray());
    }

    [Fact]
    public void APictureNamedByATagGetsTheImageOfEachRecordAndIsCopiedWithTheBand()
    {
        var xls = RenderShapeTests.WorkbookWithARedPicture(); // picture "Logo" over B3:D9
        // Naming the shape with a tag binds the picture to each record's Img column.
        xls.GetObjectProperties(1, false).ShapeName = "<#Items.Img>";
        xls.SetCellValue(3, 1, "<#Items.Name>");
        // The band, rows 3 to 9 and columns A to D, contains the picture, so each record gets a
        // seven-row copy starting at rows 3, 10 and 17.
        xls.SetNamedRange(new TXlsNamedRange("__Items__", 0, 1, 3, 1, 9, 4, 0));
        var items = new DataTable("Items");
        items.Columns.Add("Name", typeof(string));
        items.Columns.Add("Img", typeof(byte[]));
        items.Rows.Add("a", new byte[] { 0x89, (byte)'P', 1 });
        // Record b has no image, and the asserts expect no picture in its copy.
        items.Rows.Add("b", null);
        items.Rows.Add("c", new byte[] { 0x89, (byte)'P', 3 });
        var report = new FlexCelReport();
        report.AddTable("Items", items);
        report.Run(xls);

        var ms = new System.IO.MemoryStream();
        // Saving and reopening checks what is written to the file, not only the objects in memory.
        xls.Save(ms, TFileFormats.Xlsx);
        ms.Position = 0;
        var read = new XlsFile(true);
        read.Open(ms);
        var pictures = Enumerable.Range(1, read.ObjectCount).OrderBy(i => read.GetObjectProperties(i, false).Anchor.Row1).ToArray();
        // Only records a and c keep a picture, each anchored at the top of its copy.
        Assert.Equal(new[] { 3, 17 }, pictures.Select(i => read.GetObjectProperties(i, false).Anchor.Row1));
        // The third byte differs per record, so it shows which record's image each picture holds.
        Assert.Equal(new byte[] { 1, 3 }, pictures.Select(i => read.GetImage(i, null)[2]));
        // Two extra copies add 14 rows, so the cell checked here sat at row 10 before the band
        // grew.
        Assert.Equal("Logo above", read.GetCellValue(24, 5));
    }
}
