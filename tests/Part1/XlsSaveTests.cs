using System;
using System.IO;
using System.IO.Compression;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

/// <summary>Saving .xls through the workbook globals and the cell records.</summary>
public class XlsSaveTests
{
    /// <summary>
    /// 5000 '€' plus "end" cannot be held in Latin-1, so it is stored as 5003 two-byte characters
    /// (10006 bytes). That is more than one BIFF8 record holds, so the string has to split across
    /// CONTINUE records.
    /// </summary>
    [Fact]
    public void SharedStringsGoOnInContinueRecords()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        string longText = new string('€', 5000) + "end";
        xls.SetCellValue(1, 1, longText);
        // Columns 1 + r % 3 spread the cells over A to C. The even rows carry non-ASCII text and
        // the odd rows plain text, so 8-bit and 16-bit strings mix in one large shared string
        // table.
        for (int r = 2; r <= 1500; r++) xls.SetCellValue(r, 1 + r % 3, (r % 2 == 0 ? "ünï " : "plain ") + r);
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);

        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(ms.ToArray()));
        Assert.Equal(longText, back.GetCellValue(1, 1));
        for (int r = 2; r <= 1500; r++) Assert.Equal((r % 2 == 0 ? "ünï " : "plain ") + r, back.GetCellValue(r, 1 + r % 3));
    }

    /// <summary>
    /// 2000 cells make the workbook stream well over 4096 bytes, so it lives in regular 512-byte
    /// sectors and not in the mini stream.
    /// </summary>
    [Fact]
    public void WorkbookStreamHasAsManySectorsAsItsSize()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        for (int r = 1; r <= 2000; r++) xls.SetCellValue(r, 1, r * 1.5);
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);
        byte[] f = ms.ToArray();
        // Sector n starts at 512 + 512 * n. Offset 76 is the first FAT sector and offset 48 the
        // first directory sector. Adding 128 skips the root entry, so the next entry is expected
        // to be the workbook stream.
        int fat = 512 + 512 * BitConverter.ToInt32(f, 76), entry = 512 + 512 * BitConverter.ToInt32(f, 48) + 128;
        // Offset 116 of an entry is its start sector and offset 120 its size. The chain is
        // followed through the first FAT sector only, so it must stay within sectors 0 to 127; a
        // negative link ends it.
        int sid = BitConverter.ToInt32(f, entry + 116), sectors = 1;
        while ((sid = BitConverter.ToInt32(f, fat + 4 * sid)) >= 0) sectors++;
        // For example, 1025 bytes need (1025 + 511) / 512 = 3 sectors.
        Assert.Equal((BitConverter.ToInt32(f, entry + 120) + 511) / 512, sectors);
    }

    /// <summary>The names of an .xls (of a sheet, built-in, one using another) and its formulas read back as text, through the file's NAME and EXTERNSHEET lists.</summary>
    [Fact]
    public void NamesAndFormulasSurviveXlsSaveAndOpen()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        xls.ActiveSheet = 2;
        xls.SheetName = "My sheet";
        // Rate belongs to sheet 2 and uses Base, which is global and defined only on the next
        // line.
        xls.SetNamedRange(new TXlsNamedRange("Rate", 2, 0, "=Base*2"));
        xls.SetNamedRange(new TXlsNamedRange("Base", 0, 0, "='My sheet'!$B$1"));
        xls.SetNamedRange(new TXlsNamedRange(TXlsNamedRange.GetInternalName(InternalNameRange.Print_Area), 2, 2, 1, 1, 3, 2, 32));
        xls.SetCellValue(1, 2, 4.0);
        // With B1 = 4 on "My sheet", Base = 4 and Rate = 8. Sheet1 is empty, so its SUM is 0 and
        // both the cached and the recalculated result are 8.
        xls.SetCellValue(2, 1, new TFormula("=Rate+SUM(Sheet1!A1:B2)", 8.0));
        // The external book is never opened; only the formula's text has to survive.
        xls.SetCellValue(3, 1, new TFormula("='[prices.xls]Data'!A1"));
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);

        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(ms.ToArray()));
        back.ActiveSheet = 2;
        Assert.Equal("=Rate+SUM(Sheet1!A1:B2)", ((TFormula)back.GetCellValue(2, 1)).Text);
        Assert.Equal(8.0, ((TFormula)back.GetCellValue(2, 1)).Result);
        Assert.Equal(8.0, back.RecalcCell(2, 2, 1, true));
        Assert.Equal("='[prices.xls]Data'!A1", ((TFormula)back.GetCellValue(3, 1)).Text);
        TXlsNamedRange area = back.GetNamedRange(2);
        // Comparing arrays checks all five fields in one assert.
        Assert.Equal(new object[] { TXlsNamedRange.GetInternalName(InternalNameRange.Print_Area), 2, 2, 1, 3 }, new object[] { area.Name, area.NameSheetIndex, area.SheetIndex, area.Top, area.Bottom });
    }

    /// <summary>An add-in function (EDATE) keeps one sheet entry and one name however often its formula is parsed: the .xls reopens after Recalc, and again after it is saved once more; a name calling it too.</summary>
    [Fact]
    public void AddInFunctionSurvivesRecalcAndXlsSaves()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, new DateTime(2024, 1, 15));
        xls.SetCellValue(1, 2, new TFormula("=EDATE(A1,1)"));
        xls.SetNamedRange(new TXlsNamedRange("NextMonth", 0, 0, "=EDATE(Sheet1!$A$1,1)"));
        xls.SetCellValue(1, 3, new TFormula("=NextMonth"));
        // The second pass saves a workbook that was itself read from .xls, so a save that added
        // another add-in entry or name would show here.
        for (int i = 0; i < 2; i++)
        {
            xls.Recalc();
            MemoryStream ms = new MemoryStream();
            xls.Save(ms, TFileFormats.Xls);
            // A fresh XlsFile means the next round sees only what was written to the file.
            xls = new XlsFile(true);
            xls.Open(new MemoryStream(ms.ToArray()));
            Assert.Equal("=EDATE(A1,1)", ((TFormula)xls.GetCellValue(1, 2)).Text);
            // 2024-01-15 is serial 45306; one month later, 2024-02-15, is 45306 + 31 = 45337.
            // Column 3 reaches it through the name.
            Assert.Equal(45337.0, xls.RecalcCell(1, 1, 2, true));
            Assert.Equal(45337.0, xls.RecalcCell(1, 1, 3, true));
        }
    }

    /// <summary>An add-in function goes to .xls as Excel writes it, which other readers calculate: an EXTERNNAME of the add-in SUPBOOK, that the formula's ptgNameX reaches through the add-in's EXTERNSHEET entry.</summary>
    [Fact]
    public void AddInFunctionIsWrittenThroughTheAddInBook()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, new TFormula("=EDATE(45366,1)"));
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);

        // Code page 28591 maps each byte to the character of the same value, so byte sequences can
        // be searched as strings.
        string f = System.Text.Encoding.GetEncoding(28591).GetString(ms.ToArray());
        Assert.Contains("\u00ae\u0001\u0004\0\u0001\0\u0001\u003a\u0023\0\u0011\0\0\0\0\0\0\0\u0005\0EDATE", f); //SUPBOOK of the add-in, its EXTERNNAME
        Assert.Contains("\u0017\0\u000e\0\u0002\0\0\0\u00fe\u00ff\u00fe\u00ff\u0001\0\u00fe\u00ff\u00fe\u00ff", f); //EXTERNSHEET: the workbook's names, the add-in's
        Assert.Contains("\u0039\u0001\0\u0001\0\0\0", f); //ptgNameX: the add-in's entry, its first name
    }

    /// <summary>A name's relative references are offsets from A1: two rows above and one column left of A1 wrap into the sheet's last rows and column.</summary>
    [Fact]
    public void NameWithNegativeRelativeOffsetsSurvivesXlsSave()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        // B$2 keeps an absolute row and a relative column. An .xls grid has only 65536 rows and
        // 256 columns, so these offsets must come back as the same offsets on the larger grid.
        xls.SetNamedRange(new TXlsNamedRange("AboveLeft", 0, 0, "=Sheet1!XFD1048575:B$2"));
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);

        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(ms.ToArray()));
        Assert.Equal("=Sheet1!XFD1048575:B$2", back.GetNamedRange(1).RangeFormula);
    }

    /// <summary>Contiguous RK numbers and formatted blanks of a row go in one MULRK and one MULBLANK record, and read back with their formats.</summary>
    [Fact]
    public void ContiguousRkAndBlankCellsSaveAsMulRecords()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        TFlxFormat fmt = xls.GetDefaultFormat;
        fmt.Format = "0.0%";
        int XF = xls.AddFormat(fmt);
        // 1 and -7 are whole numbers and 2.5 is exact, so all three can be RK values.
        double[] numbers = { 1, 2.5, -7 };
        for (int c = 1; c <= 3; c++) xls.SetCellValue(3, c, numbers[c - 1], c == 2 ? XF : 0);
        for (int c = 4; c <= 6; c++) xls.SetCellValue(3, c, null, XF);
        xls.SetCellValue(4, 1, 3533.5299999999997); //x100 is a whole number, but it reads back as 3533.53: not an RK
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);

        string f = System.Text.Encoding.GetEncoding(28591).GetString(ms.ToArray());
        Assert.Contains("\u00bd\0\u0018\0\u0002\0\0\0", f); //MULRK of row 3 from column A: 3 cells
        Assert.Contains("\u00be\0\u000c\0\u0002\0\u0003\0", f); //MULBLANK of row 3 from column D: 3 cells
        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(ms.ToArray()));
        for (int c = 1; c <= 3; c++) Assert.Equal(numbers[c - 1], back.GetCellValue(3, c));
        // Columns 1 and 3 were written with format 0, whose number format reads as "".
        for (int c = 1; c <= 6; c++) Assert.Equal(c == 1 || c == 3 ? "" : "0.0%", back.GetFormat(back.GetCellFormat(3, c)).Format);
        Assert.Null(back.GetCellValue(3, 6));
        Assert.Equal(3533.5299999999997, back.GetCellValue(4, 1));
    }

    /// <summary>A hidden sheet (state="hidden" of an .xlsx) stays hidden when saved as .xls (the BOUNDSHEET's visibility) and as .xlsx.</summary>
    [Fact]
    public void HiddenSheetStaysHiddenThroughSaves()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);
        // leaveOpen keeps ms usable. The archive writes its central directory only when disposed,
        // so ms is read after the using block ends.
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            ZipArchiveEntry workbook = zip.GetEntry("xl/workbook.xml");
            string xml;
            using (StreamReader r = new StreamReader(workbook.Open())) xml = r.ReadToEnd();
            // The entry is deleted and created again rather than written over.
            workbook.Delete();
            // This relies on sheetId="2" appearing once, on the second sheet.
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/workbook.xml").Open())) w.Write(xml.Replace("sheetId=\"2\"", "sheetId=\"2\" state=\"hidden\""));
        }
        xls.Open(new MemoryStream(ms.ToArray()));
        // Each round reopens the previous output, so the .xlsx is written from a workbook read
        // from .xls.
        foreach (TFileFormats format in new[] { TFileFormats.Xls, TFileFormats.Xlsx })
        {
            ms = new MemoryStream();
            xls.Save(ms, format);
            xls.Open(new MemoryStream(ms.ToArray()));
            xls.ActiveSheet = 2;
            Assert.Equal(TXlsSheetVisible.Hidden, xls.SheetVisible);
        }
    }
}
