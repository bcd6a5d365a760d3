/*
 * Places an image by its pixel size from row 1, column 1 and checks which row and column the
 * anchor ends in, that converting back gives the same size, and that Equals compares ChildAnchor
 * on a clone.
 */
using System;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class DrawingAnchorTests
{
    [Fact]
    public void ImageAnchorFollowsRowHeightsAndColumnWidths()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetRowHeight(2, 600); // 30 pixels, a row with no cells
        // Pixel width of column 1: the width in Excel units divided by the units per pixel,
        // rounded.
        int colPix = (int)Math.Round(xls.GetColWidth(1) / ExcelMetrics.ColMult(xls));

        TClientAnchor anchor = new TClientAnchor(TFlxAnchorType.MoveAndResize, 1, 0, 1, 0, 50, colPix * 2, xls);
        Assert.Equal(3, anchor.Row2); // 12.75 + 30 px end in row 3
        Assert.Equal(2, anchor.Col2); // two columns wide: ends at the right edge of column 2

        double height = 0, width = 0;
        anchor.CalcImageCoords(ref height, ref width, xls);
        Assert.Equal(50, height, 0);
        Assert.Equal(colPix * 2, width, 0);

        TClientAnchor copy = (TClientAnchor)anchor.Clone();
        copy.ChildAnchor = new TChildAnchor(0, 0, 10, 10);
        Assert.False(copy.Equals(anchor));
        copy.ChildAnchor = null;
        Assert.True(copy.Equals(anchor));
    }
}
