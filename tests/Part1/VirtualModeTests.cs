/*
 * Saves two sheets, then reopens them in virtual mode, where Open hands each cell to
 * VirtualCellRead instead of keeping it. VirtualCellStartReading names the first sheet to read,
 * and setting NextSheet to null inside the read handler stops reading. With stopAfter 0 the count
 * never matches, so all three cells from both sheets arrive; with 1, reading stops after the
 * first.
 */
using System.Collections.Generic;
using System.IO;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class VirtualModeTests
{
    [Theory]
    [InlineData(TFileFormats.Xls)]
    [InlineData(TFileFormats.Xlsx)]
    public void OpenInVirtualModeHandsTheCellsToTheEventUntilItStops(TFileFormats format)
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(2);
        xls.SetCellValue(1, 1, "a");
        xls.SetCellValue(2, 2, 2.5);
        xls.ActiveSheet = 2;
        xls.SetCellValue(3, 1, true);
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, format);

        foreach (int stopAfter in new int[] { 0, 1 })
        {
            XlsFile back = new XlsFile(true);
            back.VirtualMode = true;
            List<string> cells = new List<string>();
            back.VirtualCellStartReading += (s, e) => e.NextSheet = "Sheet1";
            back.VirtualCellRead += (s, e) =>
            {
                cells.Add(e.Cell.Sheet + "!" + e.Cell.Row + "," + e.Cell.Col + "=" + e.Cell.Value);
                if (cells.Count == stopAfter) e.NextSheet = null;
            };
            back.Open(new MemoryStream(ms.ToArray()));
            // In virtual mode the opened workbook holds no cell values.
            Assert.Null(back.GetCellValue(1, 1));
            Assert.Equal(stopAfter == 1 ? new[] { "1!1,1=a" } : new[] { "1!1,1=a", "1!2,2=2.5", "2!3,1=True" }, cells);
        }
    }
}
