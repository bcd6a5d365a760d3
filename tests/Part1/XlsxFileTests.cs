/*
 * Round-trip tests for reading and writing .xlsx through XlsFile. One test builds a workbook in
 * memory, saves it to a temp file, and reads back values, formats, merges, sizes and names.
 * Another checks that shadow and outline font styles stay distinct through a save to a stream. The
 * last assembles a package by hand with ZipArchive, in the layout a spreadsheet application
 * writes, then checks what opening it yields and what survives a resave. The tests share no state:
 * each creates its own XlsFile and storage.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class XlsxFileTests
{
    [Fact]
    public void SavedXlsxReadsBackValuesFormatsMergedCellsAndWidths()
    {
        XlsFile xls = new XlsFile(true);
        // Two sheets are created and the test works on the second, so sheet 1 keeps its default
        // name, Sheet1, which the read-back checks.
        xls.NewFile(2);
        xls.ActiveSheet = 2;
        // The ampersand in the sheet name, like the angle brackets in the A1 text, must be escaped
        // in the saved XML and must come back unchanged.
        xls.SheetName = "Data & more";
        // The default format is edited and registered with AddFormat, and only cells given the
        // returned index XF use it, so A1 is expected to read back with no fill.
        TFlxFormat fmt = xls.GetDefaultFormat;
        fmt.Format = "0.000";
        fmt.Font.Style = TFlxFontStyles.Bold;
        fmt.HAlignment = THFlxAlignment.center;
        fmt.FillPattern.Pattern = TFlxPatternStyle.Solid;
        fmt.FillPattern.FgColor = System.Drawing.Color.SkyBlue;
        fmt.Borders.SetAllBorders(TFlxBorderStyle.Thin, System.Drawing.Color.Black);
        // Bottom is set after SetAllBorders so that it overrides that one edge while the others
        // stay thin black; the read-back checks Left as thin and Bottom as medium red.
        fmt.Borders.Bottom = new TFlxOneBorder(TFlxBorderStyle.Medium, System.Drawing.Color.Red);
        int XF = xls.AddFormat(fmt);
        xls.SetCellValue(1, 1, new TRichString("<Name>"));
        xls.SetCellValue(2, 1, 42.5, XF);
        xls.SetCellValue(3, 2, true);
        // Column 28 is AB; the date is stored as its OLE Automation serial and reads back as that
        // double, not as a DateTime.
        xls.SetCellValue(4, 28, new DateTime(2020, 2, 29));
        // Merges row 1, columns 1 to 3; the read-back queries only C1 and expects the whole A1:C1
        // range.
        xls.MergeCells(1, 1, 1, 3);
        xls.SetColWidth(2, 5000);
        xls.SetRowHeight(3, 600);
        xls.SetNamedRange(new TXlsNamedRange(TXlsNamedRange.GetInternalName(InternalNameRange.Print_Area), 2, 2, 1, 1, 3, 2, 32));
        // Price must resolve to A2 of the second sheet, because the formula =Price*2 written after
        // reopening has to evaluate to 42.5 * 2 = 85.
        xls.SetNamedRange(new TXlsNamedRange("Price", 0, 2, 2, 1, 2, 1, 0));

        // A new GUID per run keeps concurrent runs from sharing a file, and the finally block
        // deletes the file even when an assertion fails.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            xls.Save(file);
            XlsFile back = new XlsFile(file);
            Assert.Equal(2, back.SheetCount);
            Assert.Equal("Sheet1", back.GetSheetName(1));
            back.ActiveSheet = 2;
            Assert.Equal("Data & more", back.SheetName);
            Assert.Equal("<Name>", back.GetCellValue(1, 1));
            Assert.Equal(42.5, back.GetCellValue(2, 1));
            TFlxFormat f = back.GetFormat(back.GetCellFormat(2, 1));
            Assert.Equal("0.000", f.Format);
            Assert.Equal(TFlxFontStyles.Bold, f.Font.Style);
            Assert.Equal(THFlxAlignment.center, f.HAlignment);
            Assert.Equal(TFlxPatternStyle.Solid, f.FillPattern.Pattern);
            // Only the low 24 bits are compared, so the alpha byte does not affect the color
            // check.
            Assert.Equal(System.Drawing.Color.SkyBlue.ToArgb() & 0xFFFFFF, f.FillPattern.FgColor.RGB & 0xFFFFFF);
            Assert.Equal(TFlxBorderStyle.Thin, f.Borders.Left.Style);
            Assert.Equal(TFlxBorderStyle.Medium, f.Borders.Bottom.Style);
            Assert.Equal(0xFF0000, f.Borders.Bottom.Color.RGB & 0xFFFFFF);
            Assert.Equal(TFlxPatternStyle.None, back.GetFormat(back.GetCellFormat(1, 1)).FillPattern.Pattern);
            Assert.Equal(true, back.GetCellValue(3, 2));
            Assert.Equal(new DateTime(2020, 2, 29).ToOADate(), back.GetCellValue(4, 28));
            Assert.Equal(new TXlsCellRange(1, 1, 1, 3), back.CellMergedBounds(1, 3));
            Assert.Equal(5000, back.GetColWidth(2));
            Assert.Equal(600, back.GetRowHeight(3));
            // The formula goes into row 5, column 1 of the active second sheet; RecalcCell with
            // sheet 2 evaluates it immediately.
            back.SetCellValue(5, 1, new TFormula("=Price*2"));
            Assert.Equal(85.0, back.RecalcCell(2, 5, 1, true));
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>A font's shadow and its outline stay apart through an .xlsx save (the font's shadow and outline elements).</summary>
    [Fact]
    public void FontShadowAndOutlineSurviveXlsxSave()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        TFlxFormat shadow = xls.GetDefaultFormat;
        shadow.Font.Style = TFlxFontStyles.Shadow;
        // Shadow and outline are put on separate formats, so each cell's read-back shows whether
        // its own flag came back rather than the other one.
        xls.SetCellValue(1, 1, "shadow", xls.AddFormat(shadow));
        TFlxFormat outline = xls.GetDefaultFormat;
        outline.Font.Style = TFlxFontStyles.Outline;
        xls.SetCellValue(1, 2, "outline", xls.AddFormat(outline));
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);
        XlsFile back = new XlsFile();
        // ToArray copies the saved bytes into a fresh stream at position 0, so reading does not
        // depend on where Save left ms.
        back.Open(new MemoryStream(ms.ToArray()));
        Assert.Equal(TFlxFontStyles.Shadow, back.GetFormat(back.GetCellFormat(1, 1)).Font.Style);
        Assert.Equal(TFlxFontStyles.Outline, back.GetFormat(back.GetCellFormat(1, 2)).Font.Style);
    }

    /// <summary>The layout Excel writes: shared strings (one with rich text runs), styles with built-in and custom number formats, a formula with its cached result, an error.</summary>
    [Fact]
    public void OpensAnXlsxInExcelsLayout()
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        MemoryStream ms = new MemoryStream();
        // leaveOpen true keeps ms usable after the archive is disposed; disposal at the end of the
        // using block writes the zip directory, which is why the stream is rewound and opened only
        // afterwards.
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Add(string name, string xml)
            {
                // UTF8Encoding(false) writes no byte order mark, so each part starts directly with
                // the XML declaration.
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" + xml);
            }
            Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/></Types>");
            Add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "/officeDocument\" Target=\"xl/workbook.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/><Relationship Id=\"rId3\" Type=\"" + rel + "/extended-properties\" Target=\"docProps/app.xml\"/></Relationships>");
            Add("docProps/core.xml", "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><dc:title>Q3 orders</dc:title><dc:creator>Ann</dc:creator><cp:lastModifiedBy>Bob</cp:lastModifiedBy><dcterms:created xsi:type=\"dcterms:W3CDTF\">2020-02-29T10:30:00Z</dcterms:created></cp:coreProperties>");
            Add("docProps/app.xml", "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Application>Microsoft Excel</Application><TitlesOfParts><vector size=\"1\" baseType=\"lpstr\"><lpstr>Totals</lpstr></vector></TitlesOfParts></Properties>");
            // The relationships are listed out of id order, and one Target is absolute from the
            // package root while the others are relative to xl/, so the reader has to resolve both
            // forms.
            Add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId3\" Type=\"" + rel + "/styles\" Target=\"styles.xml\"/><Relationship Id=\"rId4\" Type=\"" + rel + "/sharedStrings\" Target=\"sharedStrings.xml\"/><Relationship Id=\"rId2\" Type=\"" + rel + "/worksheet\" Target=\"worksheets/sheet2.xml\"/><Relationship Id=\"rId1\" Type=\"" + rel + "/worksheet\" Target=\"/xl/worksheets/sheet1.xml\"/></Relationships>");
            // Sheet order comes from the sheets element, not sheetId: Totals has sheetId 5 yet is
            // sheet 1, and its rId2 points at sheet2.xml.
            Add("xl/workbook.xml", "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + rel + "\"><workbookPr defaultThemeVersion=\"124226\"/><bookViews><workbookView xWindow=\"0\"/></bookViews><sheets><sheet name=\"Totals\" sheetId=\"5\" r:id=\"rId2\"/><sheet name=\"Raw\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            // The second string has two runs, the first bold, plus an rPh phonetic block; the
            // checks expect the runs joined as Big Sum and the phonetic text left out.
            Add("xl/sharedStrings.xml", "<sst xmlns=\"" + main + "\" count=\"2\" uniqueCount=\"2\"><si><t>Total</t></si><si><r><rPr><b/></rPr><t xml:space=\"preserve\">Big </t></r><r><t>Sum</t></r><rPh sb=\"0\" eb=\"1\"><t>x</t></rPh></si></sst>");
            // Format id 165 is custom and defined here, while 14 is a built-in id with no numFmt
            // entry, read back as m/d/yyyy; xf 2 combines the custom format with the italic
            // 14-point Arial font and right-aligned, wrapped text.
            Add("xl/styles.xml", "<styleSheet xmlns=\"" + main + "\"><numFmts count=\"1\"><numFmt numFmtId=\"165\" formatCode=\"#,##0.0 &quot;kg&quot;\"/></numFmts><fonts count=\"2\"><font><sz val=\"11\"/><color theme=\"1\"/><name val=\"Calibri\"/></font><font><i/><sz val=\"14\"/><color rgb=\"FFFF0000\"/><name val=\"Arial\"/></font></fonts><cellXfs count=\"3\"><xf numFmtId=\"0\" fontId=\"0\"/><xf numFmtId=\"14\" fontId=\"0\" applyNumberFormat=\"1\"/><xf numFmtId=\"165\" fontId=\"1\"><alignment horizontal=\"right\" wrapText=\"1\"/></xf></cellXfs></styleSheet>");
            // Row 2 has no element, yet A1:A2 is merged; columns B:C carry a custom width of 20.5
            // and column D a width of 9 without customWidth.
            Add("xl/worksheets/sheet2.xml", "<worksheet xmlns=\"" + main + "\"><dimension ref=\"A1:C3\"/><sheetViews><sheetView workbookViewId=\"0\"/></sheetViews><cols><col min=\"2\" max=\"3\" width=\"20.5\" customWidth=\"1\"/><col min=\"4\" max=\"4\" width=\"9\"/></cols><sheetData>"
                + "<row r=\"1\" spans=\"1:3\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" s=\"2\"><v>1234.5</v></c><c r=\"C1\" t=\"s\"><v>1</v></c></row>"
                + "<row r=\"3\" ht=\"30\" customHeight=\"1\"><c r=\"A3\" s=\"1\"><v>43890</v></c><c r=\"B3\"><f>B1*2</f><v>2469</v></c><c r=\"C3\" t=\"e\"><v>#DIV/0!</v></c><c r=\"D3\" t=\"str\"><f>\"a\"&amp;\"b\"</f><v>ab</v></c></row>"
                + "</sheetData><mergeCells count=\"1\"><mergeCell ref=\"A1:A2\"/></mergeCells><pageMargins left=\"0.7\" right=\"0.7\" top=\"0.75\" bottom=\"0.75\" header=\"0.3\" footer=\"0.3\"/></worksheet>");
            Add("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + main + "\"><sheetData/></worksheet>");
        }

        ms.Position = 0;
        XlsFile xls = new XlsFile();
        xls.Open(ms);
        Assert.Equal(2, xls.SheetCount);
        Assert.Equal("Totals", xls.GetSheetName(1));
        Assert.Equal("Raw", xls.GetSheetName(2));
        xls.ActiveSheet = 1;
        Assert.Equal("Total", xls.GetCellValue(1, 1));
        Assert.Equal("Big Sum", xls.GetCellValue(1, 3).ToString());
        Assert.Equal(1234.5, xls.GetCellValue(1, 2));
        TFlxFormat kg = xls.GetFormat(xls.GetCellFormat(1, 2));
        Assert.Equal("#,##0.0 \"kg\"", kg.Format);
        Assert.Equal("Arial", kg.Font.Name);
        // Size20 counts twentieths of a point: 14 * 20 = 280, the same scale under which the row
        // height of 30 reads back as 600.
        Assert.Equal(280, kg.Font.Size20);
        Assert.Equal(TFlxFontStyles.Italic, kg.Font.Style);
        Assert.Equal(THFlxAlignment.right, kg.HAlignment);
        Assert.True(kg.WrapText);
        Assert.Equal("m/d/yyyy", xls.GetFormat(xls.GetCellFormat(3, 1)).Format);
        Assert.Equal(43890.0, xls.GetCellValue(3, 1));
        // B3 has both a formula and a cached value; GetCellValue returns a TFormula carrying the
        // text and the cached 2469 as read from the file.
        TFormula sum = (TFormula)xls.GetCellValue(3, 2);
        Assert.Equal("=B1*2", sum.Text);
        Assert.Equal(2469.0, sum.Result);
        // A cell of type e yields the error value itself, not a string or a TFormula.
        Assert.Equal(TFlxFormulaErrorValue.ErrDiv0, xls.GetCellValue(3, 3));
        Assert.Equal("ab", ((TFormula)xls.GetCellValue(3, 4)).Result);
        // A2 is absent from sheetData, yet querying it still reports the A1:A2 merge.
        Assert.Equal(new TXlsCellRange(1, 1, 2, 1), xls.CellMergedBounds(2, 1));
        // A width of 20.5 characters times 256 gives 5248 units, while D's width of 9 without
        // customWidth is expected to fall back to the default column width.
        Assert.Equal(5248, xls.GetColWidth(3));
        Assert.Equal(xls.GetDefaultColWidth(), xls.GetColWidth(4));
        Assert.Equal(600, xls.GetRowHeight(3));
        xls.ActiveSheet = 2;
        // The second sheet's empty sheetData yields a row count of zero.
        Assert.Equal(0, xls.RowCount);
        // Application and last-saved-by are read on open; the checks after the resave show that
        // the title, author and creation time are written back too, and that Subject, absent from
        // the package, reads as null.
        Assert.Equal("Microsoft Excel", xls.GetStandardProperty(TPropertyId.NameOfCreatingApplication));
        Assert.Equal("Bob", xls.GetStandardProperty(TPropertyId.LastSavedBy));

        MemoryStream saved = new MemoryStream();
        xls.Save(saved, TFileFormats.Xlsx);
        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(saved.ToArray()));
        Assert.Equal("Q3 orders", back.GetStandardProperty(TPropertyId.Title));
        Assert.Equal("Ann", back.GetStandardProperty(TPropertyId.Author));
        Assert.Equal(new DateTime(2020, 2, 29, 10, 30, 0, DateTimeKind.Utc), back.GetStandardProperty(TPropertyId.CreateTimeDate));
        Assert.Null(back.GetStandardProperty(TPropertyId.Subject));
        back.ActiveSheet = 1;
        Assert.Equal("=B1*2", ((TFormula)back.GetCellValue(3, 2)).Text);
        Assert.Equal("Big Sum", back.GetCellValue(1, 3).ToString());
    }
}
