using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FlexCel.Core;
using FlexCel.Pdf;
using FlexCel.Render;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part3;

// GDI+ under Mono is not safe to use from parallel tests.
[Collection("System.Drawing")]
public class PdfExportTests
{
    /// <summary>
    /// Code page 28591 (ISO-8859-1) maps each byte to one char, so string indexes equal byte
    /// offsets. The stream slices and the xref checks below depend on that.
    /// </summary>
    private static string Latin1(byte[] data) => Encoding.GetEncoding(28591).GetString(data);

    // The text of every FlateDecode stream of the file.
    internal static string Inflated(byte[] pdf)
    {
        var sb = new StringBuilder();
        string s = Latin1(pdf);
        // This expects each "stream" keyword to be followed by LF alone; a stream opened with CRLF
        // would be read from one byte too late.
        foreach (Match m in Regex.Matches(s, @"/FlateDecode[^>]*>>\s*stream\n"))
        {
            int start = m.Index + m.Length;
            // end is where the newline before "endstream" sits, so that newline is left out of the
            // data.
            int end = s.IndexOf("\nendstream", start, StringComparison.Ordinal);
            // The two bytes skipped are the zlib header, which DeflateStream does not read. The
            // Adler-32 checksum at the end stays in the slice, but decoding stops at the final
            // deflate block.
            using (var z = new DeflateStream(new MemoryStream(pdf, start + 2, end - start - 2), CompressionMode.Decompress))
            using (var r = new StreamReader(z, Encoding.GetEncoding(28591)))
                sb.Append(r.ReadToEnd());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Text is drawn as uppercase hex strings; for example "Hi" becomes 4869.
    /// </summary>
    internal static string Hex(string s) => string.Concat(Encoding.ASCII.GetBytes(s).Select(b => b.ToString("X2")));

    [Fact]
    public void WorkbookExportsToPdfWithItsCellTextAndEmbeddedFont()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        TFlxFormat fmt = (TFlxFormat)xls.GetDefaultFormat.Clone();
        var borders = new TFlxBorders();
        borders.SetAllBorders(TFlxBorderStyle.Medium, TExcelColor.FromArgb(0, 0, 255));
        fmt.Borders = borders;
        fmt.FillPattern = new TFlxFillPattern { Pattern = TFlxPatternStyle.Solid, FgColor = TExcelColor.FromArgb(255, 255, 0) };
        xls.SetCellValue(1, 1, "Hello", xls.AddFormat(fmt));
        xls.SetCellValue(2, 2, 42.5);
        byte[] pdf;
        using (var ms = new MemoryStream())
        {
            using (var export = new FlexCelPdfExport(xls, true)) export.Export(ms);
            pdf = ms.ToArray();
        }
        string text = Latin1(pdf);
        Assert.StartsWith("%PDF-", text);
        Assert.EndsWith("%%EOF\n", text);
        Assert.Contains("/FontFile2", text);
        string contents = Inflated(pdf);
        Assert.Contains("<" + Hex("Hello") + "> Tj", contents);
        Assert.Contains("<" + Hex("42.5") + "> Tj", contents);
        Assert.Contains("1 1 0 rg", contents);      // the yellow fill
        Assert.Contains("0 0 1 RG 1.5 w", contents); // the medium blue borders

        // every object the cross reference table points at starts there.
        int xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
        // Entries are a 10-digit offset, a 5-digit generation and "n" for objects in use. Object 0
        // is free ("f") and is skipped, so the first offset found belongs to object 1.
        var offsets = Regex.Matches(text.Substring(xref), @"(\d{10}) 00000 n").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.NotEmpty(offsets);
        // This holds only while objects are numbered from 1 with no gaps and none is free.
        for (int i = 0; i < offsets.Count; i++) Assert.StartsWith((i + 1) + " 0 obj", text.Substring(offsets[i]));
    }

    [Fact]
    public void ASheetWiderThanThePageGoesOnMorePages()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        for (int c = 1; c <= 30; c++) xls.SetCellValue(1, c, "c" + c);
        using (var ms = new MemoryStream())
        {
            var export = new FlexCelPdfExport { Workbook = xls };
            export.BeginExport(ms);
            export.ExportAllVisibleSheets(false, null);
            export.EndExport();
            // Two to nine pages pass; one page fails, and so would 10 to 19.
            Assert.Matches(@"/Count [2-9]", Latin1(ms.ToArray()));
        }
    }

    private static byte[] ExportAllVisibleSheets(ExcelFile xls)
    {
        using (var ms = new MemoryStream())
        using (var export = new FlexCelPdfExport(xls, true))
        {
            export.BeginExport(ms);
            export.ExportAllVisibleSheets(false, null);
            export.EndExport();
            return ms.ToArray();
        }
    }

