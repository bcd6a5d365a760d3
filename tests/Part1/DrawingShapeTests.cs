/*
 * Checks how a line takes its width and color from the workbook theme by formatting level, and how
 * a group shape takes its anchor and path and is cloned.
 */
using System.Drawing;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class DrawingShapeTests
{
    [Fact]
    public void ShapeLineTakesItsStyleFromTheWorkbookThemeInTheShapeColor()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        TShapeLine line = new TShapeLine(true, null, Color.FromArgb(255, 0, 0), TFormattingType.Subtle);

        // Widths are in EMU, so 9525 is one pixel at 96 dpi and 38100 is four.
        Assert.Equal(9525, line.GetWidth(xls));
        Color c = ((TSolidFill)line.GetLineFill(xls)).Color.ToColor(xls); // the theme's shade of the shape color
        Assert.True(c.R > 200 && c.R < 255 && c.G == 0 && c.B == 0);

        TShapeLine own = new TShapeLine(true, null, Color.Blue, TFormattingType.Intense);
        Assert.Equal(38100, own.GetWidth(xls));
        Assert.Equal(Color.Blue.ToArgb(), ((TSolidFill)own.GetLineFill(xls)).Color.ToColor(xls).ToArgb());
    }

    [Fact]
    public void GroupTakesItsAnchorFromThePlaceholderAndClonesItsChildren()
    {
        TShapeProperties placeholder = new TShapeProperties();
        placeholder.ShapeType = TShapeType.Undefined;
        placeholder.Anchor = new TClientAnchor(TFlxAnchorType.MoveAndResize, 2, 0, 3, 0, 6, 255, 5, 1023);
        TShapeProperties rect = new TShapeProperties();
        rect.ShapeType = TShapeType.Rectangle;

        TShapeProperties group = new TShapeProperties();
        group.AddChild(placeholder);
        group.AddChild(rect);
        // ObjectPath drops the first level of the absolute path, so "\\1\\0\\2" gives "0\\2".
        group.ObjectPathAbsolute = "\\1\\0\\2";

        Assert.Same(placeholder.Anchor, group.NestedAnchor);
        Assert.Equal("0\\2", group.ObjectPath);

        // Clone copies the children deeply: moving the copy's placeholder anchor leaves the
        // group's NestedAnchor at row 2. Children counts from 1.
        TShapeProperties copy = group.Clone();
        copy.Children(1).Anchor.Row1 = 4;
        Assert.Equal(2, group.NestedAnchor.Row1);
        Assert.Equal(TShapeType.Rectangle, copy.Children(2).ShapeType);
    }
}
