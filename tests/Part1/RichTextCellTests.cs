/*
 * Saves a cell whose text has two font runs, as Xlsx and as Xls, and reopens it. The checks are
 * that the text, the point where the second run starts and the bold flag of each run survive, and
 * that a plain string cell still reads back as a plain string.
 */
using System.IO;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class RichTextCellTests
{
    [Theory]
    [InlineData(TFileFormats.Xlsx)]
    [InlineData(TFileFormats.Xls)]
    public void RichTextCellKeepsItsRunsAndFonts(TFileFormats format)
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        TFlxFont bold = xls.GetDefaultFormat.Font;
        bold.Style = TFlxFontStyles.Bold;
        TRTFRun[] runs = new TRTFRun[2];
        runs[0].FirstChar = 0; runs[0].FontIndex = 0;
        // The second run starts at character 6, so "plain " uses font 0 and "bold" uses the added
        // bold font.
        runs[1].FirstChar = 6; runs[1].FontIndex = xls.AddFont(bold);
        xls.SetCellValue(1, 1, new TRichString("plain bold", runs, xls));
        xls.SetCellValue(2, 1, "only text");
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, format);

        XlsFile back = new XlsFile();
        back.Open(new MemoryStream(ms.ToArray()));
        TRichString rs = Assert.IsType<TRichString>(back.GetCellValue(1, 1));
        Assert.Equal("plain bold", rs.ToString());
        Assert.Equal(2, rs.RTFRunCount);
        Assert.Equal(6, rs.RTFRun(1).FirstChar);
        // Masking with Bold compares only the bold flag and ignores any other style flags the font
        // may carry.
        Assert.Equal(TFlxFontStyles.Bold, back.GetFont(rs.RTFRun(1).FontIndex).Style & TFlxFontStyles.Bold);
        Assert.Equal(TFlxFontStyles.None, back.GetFont(rs.RTFRun(0).FontIndex).Style & TFlxFontStyles.Bold);
        Assert.Equal("only text", back.GetCellValue(2, 1));
    }
}
