/*
 * Builds small xlsx packages and workbooks in memory, opens them with XlsFile, and checks what the
 * reader makes of shared and array formulas, hidden rows and inline strings, both straight after
 * reading and after a save and reopen. The first test writes every package part by hand into a
 * ZipArchive, so the workbook, its relationships and the sheet XML are exactly what the reader
 * gets. The second test builds its workbook through the API and only checks a formula's text after
 * the round trip.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class XlsxRowReaderTests
{
    /// <summary>Shared formulas take the offset of their cell, an array formula's cell its value; a hidden row and an inline string keep through a save.</summary>
    [Fact]
    public void SharedFormulasHiddenRowsAndInlineStrings()
    {
        // Namespace for relationship types. It is joined with a suffix for each Type attribute and
        // also serves as the r prefix in workbook.xml.
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        MemoryStream ms = new MemoryStream();
        // leaveOpen is true so ms still holds the bytes once the archive is disposed. Disposing is
        // what finishes the zip, so ms is read only after this block.
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Add(string name, string xml)
            {
                // UTF8Encoding(false) writes each part without a byte-order mark.
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
            }
            Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>");
            Add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            Add("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + rel + "\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            // B1 defines shared formula 0 over B1:B3, while B2 and B3 only name si 0, so their
            // text must be derived by shifting A1*2 by their row offset. The third row has no r
            // attribute and its first cell no reference, so the reader has to place them by
            // position, as row 3, column A.
            Add("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                + "<row r=\"1\"><c r=\"A1\"><v>1</v></c><c r=\"B1\"><f t=\"shared\" ref=\"B1:B3\" si=\"0\">A1*2</f><v>2</v></c><c r=\"C1\"><f t=\"array\" ref=\"C1\">SUM(A1:B1*2)</f><v>6</v></c></row>"
                + "<row r=\"2\" hidden=\"1\"><c r=\"B2\"><f t=\"shared\" si=\"0\"/><v>4</v></c></row>"
                + "<row><c t=\"inlineStr\"><is><t>in</t></is></c><c r=\"B3\"><f t=\"shared\" si=\"0\"/><v>0</v></c></row></sheetData></worksheet>");
        }
        XlsFile xls = new XlsFile();
        xls.Open(new MemoryStream(ms.ToArray()));
        // B2 is one row below B1, so A1 shifts to A2, and the cached value 4 is kept as the
        // formula's result.
        Assert.Equal("=A2*2", ((TFormula)xls.GetCellValue(2, 2)).Text);
        Assert.Equal(4.0, ((TFormula)xls.GetCellValue(2, 2)).Result);
        Assert.Equal("in", xls.GetCellValue(3, 1));
        // The array formula cell C1 is expected to give its cached value 6 here, not a TFormula.
        Assert.Equal(6.0, xls.GetCellValue(1, 3));

        MemoryStream saved = new MemoryStream();
        xls.Save(saved, TFileFormats.Xlsx);
        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(saved.ToArray()));
        // Row 2 was marked hidden and reads back with height 0.
        Assert.Equal(0, back.GetRowHeight(2));
        // B3 is two rows below B1, so after the save its shared formula reads A3*2.
        Assert.Equal("=A3*2", ((TFormula)back.GetCellValue(3, 2)).Text);
        Assert.Equal("in", back.GetCellValue(3, 1));
    }

    /// <summary>A cell's formula may name a sheet that comes after its own, and a defined name.</summary>
    [Fact]
    public void FormulasReadAfterAllSheetsAndNames()
    {
        // The formula at E5 names Sheet2, which follows the formula's own sheet, and the defined
        // name Price, and both must resolve when the file is read back.
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        xls.SetNamedRange(new TXlsNamedRange("Price", 0, 1, 1, 1, 1, 1, 0));
        xls.SetCellValue(5, 5, new TFormula("=Sheet2!A1+Price"));
        MemoryStream saved = new MemoryStream();
        xls.Save(saved, TFileFormats.Xlsx);
        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(saved.ToArray()));
        Assert.Equal("=Sheet2!A1+Price", ((TFormula)back.GetCellValue(5, 5)).Text);
    }
}
