/*
 * Builds .xls files by hand from BIFF8 records, packs them into a compound file with
 * CompoundFileBuilder, opens them with XlsFile and checks what comes back. Other tests build
 * workbooks through XlsFile, save them as Xls and read them back. Rec writes a 16-bit id, a 16-bit
 * body length and the body. Str, Font, Xf, Esc, Words and ChartRecords all produce parts of record
 * bodies. Each sheet record holds the stream position of its sheet, which is only known later, so
 * the tests remember where that field lies and patch the finished array.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

/// <summary>An .xls as Excel writes it: BIFF8 records in the Workbook stream of a compound file.</summary>
public class XlsFileBiffTests
{
    /// <summary>
    /// Each part's type sets its width: int writes 2 bytes, uint 4, double 8, byte 1, and anything
    /// else must be a byte array. Four-byte values must therefore be passed as uint. Rec(w, 0x203,
    /// 1, 0, 16, 1234.5) writes a 14-byte body, making an 18-byte record.
    /// </summary>
    private static void Rec(BinaryWriter w, int id, params object[] parts)
    {
        MemoryStream body = new MemoryStream();
        BinaryWriter b = new BinaryWriter(body);
        foreach (object p in parts)
        {
            if (p is int) b.Write((ushort)(int)p);
            else if (p is uint) b.Write((uint)p);
            else if (p is double) b.Write((double)p);
            else if (p is byte) b.Write((byte)p);
            else b.Write((byte[])p);
        }
        // The body length is written as a ushort, so every body built here must stay under 65536
        // bytes.
        w.Write((ushort)id); w.Write((ushort)body.Length); w.Write(body.ToArray());
    }

    /// <summary>
    /// The length counts characters, not bytes. It is followed by an options byte: 1 for UTF-16
    /// characters, 0 for Latin-1 (code page 28591). Str("Total", false, true) gives 05 00 00
    /// followed by 5 bytes.
    /// </summary>
    private static byte[] Str(string s, bool wide, bool longLength)
    {
        byte[] chars = wide ? Encoding.Unicode.GetBytes(s) : Encoding.GetEncoding(28591).GetBytes(s);
        byte[] r = new byte[(longLength ? 3 : 2) + chars.Length];
        if (longLength) BitConverter.GetBytes((ushort)s.Length).CopyTo(r, 0); else r[0] = (byte)s.Length;
        r[longLength ? 2 : 1] = (byte)(wide ? 1 : 0);
        chars.CopyTo(r, r.Length - chars.Length);
        return r;
    }

    /// <summary>
    /// The font body has fixed 16-bit fields before the name, which has a one-byte length. In the
    /// first test, Font("Verdana", 240, 700, 2) is the font that the asserts read back as bold and
    /// italic.
    /// </summary>
    private static byte[] Font(string name, int height, int weight, int grbit)
    {
        MemoryStream m = new MemoryStream();
        BinaryWriter w = new BinaryWriter(m);
        w.Write((ushort)height); w.Write((ushort)grbit); w.Write((ushort)0x7FFF); w.Write((ushort)weight); w.Write((ushort)0); w.Write(new byte[4]); w.Write(Str(name, false, false));
        return m.ToArray();
    }

    /// <summary>
    /// A 20-byte body: font index at byte 0, number format at byte 2, flags at byte 4, one
    /// alignment byte at byte 6, and zeros after that.
    /// </summary>
    private static byte[] Xf(int font, int fmt, int flags, int align)
    {
        byte[] r = new byte[20];
        BitConverter.GetBytes((ushort)font).CopyTo(r, 0); BitConverter.GetBytes((ushort)fmt).CopyTo(r, 2); BitConverter.GetBytes((ushort)flags).CopyTo(r, 4); r[6] = (byte)align;
        return r;
    }

    /// <summary>The \u0005SummaryInformation property set: code page, title, author (VT_LPSTR, or VT_LPWSTR) and creation time.</summary>
    private static byte[] SummaryInformation(string title, string author, DateTime created, int type = 0x1E, int codePage = 1252)
    {
        // The values area starts at offset 40 from the section start. That is the 8-byte section
        // header plus four 8-byte id and offset entries, which is where PropertySetReader begins
        // counting offsets.
        MemoryStream props = new MemoryStream();
        BinaryWriter p = new BinaryWriter(props);
        List<int> offsets = new List<int>();
        // The code page is typed Int16 (type 2) with 2 bytes of padding. The reader reads it back
        // as UInt16.
        offsets.Add(40); p.Write(2); p.Write((ushort)codePage); p.Write((ushort)0);
        foreach (string text in new[] { title, author })
        {
            offsets.Add(40 + (int)props.Length);
            // An LPWSTR length counts characters with the terminator: "Budget" gives 7. Otherwise
            // the length is in bytes: 7 in ASCII, or 14 under code page 1200.
            byte[] chars = (type == 0x1F || codePage == 1200 ? Encoding.Unicode : Encoding.ASCII).GetBytes(text + "\0");
            // Pads each value to 4 bytes. "Budget\0" in ASCII is 7 bytes and gets 1 byte of
            // padding; in UTF-16 it is 14 bytes and gets 2.
            p.Write(type); p.Write(type == 0x1F ? text.Length + 1 : chars.Length); p.Write(chars); p.Write(new byte[(4 - chars.Length % 4) % 4]);
        }
        // Type 0x40 is FileTime. The reader converts it to local time, which ToFileTime here
        // matches.
        offsets.Add(40 + (int)props.Length); p.Write(0x40); p.Write(created.ToFileTime());
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // 0xFFFE written little-endian gives the FE FF 00 00 start that ReadHeader checks, and the
        // final 1 is the section count at offset 24.
        w.Write((ushort)0xFFFE); w.Write((ushort)0); w.Write(0x20006); w.Write(new byte[16]); w.Write(1);
        // The single section entry: a 16-byte id, then offset 48, which is the 28-byte header plus
        // this 20-byte entry.
        w.Write(new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9").ToByteArray()); w.Write(48);
        w.Write(40 + (int)props.Length); w.Write(4);
        // Id 1 is the code page, followed by title, author and creation time, in the order that
        // offsets was filled.
        int[] ids = { 1, 2, 4, 12 };
        for (int i = 0; i < 4; i++) { w.Write(ids[i]); w.Write(offsets[i]); }
        w.Write(props.ToArray());
        return ms.ToArray();
    }

    [Fact]
    public void OpensAnXlsWithSheetsValuesFormatsMergedCellsAndSizes()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // The header record of the workbook globals. The sheets below use 0x10 in its second
        // field, or 0x20 for the chart sheet.
        Rec(w, 0x809, 0x600, 5, 0x1234, 1997, new byte[8]);
        Rec(w, 0x22, 0);
        for (int i = 0; i < 4; i++) Rec(w, 0x31, Font("Arial", 200, 400, 0));
        Rec(w, 0x31, Font("Verdana", 240, 700, 2));
        Rec(w, 0x41E, 164, Str("0.000;[Red]-0.000", false, true));
        List<byte[]> xfs = new List<byte[]>();
        // Fifteen XF records with the 0xFFF5 flags, then three cell XFs at indices 15 to 17. XF 16
        // uses font 5 (Verdana), format 164 and alignment 0x2A, which the asserts read as centered
        // with wrapping. XF 17 uses format 14, read back as m/d/yyyy.
        for (int i = 0; i < 15; i++) xfs.Add(Xf(0, 0, 0xFFF5, 0x20));
        xfs.Add(Xf(0, 0, 1, 0x20)); xfs.Add(Xf(5, 164, 1, 0x2A)); xfs.Add(Xf(0, 14, 1, 0x20));
        uint crc = 0;
        foreach (byte[] xf in xfs)
        {
            Rec(w, 0xE0, xf);
            // The CRC runs over the bytes of all XF bodies in order, carrying over from one record
            // to the next.
            foreach (byte c in xf) //the CRC of MS-OSHARED 2.4.3.2, by which Excel tells its XFEXT records still fit the XF records.
            {
                uint v = ((crc >> 24) ^ c) << 24;
                for (int j = 0; j < 8; j++) v = (v & 0x80000000) != 0 ? (v << 1) ^ 0xAF : v << 1;
                crc = (crc << 8) ^ (v & 0xFFFF);
            }
        }
        // Stores the final CRC together with the XF count of 18.
        Rec(w, 0x87C, 0x87C, new byte[12], xfs.Count, crc);
        //XFEXT of the second cell format: its font in RGB 0x336699.
        Rec(w, 0x87D, 0x87D, new byte[12], 16, 0, 1, 0x0D, 20, 2, 0, new byte[] { 0x33, 0x66, 0x99, 0xFF }, new byte[8]);
        long[] sheetPos = new long[3];
        long[] boundSheet = new long[3];
        for (int i = 0; i < 3; i++)
        {
            boundSheet[i] = ms.Position + 4;
            // The first name needs é, so it is written as UTF-16. The byte after the 0 is 2 for
            // the chart sheet.
            Rec(w, 0x85, 0u, (byte)0, (byte)(i == 2 ? 2 : 0), Str(i == 0 ? "Données" : i == 1 ? "Empty" : "Chart", i == 0, false));
        }
        //a name of the first sheet; the workbook's own SUPBOOK with the sheet lists: the names of the workbook (0xFFFE), the first sheet.
        Rec(w, 0x1AE, 3, 0x401);
        Rec(w, 0x1AE, 1, 0x3A01); //an add-in and its function (EXTERNNAME)
        Rec(w, 0x23, 0, 0u, Str("EDATE", false, false), new byte[] { 2, 0, 0x1C, 0x17 });
        Rec(w, 0x17, 3, 0, 0xFFFE, 0xFFFE, 0, 0, 0, 1, 0xFFFE, 0xFFFE);
        Rec(w, 0x18, 0, (byte)0, (byte)5, 7, 0, 1, 0u, (byte)0, Encoding.ASCII.GetBytes("Local"), new byte[] { 0x3A, 1, 0, 0, 0, 0, 0 });
        //the shared strings, the second one going on in a CONTINUE record with its chars as UTF-16 there.
        byte[] sst1 = Str("Total", false, true);
        // The shared strings: 3 in total and 3 unique. The second string says 3 characters but
        // holds only "ab" here; the CONTINUE record after it starts with options byte 1 and then
        // "ç" in UTF-16, giving "abç". The third string is "x".
        Rec(w, 0xFC, 3u, 3u, sst1, 3, (byte)0, Encoding.ASCII.GetBytes("ab"));
        Rec(w, 0x3C, (byte)1, Encoding.Unicode.GetBytes("ç"), Str("x", false, true));
        Rec(w, 0x0A);
        for (int i = 0; i < 3; i++)
        {
            sheetPos[i] = ms.Position;
            // Each sheet's position is taken before its header record, so the patched field points
            // at that record.
            Rec(w, 0x809, 0x600, i == 2 ? 0x20 : 0x10, 0x1234, 1997, new byte[8]);
            if (i == 0)
            {
                // Record rows and columns count from 0, while XlsFile counts from 1. Columns 1 and
                // 2 with width 5000 make GetColWidth(3) return 5000.
                Rec(w, 0x7D, 1, 2, 5000, 15, 0, 0);
                // Record row 2 with height 600 is row 3 in XlsFile.
                Rec(w, 0x208, 2, 0, 3, 600, 0, 0, 0x140u, 0);
                // Cell (1,1) with XF 15 takes the second shared string, so its value is "abç".
                Rec(w, 0xFD, 0, 0, 15, 1u);
                Rec(w, 0x203, 1, 0, 16, 1234.5);
                // The value is 43890 with low bits 2. The assert reads back the whole number 43890
                // with the date format of XF 17.
                Rec(w, 0x27E, 1, 1, 17, (uint)(43890 << 2 | 2));
                // Two packed numbers in row 2. The first holds the top 32 bits of 1.0 with low
                // bits 0. The second is 12345 with low bits 3, read back as 123.45.
                Rec(w, 0xBD, 2, 0, 15, 0x3FF00000u | 0, 15, (uint)(12345 << 2 | 3), 1);
                Rec(w, 0x205, 3, 0, 15, (byte)1, (byte)0);
                // The second byte, 1, makes the 7 an error code, read back as ErrDiv0. With 0, as
                // in the cell before, 1 reads as true.
                Rec(w, 0x205, 3, 1, 15, (byte)7, (byte)1);
                // A result with 0 as its first byte and 0xFFFF as its last two bytes leaves the
                // value to the string record that follows, "from formula".
                Rec(w, 0x06, 3, 2, 15, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, 0xFFFF, 0, 0u, 3, new byte[] { 0x17, 0, 0 });
                Rec(w, 0x207, Str("from formula", false, true));
                Rec(w, 0x06, 4, 0, 15, 42.0, 0, 0u, 3, new byte[] { 0x1E, 42, 0 });
                // A nested substream, from its header record to its end record. Its number at row
                // 0, column 0 must not reach the sheet, where A1 stays "abç".
                Rec(w, 0x809, 0x600, 0x20, 0x1234, 1997, new byte[8]);
                Rec(w, 0x203, 0, 0, 15, 99.0);
                Rec(w, 0x0A);
                // Rows 0 to 1 of column 0 are merged, read back as the range (1,1)-(2,1).
                Rec(w, 0xE5, 1, 0, 1, 0, 0);
                Rec(w, 0x204, 5, 1, 16, Str("label", true, true));
                // The formula cells in rows 6 and 7 both carry a token pointing at row 6. The
                // record after the first cell holds the shared tokens for rows 6 to 7, and reading
                // row 8's result gives 5.0.
                Rec(w, 0x06, 6, 0, 15, 5.0, 8, 0u, 5, new byte[] { 0x01, 6, 0, 0, 0 });
                Rec(w, 0x4BC, 6, 7, (byte)0, (byte)0, (byte)0, (byte)2, 3, new byte[] { 0x1E, 5, 0 });
                Rec(w, 0x06, 7, 0, 15, 5.0, 8, 0u, 5, new byte[] { 0x01, 6, 0, 0, 0 });
                // Blank cells in row 5, columns 2 to 3, with XFs 17 and 16. XlsFile reports them
                // as formats 2 and 1.
                Rec(w, 0xBE, 5, 2, 17, 16, 3);
                Rec(w, 0xE5, 1, 8, 9, 0, 1); //a sheet's merged cells may go on in another MERGECELLS record.
                // The string "rich" with one formatting run: its count, then a character position
                // and font index, which must come back as a TRichString.
                Rec(w, 0xD6, 8, 3, 15, Str("rich", false, true), 1, 1, 0);
                Rec(w, 0x06, 10, 0, 15, 3.0, 0, 0u, 5, new byte[] { 0x01, 10, 0, 0, 0 }); //an array formula: its cell points at the ARRAY record.
                // The record covers only cell (10,10), so the array formula's cell at (10,0) is
                // not inside it. The assert only reads that cell's value, 3.0.
                Rec(w, 0x221, 10, 10, (byte)0, (byte)0, 0, 0u, 3, new byte[] { 0x1E, 3, 0 });
                Rec(w, 0x06, 11, 0, 15, 7.0, 0, 0u, 18, new byte[] { 0x49, 15, 0, 0x18, 0x0A, 0, 0, 1, 0x80, 0x25, 1, 0, 2, 0, 1, 0, 1, 0 }); //ptgMemFuncV, a natural language label (ptgElf), B2:B3
                Rec(w, 0x06, 12, 0, 15, 0.0, 0, 0u, 7, new byte[] { 0x39, 0, 0, 1, 0, 0, 0 }); //the name through the workbook's list of names (ptgNameX)
                Rec(w, 0x06, 13, 0, 15, 0.0, 0, 0u, 19, new byte[] { 0x39, 2, 0, 1, 0, 0, 0, 0x24, 0, 0, 0, 0, 0x1E, 1, 0, 0x42, 3, 0xFF, 0 }); //EDATE($A$1,1) of the add-in
            }
            if (i == 2) { Rec(w, 0x1002, new byte[16]); Rec(w, 0x1033); Rec(w, 0x1034); } //a chart sheet: its CHART record and what it holds.
            Rec(w, 0x0A);
        }
        byte[] stream = ms.ToArray();
        // The sheet positions are only known now, so they are written into the fields remembered
        // in boundSheet.
        for (int i = 0; i < 3; i++) BitConverter.GetBytes((uint)sheetPos[i]).CopyTo(stream, boundSheet[i]);

        XlsFile xls = new XlsFile();
        DateTime created = new DateTime(2019, 5, 4, 3, 2, 1);
        // The workbook stream and the property set go in as separate named streams of the compound
        // file.
        xls.Open(new MemoryStream(CompoundFileBuilder.Build(new[] { Tuple.Create("Workbook", stream), Tuple.Create("\u0005SummaryInformation", SummaryInformation("Budget", "Ann", created)) })));
        Assert.Equal("Budget", xls.GetStandardProperty(TPropertyId.Title));
        Assert.Equal("Ann", xls.GetStandardProperty(TPropertyId.Author));
        Assert.Equal(created, xls.GetStandardProperty(TPropertyId.CreateTimeDate));
        Assert.Equal(3, xls.SheetCount);
        Assert.Equal("Données", xls.GetSheetName(1));
        Assert.Equal("Empty", xls.GetSheetName(2));
        Assert.Equal("abç", xls.GetCellValue(1, 1));
        Assert.Equal(1234.5, xls.GetCellValue(2, 1));
        TFlxFormat f = xls.GetFormat(xls.GetCellFormat(2, 1));
        Assert.Equal("0.000;[Red]-0.000", f.Format);
        Assert.Equal("Verdana", f.Font.Name);
        Assert.Equal(Color.FromArgb(0x33, 0x66, 0x99), f.Font.Color.ToColor(xls));
        Assert.Equal(TFlxFontStyles.Bold | TFlxFontStyles.Italic, f.Font.Style);
        Assert.Equal(THFlxAlignment.center, f.HAlignment);
        Assert.True(f.WrapText);
        Assert.Equal(43890.0, xls.GetCellValue(2, 2));
        Assert.Equal("m/d/yyyy", xls.GetFormat(xls.GetCellFormat(2, 2)).Format);
        Assert.Equal(1.0, xls.GetCellValue(3, 1));
        Assert.Equal(123.45, xls.GetCellValue(3, 2));
        Assert.Equal(true, xls.GetCellValue(4, 1));
        Assert.Equal(TFlxFormulaErrorValue.ErrDiv0, xls.GetCellValue(4, 2));
        Assert.Equal("from formula", ((TFormula)xls.GetCellValue(4, 3)).Result);
        Assert.Equal("=42", ((TFormula)xls.GetCellValue(5, 1)).Text);
        Assert.Equal(42.0, ((TFormula)xls.GetCellValue(5, 1)).Result);
        Assert.Equal("label", xls.GetCellValue(6, 2));
        Assert.Equal(5.0, ((TFormula)xls.GetCellValue(8, 1)).Result);
        Assert.Equal(2, xls.GetCellFormat(6, 3));
        Assert.Equal(1, xls.GetCellFormat(6, 4));
        Assert.Equal(new TXlsCellRange(1, 1, 2, 1), xls.CellMergedBounds(2, 1));
        Assert.Equal(new TXlsCellRange(9, 1, 10, 2), xls.CellMergedBounds(10, 2));
        Assert.Equal("rich", xls.GetCellValue(9, 4).ToString()); //a RSTRING with a run: a TRichString.
        Assert.Equal(3.0, xls.GetCellValue(11, 1));
        Assert.Equal("=$B$2:$B$3", ((TFormula)xls.GetCellValue(12, 1)).Text);
        Assert.Equal("=Données!Local", ((TFormula)xls.GetCellValue(13, 1)).Text);
        Assert.Equal("=EDATE($A$1,1)", ((TFormula)xls.GetCellValue(14, 1)).Text);
        Assert.Equal("=Données!$A$1", xls.GetNamedRange(1).RangeFormula);
        Assert.Equal(5000, xls.GetColWidth(3));
        Assert.Equal(600, xls.GetRowHeight(3));
        xls.ActiveSheet = 2;
        // The empty worksheet and the chart sheet both have no rows.
        Assert.Equal(0, xls.RowCount);
        xls.ActiveSheet = 3;
        Assert.Equal(0, xls.RowCount);
    }

    /// <summary>Title and author as wide strings, read back whole: VT_LPWSTR (its length counted in chars with the terminator), VT_LPSTR in the UTF-16 code page (in bytes).</summary>
    [Theory]
    [InlineData(0x1F, 1252)]
    [InlineData(0x1E, 1200)]
    public void WideStringPropertiesReadBackWhole(int type, int codePage)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        Rec(w, 0x809, 0x600, 5, 0x1234, 1997, new byte[8]);
        Rec(w, 0x85, 0u, (byte)0, (byte)0, Str("Sheet1", false, false));
        Rec(w, 0x0A);
        long sheetPos = ms.Position;
        Rec(w, 0x809, 0x600, 0x10, 0x1234, 1997, new byte[8]);
        Rec(w, 0x0A);
        byte[] stream = ms.ToArray();
        // The header record takes 20 bytes and the sheet record's own header 4 more, so its
        // position field is at offset 24.
        BitConverter.GetBytes((uint)sheetPos).CopyTo(stream, 24);
        DateTime created = new DateTime(2019, 5, 4, 3, 2, 1);

        XlsFile xls = new XlsFile();
        xls.Open(new MemoryStream(CompoundFileBuilder.Build(new[] { Tuple.Create("Workbook", stream), Tuple.Create("\u0005SummaryInformation", SummaryInformation("Budget", "Ann", created, type, codePage)) })));
        Assert.Equal("Budget", xls.GetStandardProperty(TPropertyId.Title));
        Assert.Equal("Ann", xls.GetStandardProperty(TPropertyId.Author));
        Assert.Equal(created, xls.GetStandardProperty(TPropertyId.CreateTimeDate));
    }

    [Fact]
    public void SavedXlsReadsBack()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        xls.ActiveSheet = 2;
        xls.SheetName = "Ünïcode";
        TFlxFormat fmt = xls.GetDefaultFormat;
        fmt.Format = "#,##0.00 \"kg\"";
        fmt.Font.Name = "Arial";
        fmt.Font.Style = TFlxFontStyles.Italic;
        fmt.HAlignment = THFlxAlignment.right;
        int XF = xls.AddFormat(fmt);
        xls.SetCellValue(1, 1, "text €");
        xls.SetCellValue(2, 1, 1234.5, XF);
        xls.SetCellValue(2, 2, false);
        xls.SetCellValue(3, 3, TFlxFormulaErrorValue.ErrNA);
        xls.SetCellValue(4, 1, new TFormula("=A2*2", 2469.0));
        xls.MergeCells(1, 1, 1, 2);
        xls.SetColWidth(3, 4000);
        xls.SetRowHeight(2, 500);
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);

        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(ms.ToArray()));
        Assert.Equal(2, back.SheetCount);
        back.ActiveSheet = 2;
        Assert.Equal("Ünïcode", back.SheetName);
        Assert.Equal("text €", back.GetCellValue(1, 1));
        Assert.Equal(1234.5, back.GetCellValue(2, 1));
        TFlxFormat f = back.GetFormat(back.GetCellFormat(2, 1));
        Assert.Equal("#,##0.00 \"kg\"", f.Format);
        Assert.Equal("Arial", f.Font.Name);
        Assert.Equal(TFlxFontStyles.Italic, f.Font.Style);
        Assert.Equal(THFlxAlignment.right, f.HAlignment);
        Assert.Equal("Calibri", back.GetFormat(back.GetCellFormat(1, 1)).Font.Name);
        Assert.Equal(false, back.GetCellValue(2, 2));
        Assert.Equal(TFlxFormulaErrorValue.ErrNA, back.GetCellValue(3, 3));
        Assert.Equal("=A2*2", ((TFormula)back.GetCellValue(4, 1)).Text);
        Assert.Equal(2469.0, ((TFormula)back.GetCellValue(4, 1)).Result);
        Assert.Equal(new TXlsCellRange(1, 1, 1, 2), back.CellMergedBounds(1, 2));
        Assert.Equal(4000, back.GetColWidth(3));
        Assert.Equal(500, back.GetRowHeight(2));
    }

    [Fact]
    public void EncryptedXlsOpensWithItsPasswordOnly()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        // 300 rows of text give the encrypted data enough length to contain "row 250" if it were
        // stored as plain text.
        for (int r = 1; r <= 300; r++) xls.SetCellValue(r, 1, "row " + r);
        xls.Protection.OpenPassword = "s3cret";
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);
        Encoding latin1 = Encoding.GetEncoding(28591);
        // Latin-1 maps each byte to one character, so this checks that the UTF-16 bytes of "row
        // 250" do not appear anywhere in the saved file.
        Assert.DoesNotContain(latin1.GetString(Encoding.Unicode.GetBytes("row 250")), latin1.GetString(ms.ToArray()));

        XlsFile back = new XlsFile();
        back.Protection.OnPasswordEvent += (sender, e) => e.Password = "s3cret";
        back.Open(new MemoryStream(ms.ToArray()));
        Assert.Equal("row 250", back.GetCellValue(250, 1));
        Assert.Equal("Sheet1", back.SheetName);

        XlsFile wrong = new XlsFile();
        wrong.Protection.OpenPassword = "secret";
        // A wrong password given up front must make Open throw with this exact message.
        Assert.Equal("Invalid password", Assert.Throws<FlexCelException>(() => wrong.Open(new MemoryStream(ms.ToArray()))).Message);
    }

    /// <summary>An Escher record: version and instance, type, size, then its data (or its children).</summary>
    private static byte[] Esc(int verInst, int type, params byte[][] body)
    {
        // The bodies are concatenated first, because the 8-byte header needs their total length.
        MemoryStream m = new MemoryStream();
        foreach (byte[] b in body) m.Write(b, 0, b.Length);
        byte[] r = new byte[8 + m.Length];
        BitConverter.GetBytes((ushort)verInst).CopyTo(r, 0); BitConverter.GetBytes((ushort)type).CopyTo(r, 2); BitConverter.GetBytes((uint)m.Length).CopyTo(r, 4);
        m.ToArray().CopyTo(r, 8);
        return r;
    }

    private static byte[] Words(params int[] words)
    {
        // Each value is cut to 16 bits and written little-endian.
        byte[] r = new byte[words.Length * 2];
        for (int i = 0; i < words.Length; i++) BitConverter.GetBytes((ushort)words[i]).CopyTo(r, i * 2);
        return r;
    }

    [Fact]
    public void PicturesAndCommentsOfAnXlsDrawingSurviveOpenAndSave()
    {
        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // The picture record: 16 bytes of id, one more byte, then the PNG bytes that GetImage must
        // return unchanged.
        byte[] blip = Esc(0x6E0, 0xF01E, new byte[16], new byte[] { 0xFF }, png);
        byte[] bse = Esc(0x62, 0xF007, new byte[] { 6, 6 }, new byte[16], Words(0xFF), BitConverter.GetBytes(blip.Length), BitConverter.GetBytes(1), new byte[8], blip);
        // The drawing group's container is wrapped around the store that holds the picture's
        // entry.
        byte[] group = Esc(0xF, 0xF000, Esc(0x1F, 0xF001, bse));
        byte[] name = Encoding.Unicode.GetBytes("Logo\0");
        byte[] picture = Esc(0xF, 0xF004, Esc(0x4B2, 0xF00A, BitConverter.GetBytes(1025), BitConverter.GetBytes(0xA00)),
            Esc(0x23, 0xF00B, Words(0x4104), BitConverter.GetBytes(1), Words(0x8380), BitConverter.GetBytes(name.Length), name),
            Esc(0, 0xF010, Words(2, 1, 512, 2, 0, 3, 0, 6, 0)), Esc(0, 0xF011));
        byte[] patriarch = Esc(0xF, 0xF004, Esc(1, 0xF009, new byte[16]), Esc(2, 0xF00A, BitConverter.GetBytes(1024), BitConverter.GetBytes(5)));
        byte[] note = Esc(0xF, 0xF004, Esc(0xCA2, 0xF00A, BitConverter.GetBytes(1026), BitConverter.GetBytes(0xA00)), Esc(3, 0xF00B),
            Esc(0, 0xF010, Words(3, 2, 0, 4, 0, 4, 0, 8, 0)), Esc(0, 0xF011), Esc(0, 0xF00D));
        byte[] drawing = Esc(0xF, 0xF002, Esc(0x10, 0xF008, BitConverter.GetBytes(3), BitConverter.GetBytes(1026)), Esc(0xF, 0xF003, patriarch, picture, note));
        // The drawing splits at the start of the note's shape container and again before its last
        // 8 bytes, which are the header-only record that closes the note.
        int noteStart = drawing.Length - note.Length, textStart = drawing.Length - 8;

        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        Rec(w, 0x809, 0x600, 5, 0x1234, 1997, new byte[8]);
        Rec(w, 0x85, 0u, (byte)0, (byte)0, Str("Pictures", false, false));
        // The first 30 bytes of the drawing group go here and the rest goes in the CONTINUE record
        // that follows, so the reader must join them.
        Rec(w, 0xEB, group.AsSpan(0, 30).ToArray());
        Rec(w, 0x3C, group.AsSpan(30).ToArray());
        Rec(w, 0x0A);
        byte[] stream;
        long sheetPos = ms.Position;
        Rec(w, 0x809, 0x600, 0x10, 0x1234, 1997, new byte[8]);
        Rec(w, 0xEC, drawing.AsSpan(0, noteStart).ToArray()); //the drawing breaks after each client data, for its OBJ or TXO record.
        // Each OBJ record follows the drawing part that ends with its client data. Object id 1 is
        // the picture and id 2 the note.
        Rec(w, 0x5D, 0x15, 18, 8, 1, 0x6011, new byte[12], 0, 0);
        Rec(w, 0xEC, drawing.AsSpan(noteStart, textStart - noteStart).ToArray());
        Rec(w, 0x5D, 0x15, 18, 0x19, 2, 0x4011, new byte[12], 0x0D, 22, new byte[22], 0, 0);
        Rec(w, 0xEC, drawing.AsSpan(textStart).ToArray());
        // The note's text record. Its text, "Hello" with options byte 0, comes in the first
        // CONTINUE record, and its formatting runs in the second.
        Rec(w, 0x1B6, 0x212, 0, new byte[6], 5, 16, 0u);
        Rec(w, 0x3C, (byte)0, Encoding.ASCII.GetBytes("Hello"));
        Rec(w, 0x3C, new byte[8], 5, new byte[6]);
        // Links record row 3, column 1 to object 2 with author "Ann". That gives the comment at
        // (4,2), while (4,3) has none.
        Rec(w, 0x1C, 3, 1, 0, 2, Str("Ann", false, true), (byte)0);
        Rec(w, 0x0A);
        stream = ms.ToArray();
        BitConverter.GetBytes((uint)sheetPos).CopyTo(stream, 24);

        XlsFile xls = new XlsFile(true);
        xls.Open(new MemoryStream(CompoundFileBuilder.Build(new[] { Tuple.Create("Workbook", stream) })));
        // The comment does not count as an object, so the picture is the only one.
        Assert.Equal(1, xls.ObjectCount);
        TShapeProperties p = xls.GetObjectProperties(1, true);
        Assert.Equal("Logo", p.ShapeName);
        Assert.Equal(TObjectType.Picture, p.ObjectType);
        Assert.Equal(TFlxAnchorType.MoveAndDontResize, p.Anchor.AnchorType);
        Assert.Equal(3, p.Anchor.Row1);
        Assert.Equal(2, p.Anchor.Col1);
        Assert.Equal(512, p.Anchor.Dx1);
        Assert.Equal(7, p.Anchor.Row2);
        Assert.Equal(png, xls.GetImage(1, null));
        Assert.Equal("Hello", xls.GetComment(4, 2).ToString());
        Assert.Null(xls.GetComment(4, 3));

        byte[] big = new byte[20000]; //more than a record holds: the drawing group goes on in CONTINUE records
        png.CopyTo(big, 0);
        big[19999] = 7;
        // The last byte, 7, checks that the image comes back whole and not cut at a record
        // boundary.
        xls.SetImage(1, big);
        MemoryStream saved = new MemoryStream(); //both are written back in the drawing of the sheet
        xls.Save(saved, TFileFormats.Xls);
        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(saved.ToArray()));
        Assert.Equal(1, back.ObjectCount);
        TShapeProperties q = back.GetObjectProperties(1, true);
        Assert.Equal("Logo", q.ShapeName);
        Assert.Equal(TFlxAnchorType.MoveAndDontResize, q.Anchor.AnchorType);
        Assert.Equal(new[] { 3, 2, 512, 7 }, new[] { q.Anchor.Row1, q.Anchor.Col1, q.Anchor.Dx1, q.Anchor.Row2 });
        Assert.Equal(big, back.GetImage(1, null));
        Assert.Equal("Hello", back.GetComment(4, 2).ToString());
    }

    [Fact]
    public void CommentsSurviveXlsSaveAndOpen()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(1, 1, "x");
        xls.SetComment(2, 3, new TRichString("first note"));
        xls.SetComment(5, 1, new TRichString("second"));
        xls.SetComment(5, 2, new TRichString("removed"));
        // Setting null removes the comment that was just added, so it must not come back after
        // saving.
        xls.SetComment(5, 2, null);
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);

        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(ms.ToArray()));
        Assert.Equal("first note", back.GetComment(2, 3).ToString());
        Assert.Equal("second", back.GetComment(5, 1).ToString());
        Assert.Null(back.GetComment(5, 2));
        Assert.Equal("x", back.GetCellValue(1, 1));
    }

    /// <summary>A workbook stream with a worksheet and a chart sheet; the worksheet holds the given records.</summary>
    private static byte[] ChartWorkbook(Action<BinaryWriter> worksheet, byte[] chart)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        Rec(w, 0x809, 0x600, 5, 0x1234, 1997, new byte[8]);
        long[] boundSheet = new long[2], sheetPos = new long[2];
        // The drawing group here is an empty container.
        Rec(w, 0xEB, Esc(0xF, 0xF000));
        // The byte after 0 is 0 for the worksheet "Data" and 2 for the chart sheet "Chart1".
        for (int i = 0; i < 2; i++) { boundSheet[i] = ms.Position + 4; Rec(w, 0x85, 0u, (byte)0, (byte)(i * 2), Str(i == 0 ? "Data" : "Chart1", false, false)); }
        Rec(w, 0x0A);
        for (int i = 0; i < 2; i++)
        {
            sheetPos[i] = ms.Position;
            Rec(w, 0x809, 0x600, i == 0 ? 0x10 : 0x20, 0x1234, 1997, new byte[8]);
            // The worksheet records come from the callback. The chart bytes are written as they
            // are, without being wrapped in a record.
            if (i == 0) worksheet(w); else w.Write(chart);
            Rec(w, 0x0A);
        }
        byte[] stream = ms.ToArray();
        for (int i = 0; i < 2; i++) BitConverter.GetBytes((uint)sheetPos[i]).CopyTo(stream, boundSheet[i]);
        return CompoundFileBuilder.Build(new[] { Tuple.Create("Workbook", stream) });
    }

    private static byte[] ChartRecords(uint tag)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // tag goes into the first record's body, so each test's chart bytes differ and can be
        // found in a saved file with Holds.
        Rec(w, 0x1002, 0u, 0u, tag, 0x5678u); Rec(w, 0x1033); Rec(w, 0x1032, 2, 3); Rec(w, 0x1034);
        return ms.ToArray();
    }

    private static byte[] SaveXls(XlsFile xls)
    {
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xls);
        return ms.ToArray();
    }

    private static bool Holds(byte[] file, byte[] part)
    {
        // A plain byte search. It matches only if the part appears contiguously and unchanged.
        return file.AsSpan().IndexOf(part) >= 0;
    }

    [Fact]
    public void ChartSheetOfAnXlsSurvivesOpenAndSave()
    {
        byte[] chart = ChartRecords(0x1234);
        XlsFile xls = new XlsFile();
        xls.Open(new MemoryStream(ChartWorkbook(w => Rec(w, 0x203, 0, 0, 15, 1.5), chart)));
        byte[] saved = SaveXls(xls);
        // The chart sheet's records must be written back byte for byte, and again after a second
        // open and save.
        Assert.True(Holds(saved, chart));
        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(saved));
        Assert.Equal("Chart1", back.GetSheetName(2));
        Assert.Equal(1.5, back.GetCellValue(1, 1));
        Assert.True(Holds(SaveXls(back), chart));
    }

    [Fact]
    public void EmbeddedChartOfAnXlsDrawingSurvivesOpenAndSave()
    {
        byte[] patriarch = Esc(0xF, 0xF004, Esc(1, 0xF009, new byte[16]), Esc(2, 0xF00A, BitConverter.GetBytes(1024), BitConverter.GetBytes(5)));
        // The shape's client data ends the drawing. The chart's OBJ and its substream follow it in
        // the worksheet.
        byte[] shape = Esc(0xF, 0xF004, Esc(0xC92, 0xF00A, BitConverter.GetBytes(1025), BitConverter.GetBytes(0xA00)), Esc(0, 0xF010, Words(2, 1, 0, 2, 0, 6, 0, 10, 0)), Esc(0, 0xF011));
        byte[] drawing = Esc(0xF, 0xF002, Esc(0x10, 0xF008, BitConverter.GetBytes(2), BitConverter.GetBytes(1025)), Esc(0xF, 0xF003, patriarch, shape));
        MemoryStream ms = new MemoryStream();
        BinaryWriter c = new BinaryWriter(ms); //the chart's OBJ, then its substream as written back.
        // The OBJ record just before the embedded chart's substream. Here the substream's header
        // record uses 0x20 in its second field.
        Rec(c, 0x5D, 0x15, 18, 5, 1, 0x6011, new byte[12], 0, 0);
        Rec(c, 0x809, 0x600, 0x20, 0x0DBB, 0x07CC, new byte[8]);
        c.Write(ChartRecords(0x4321));
        Rec(c, 0x0A);
        byte[] embedded = ms.ToArray();
        XlsFile xls = new XlsFile();
        xls.Open(new MemoryStream(ChartWorkbook(w => { Rec(w, 0x203, 0, 0, 15, 1.5); Rec(w, 0xEC, drawing); w.Write(embedded); }, ChartRecords(0x1234))));
        Assert.Equal(1.5, xls.GetCellValue(1, 1));
        byte[] saved = SaveXls(xls);
        // The OBJ and the whole embedded substream must come out byte for byte, after both the
        // first and the second save.
        Assert.True(Holds(saved, embedded));
        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(saved));
        Assert.True(Holds(SaveXls(back), embedded));
    }
}
