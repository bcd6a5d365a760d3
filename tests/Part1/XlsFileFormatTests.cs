/*
 * AddFormat returns a new index for a non-default format and the same index when the same format
 * is added again. A cell shows the format it was given, and a named style yields a cell format
 * linked to that style; an unknown style name throws.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class XlsFileFormatTests
{
    [Fact]
    public void AddFormatReusesEqualFormatsAndCellsShowTheirFormat()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        TFlxFormat fmt = xls.GetDefaultFormat;
        fmt.Font.Style = TFlxFontStyles.Bold;
        fmt.HAlignment = THFlxAlignment.center;
        int xf = xls.AddFormat(fmt);
        Assert.NotEqual(0, xf);
        Assert.Equal(xf, xls.AddFormat(fmt));
        xls.SetCellValue(2, 2, "x", xf);
        Assert.Equal(THFlxAlignment.center, xls.GetCellVisibleFormatDef(2, 2).HAlignment);
        Assert.Equal(THFlxAlignment.general, xls.GetCellVisibleFormatDef(1, 1).HAlignment);

        xls.SetStyle("Title", fmt);
        // The true argument gives a cell format whose ParentStyle names the style.
        TFlxFormat cellFmt = xls.GetStyle("Title", true);
        Assert.Equal("Title", cellFmt.ParentStyle);
        Assert.Throws<FlexCelException>(() => xls.GetStyle("None", false));
    }
}