    // The x where each text is drawn.
    private static string X(string contents, string text) => Regex.Match(contents, @"1 0 0 -1 ([\d.]+) [\d.]+ Tm\s*<" + Hex(text) + "> Tj").Groups[1].Value;

    // 1234, =A1+1, 1234.5 in #,##0.00 and -1234.5 in #,##0.00;[Red]-#,##0.00 down column A.
    internal static XlsFile NumbersInTheirFormats()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        TFlxFormat money = (TFlxFormat)xls.GetDefaultFormat.Clone();
        money.Format = "#,##0.00";
        xls.SetCellValue(1, 1, 1234.0);
        xls.SetCellValue(2, 1, new TFormula("=A1+1"));
        xls.SetCellValue(3, 1, 1234.5, xls.AddFormat(money));
        money.Format = "#,##0.00;[Red]-#,##0.00";
        xls.SetCellValue(4, 1, -1234.5, xls.AddFormat(money));
        // Recalc gives A2 its result 1235 before export.
        xls.Recalc();
        return xls;
    }

    [Fact]
    public void CellsShowInTheirNumberFormatsAndNumbersOfFormulasAlignRight()
    {
        XlsFile xls = NumbersInTheirFormats();
        string contents = Inflated(ExportAllVisibleSheets(xls));
        Assert.Contains("<" + Hex("1,234.50") + "> Tj", contents);
        // The red colour must be set before the negative value, with no other hex string in
        // between.
        Assert.Matches(@"1 0 0 rg[^<]*<" + Hex("-1,234.50") + "> Tj", contents); // red, as its format says
        // Both numbers have four digits, so the same right edge puts them at the same x.
        Assert.NotEqual("", X(contents, "1234"));
        Assert.Equal(X(contents, "1234"), X(contents, "1235"));
    }

    [Fact]
    public void APicturePastTheLastCellIsPrinted()
    {
        XlsFile xls = RenderShapeTests.WorkbookWithARedPicture(); // over B3:C8
        xls.DeleteRange(new TXlsCellRange(10, 5, 10, 5), TFlxInsertMode.NoneDown); // its one cell, E10
        // With E10 gone, the used range ends at A1, well before the picture.
        xls.SetCellValue(1, 1, "a");
        Assert.Contains("/Image", Latin1(ExportAllVisibleSheets(xls)));
    }

    [Fact]
    public void ThePdfPrintsThePrintAreaAndTheHtmlShowsAPicturePastTheLastCell()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        for (int r = 1; r <= 10; r++) for (int c = 1; c <= 5; c++) xls.SetCellValue(r, c, "R" + r + "C" + c);
        xls.SetNamedRange(new TXlsNamedRange(TXlsNamedRange.GetInternalName(InternalNameRange.Print_Area), 1, 1, 2, 2, 4, 3, 32)); // B2:C4
        string[] printed = { "R2C2", "R2C3", "R3C2", "R3C3", "R4C2", "R4C3" };
        // Exactly these six texts must be drawn, row by row, and nothing else from the sheet.
        Assert.Equal(printed.Select(t => "<" + Hex(t) + "> Tj"), Regex.Matches(Inflated(ExportAllVisibleSheets(xls)), "<[0-9A-F]+> Tj").Cast<Match>().Select(m => m.Value));

        XlsFile picture = RenderShapeTests.WorkbookWithARedPicture(); // over B3:C8
        picture.DeleteRange(new TXlsCellRange(10, 5, 10, 5), TFlxInsertMode.NoneDown); // its one cell, E10
        picture.SetCellValue(1, 1, "a");
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            new FlexCelHtmlExport(picture, false).Export(Path.Combine(dir, "book.html"));
            Assert.Contains("<img ", File.ReadAllText(Path.Combine(dir, "book.html")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void PrintToFitScalesTheSheetToThePagesAsked()
    {
        var xls = new XlsFile();
        xls.NewFile(1);
        for (int r = 1; r <= 200; r++) for (int c = 1; c <= 30; c++) xls.SetCellValue(r, c, "c" + c);
        // as Exporter.GetExportToPDFstream sets it: one page wide, as many tall as needed.
        xls.PrintLandscape = true;
        xls.PrintToFit = true;
        xls.PrintNumberOfHorizontalPages = 1;
        // Zero leaves the height free, so only the width is fitted.
        xls.PrintNumberOfVerticalPages = 0;
        // Fitting 30 columns into one landscape width still leaves 200 rows on three pages.
        Assert.Contains("/Count 3", Latin1(ExportAllVisibleSheets(xls)));
        xls.PrintNumberOfVerticalPages = 1;
        Assert.Contains("/Count 1", Latin1(ExportAllVisibleSheets(xls)));
    }

    [Fact]
    public void AHiddenSheetIsNotExported()
    {
        var xls = new XlsFile();
        xls.NewFile(2);
        xls.SetCellValue(1, 1, "shown");
        // Later cell values go to Sheet2.
        xls.ActiveSheet = 2;
        xls.SetCellValue(1, 1, "hidden");
        var ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            ZipArchiveEntry entry = zip.GetEntry("xl/workbook.xml");
            string xml;
            using (var r = new StreamReader(entry.Open())) xml = r.ReadToEnd();
            // The entry is removed and added again, so the rewritten XML is the only workbook
            // part.
            entry.Delete();
            // If the saved XML does not have exactly this text, nothing is hidden and the check
            // for "hidden" fails.
            using (var w = new StreamWriter(zip.CreateEntry("xl/workbook.xml").Open())) w.Write(xml.Replace("<sheet name=\"Sheet2\"", "<sheet state=\"hidden\" name=\"Sheet2\""));
        }
        ms.Position = 0;
        var read = new XlsFile();
        read.Open(ms);
        string contents = Inflated(ExportAllVisibleSheets(read));
        Assert.Contains("<" + Hex("shown") + "> Tj", contents);
        Assert.DoesNotContain("<" + Hex("hidden") + "> Tj", contents);
    }

    /// <summary>
    /// The "signature" is the SHA-256 of every byte passed to Write. EstimateLength returns 32, the
    /// hash's length in bytes, for the space kept for it.
    /// </summary>
    private class HashSigner : TPdfSigner
    {
        private readonly MemoryStream data = new MemoryStream();
        public override void Write(byte[] buffer, int offset, int count) => data.Write(buffer, offset, count);
        public override byte[] GetSignature() { using (var sha = SHA256.Create()) return sha.ComputeHash(data.ToArray()); }
        public override int EstimateLength() => 32;
    }

    private class HashSignerFactory : TPdfSignerFactory
    {
        public override TPdfSigner CreateSigner() => new HashSigner();
    }

    [Fact]
    public void SignatureCoversTheFileButItsContents()
    {
        byte[] pdf;
        using (var ms = new MemoryStream())
        {
            var writer = new PdfWriter();
            writer.Sign(new TPdfSignature(new HashSignerFactory(), "Signature1", "approved", null, null));
            writer.BeginDoc(ms);
            // 595 by 842 points is an A4 page.
            writer.NewPage(595, 842);
            using (var font = new Font("Arial", 10)) writer.DrawString("signed", font, Brushes.Black, 50, 50);
            writer.EndDoc();
            pdf = ms.ToArray();
        }
        string text = Latin1(pdf);
        // The signed bytes are [0, len1) and [start2, start2+len2); the gap between them holds
        // /Contents.
        var range = Regex.Match(text, @"/ByteRange \[0 (\d+) (\d+) (\d+)\s*\]");
        int len1 = int.Parse(range.Groups[1].Value), start2 = int.Parse(range.Groups[2].Value), len2 = int.Parse(range.Groups[3].Value);
        Assert.Equal(pdf.Length, start2 + len2);
        byte[] signed = pdf.Take(len1).Concat(pdf.Skip(start2).Take(len2)).ToArray();
        string expected;
        using (var sha = SHA256.Create()) expected = string.Concat(sha.ComputeHash(signed).Select(b => b.ToString("X2")));
        // The gap must start with "<" and the hash in uppercase hex, as "X2" writes it.
        Assert.StartsWith("<" + expected, text.Substring(len1));
        // Value 3 sets both SignaturesExist and AppendOnly.
        Assert.Contains("/SigFlags 3", text);
    }

    [Fact]
    public void HyperlinkAndConditionalFormatOfAnXlsReachTheHtmlAndPdf()
    {
        // made with LibreOffice: A1 "Example" links to https://example.com/page; B1 (150) and B2 (50) have the
        // conditional format "cell value > 100": red solid fill, white bold text.
        var xls = new XlsFile();
        xls.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Part3", "LinkAndConditionalFormat.xls"));
        Assert.Equal(1, xls.HyperLinkCount);

        var html = new StringWriter();
        new FlexCelHtmlExport(xls, true).Export(html, null);
        string s = html.ToString();
        Assert.Contains("<a href=\"https://example.com/page\">Example</a>", s);
        string cls = Regex.Match(s, @"\.(flx\d+) \{\s*background-color:#FF0000;\s*color:#FFFFFF;").Groups[1].Value;
        Assert.NotEqual("", cls);
        // 150 is over 100 and gets the rule's class, while 50 must not. The [^\n]* keeps each
        // match within one line.
        Assert.Matches("<td class=\"" + cls + "\">[^\n]*>150<", s);
        Assert.DoesNotMatch("<td class=\"" + cls + "\">[^\n]*>50<", s);

        using (var ms = new MemoryStream())
        {
            using (var export = new FlexCelPdfExport(xls, true)) export.Export(ms);
            string contents = Inflated(ms.ToArray());
            Assert.Contains("1 0 0 rg", contents); // the red fill
            Assert.Contains("1 1 1 rg", contents); // the white text
        }
    }
}
