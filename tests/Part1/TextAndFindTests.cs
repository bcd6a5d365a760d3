/*
 * Tests text import and export, and find and replace. Delimited import must handle quoted fields,
 * thousands separators, percents, dates, booleans, text columns and skipped columns. Export is
 * checked in delimited and fixed-width form. Find walks by rows or by columns, and Replace returns
 * how many cells changed and may turn text into a number.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class TextAndFindTests
{
    [Fact]
    public void ImportsAndExportsDelimitedAndFixedWidthText()
    {
        // Parsing "1,234.5", "25%" and "3/1/2020" depends on the thread culture, so it is pinned
        // to en-US and restored in finally.
        CultureInfo old = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        try
        {
            XlsFile xls = new XlsFile(true);
            xls.NewFile(1);
            // Import starts at row 2, column 1. The quoted field holding ';' and doubled quotes
            // becomes one cell, and both \r\n and \n end a line. Text keeps "007" as written, Skip
            // leaves column D empty, and the short last row fills only two cells.
            xls.Import(new StringReader("Name;Amount;Code;Skip\r\n\"Smith; \"\"J\"\"\";1,234.5;007;x\nLee;25%;008;y\nTRUE;3/1/2020\n"), 2, 1, ';',
                new ColumnImportType[] { ColumnImportType.General, ColumnImportType.General, ColumnImportType.Text, ColumnImportType.Skip });
            Assert.Equal("Name", xls.GetCellValue(2, 1));
            Assert.Equal("Smith; \"J\"", xls.GetCellValue(3, 1));
            Assert.Equal(1234.5, xls.GetCellValue(3, 2));
            Assert.Equal("007", xls.GetCellValue(3, 3));
            Assert.Null(xls.GetCellValue(3, 4));
            Assert.Equal(0.25, xls.GetCellValue(4, 2));
            // The percent is stored as 0.25, with a format that shows it again as "25%".
            Assert.Equal("25%", xls.GetStringFromCell(4, 2).ToString());
            Assert.Equal(true, xls.GetCellValue(5, 1));
            Assert.Equal(new DateTime(2020, 3, 1).ToOADate(), xls.GetCellValue(5, 2));
            Assert.Equal("3/1/2020", xls.GetStringFromCell(5, 2).ToString());

            StringWriter csv = new StringWriter();
            // Exporting A3:C4 with ',' quotes the first field again with doubled inner quotes.
            // 1234.5 is written without its separator, and "25%" and "007" are written as shown.
            xls.Export(csv, new TXlsCellRange(3, 1, 4, 3), ',', false);
            Assert.Equal("\"Smith; \"\"J\"\"\",1234.5,007" + Environment.NewLine + "Lee,25%,008" + Environment.NewLine, csv.ToString());

            XlsFile fixedWidth = new XlsFile(true);
            fixedWidth.NewFile(1);
            // With widths 5 and 4, "AB   " keeps its trailing spaces and "12.5" becomes a number;
            // on the shorter second line, "3" still lands in column 2.
            fixedWidth.Import(new StringReader("AB   12.5\nCDEF 3"), 1, 1, new int[] { 5, 4 }, null);
            Assert.Equal("AB   ", fixedWidth.GetCellValue(1, 1));
            Assert.Equal(12.5, fixedWidth.GetCellValue(1, 2));
            Assert.Equal(3.0, fixedWidth.GetCellValue(2, 2));
            StringWriter fw = new StringWriter();
            fixedWidth.Export(fw, null, new int[] { 6, 5 }, 0, false, false);
            Assert.StartsWith("AB   ", fw.ToString());
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = old;
        }
    }

    [Fact]
    public void FindsAndReplacesCellText()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "apple pie");
        xls.SetCellValue(1, 2, "Apple");
        xls.SetCellValue(3, 1, "crab apple");
        xls.SetCellValue(2, 2, 5.0);

        TCellAddress first = xls.Find("apple", null, null, true, false, false, false);
        Assert.Equal(1, first.Row);
        Assert.Equal(1, first.Col);
        TCellAddress next = xls.Find("apple", null, first, true, true, false, false);
        Assert.Equal(2, next.Col);
        // With the last flag set, no cell matches, not even B1 "Apple".
        Assert.Null(xls.Find("apple", null, null, true, false, false, true));
        // From A1, this order reaches A3 before B1, whereas the call above went to B1 next.
        TCellAddress byCols = xls.Find("apple", null, first, false, false, false, false);
        Assert.Equal(3, byCols.Row);

        // The count is 3 because B1 "Apple" is replaced as well, so this match ignores case.
        Assert.Equal(3, xls.Replace("apple", "pear", null, true, false, false));
        Assert.Equal("pear pie", xls.GetCellValue(1, 1));
        Assert.Equal("pear", xls.GetCellValue(1, 2));
        Assert.Equal("crab pear", xls.GetCellValue(3, 1));
        // Replacing the number 5 with "7" stores the number 7.0, not text.
        Assert.Equal(1, xls.Replace(5.0, "7", null, false, false, true));
        Assert.Equal(7.0, xls.GetCellValue(2, 2));
    }
}
