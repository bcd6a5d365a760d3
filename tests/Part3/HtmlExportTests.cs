/*
 * Exports workbooks to HTML with FlexCelHtmlExport and checks the markup with string and regex
 * matching. The tests cover CSS classes for cell formats, escaped text, colspan and rowspan for
 * merged ranges, number formats, a separate stylesheet writer, and an image written next to the
 * HTML file. Two tests reuse workbooks built in other test classes:
 * PdfExportTests.NumbersInTheirFormats and RenderShapeTests.WorkbookWithARedPicture.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part3;

// GDI+ under Mono is not safe to use from parallel tests.
[Collection("System.Drawing")]
public class HtmlExportTests
{
    [Fact]
    public void SheetExportsToAnHtmlTableWithCssOfItsFormatsAndMergedCells()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        // Works on a clone of the default format, which AddFormat then registers, returning the
        // index that A1 uses.
        TFlxFormat fmt = (TFlxFormat)xls.GetDefaultFormat.Clone();
        fmt.FillPattern = new TFlxFillPattern { Pattern = TFlxPatternStyle.Solid, FgColor = TExcelColor.FromArgb(255, 255, 0) };
        fmt.Font.Style = TFlxFontStyles.Bold;
        xls.SetCellValue(1, 1, "Name <b>", xls.AddFormat(fmt));
        // A1:B1 is merged, so A1 should come out with colspan 2.
        xls.MergeCells(1, 1, 1, 2);
        xls.SetCellValue(2, 1, "x");
        xls.SetCellValue(2, 2, 7.0);

        var html = new StringWriter();
        new FlexCelHtmlExport(xls, true).Export(html, null);
        string s = html.ToString();

        // Finds the class whose rule starts with the yellow background. An empty group means no
        // such rule was written, which the next assert catches.
        string cls = Regex.Match(s, @"\.(flx\d+) \{\s*background-color:#FFFF00;").Groups[1].Value;
        Assert.NotEqual("", cls);
        // The class links the cell to its format, and the < and > in the value must be escaped.
        Assert.Contains("<td class=\"" + cls + "\" colspan=\"2\">Name &lt;b&gt;</td>", s);
        // Numbers align right through an inner div.
        Assert.Matches(@"<td class=""flx\d+""><div style=""text-align:right"">7</div></td>", s);
        // Two used rows give exactly two table rows.
        Assert.Equal(2, Regex.Matches(s, "<tr ").Count);
    }

    [Fact]
    public void CellsShowInTheirNumberFormatsAndNumbersOfFormulasAlignRight()
    {
        XlsFile xls = PdfExportTests.NumbersInTheirFormats();

        var html = new StringWriter();
        new FlexCelHtmlExport(xls, true).Export(html, null);
        string s = html.ToString();

        // The expected texts follow from the formats set in NumbersInTheirFormats, and the
        // negative value is also wrapped in a red span.
        Assert.Contains("<div style=\"text-align:right\">1235</div>", s);
        Assert.Contains("<div style=\"text-align:right\">1,234.50</div>", s);
        Assert.Contains("<div style=\"text-align:right\"><span style=\"color:#FF0000\">-1,234.50</span></div>", s);
    }

    [Fact]
    public void AMergedRangePastTheUsedCellsWidensTheTable()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "a");
        xls.SetCellValue(1, 2, "b");
        // Merges rows 2 to 3 and columns A to C, which reaches past the used column B and the used
        // rows.
        xls.MergeCells(2, 1, 3, 3);
        xls.SetCellValue(2, 1, "merged");

        var html = new StringWriter();
        new FlexCelHtmlExport(xls, true).Export(html, null);
        string s = html.ToString();

        Assert.Contains("rowspan=\"2\" colspan=\"3\">merged</td>", s);
        // Three col elements and three rows show that the table covers the merged range and not
        // only the cells with values.
        Assert.Equal(3, Regex.Matches(s, "<col ").Count);
        Assert.Equal(3, Regex.Matches(s, "<tr ").Count);
    }

    [Fact]
    public void CssGoesToItsOwnWriterWhenGiven()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "a");
        var css = new StringWriter();
        var html = new StringWriter();
        // When a TCssInformation is given, the styles go to css and the page links to the given
        // file name instead of embedding a style element.
        new FlexCelHtmlExport(xls, true).Export(html, new TCssInformation(css, "book.css"));
        Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"book.css\">", html.ToString());
        Assert.DoesNotContain("<style", html.ToString());
        Assert.Contains(".flx0 {", css.ToString());
    }

    [Fact]
    public void APictureIsWrittenBesideTheHtmlAndShownAtItsAnchorCell()
    {
        // A fresh temporary folder, so the generated image file can be found and removed
        // afterwards.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var export = new FlexCelHtmlExport(RenderShapeTests.WorkbookWithARedPicture(), false);
            export.Export(Path.Combine(dir, "book.html"));
            string s = File.ReadAllText(Path.Combine(dir, "book.html"));

            // Captures the src of the image. The pattern requires the image in the second cell of
            // a row whose first cell holds only a non-breaking space.
            string src = Regex.Match(s, @"<tr [^>]*>\s*<td[^>]*>&nbsp;</td>\s*<td[^>]*><div style=""position:relative""><img src=""([^""]+)""").Groups[1].Value;
            // Counting the rows that open before the first img tag gives the picture's row.
            Assert.Equal(3, Regex.Matches(s.Substring(0, s.IndexOf("<img ")), "<tr ").Count); // in B3
            // The image is the only generated image file, and it sits at src relative to the HTML
            // file's folder.
            Assert.Equal(new[] { Path.Combine(dir, src) }, export.GeneratedFiles.GetImageFiles());
            using (var img = new Bitmap(Path.Combine(dir, src)))
                Assert.Equal(Color.Red.ToArgb(), img.GetPixel(img.Width / 2, img.Height / 2).ToArgb());
        }
        finally { Directory.Delete(dir, true); }
    }
}
