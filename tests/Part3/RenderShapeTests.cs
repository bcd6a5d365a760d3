using System.Drawing;
using System.Drawing.Drawing2D;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part3;

// GDI+ under Mono is not safe to use from parallel tests.
[Collection("System.Drawing")]
public class RenderShapeTests
{
    [Fact]
    public void AnEllipseRendersToABitmapFilledAndOutlined()
    {
        var xls = new XlsFile(true);
        xls.NewFile(1);
        var shape = new TShapeProperties();
        shape.ShapeType = TShapeType.Ellipse;
        shape.Visible = true;
        shape.Print = true;
        shape.ShapeOptions = new TShapeOptionList();
        shape.Anchor = new TClientAnchor(TFlxAnchorType.MoveAndResize, 1, 0, 1, 0, 6, 0, 4, 0);

        PointF offset; RectangleF clientRect; Size size;
        using (var img = (Bitmap)xls.RenderObject(1, 96, shape, SmoothingMode.None, InterpolationMode.Default, false, true, Color.Blue, out offset, out clientRect, out size))
        {
            Assert.True(size.Width > 20 && size.Height > 20);
            Color center = img.GetPixel(img.Width / 2, img.Height / 2);
            Assert.Equal(Color.White.ToArgb(), center.ToArgb()); // the default fill
            Assert.Equal(Color.Blue.ToArgb(), img.GetPixel(1, 1).ToArgb()); // a corner is outside the ellipse
            int y = img.Height / 2, x = 0;
            while (x < img.Width / 2 && img.GetPixel(x, y).ToArgb() == Color.Blue.ToArgb()) x++;
            Assert.Equal(Color.Black.ToArgb(), img.GetPixel(x, y).ToArgb()); // the outline
        }
    }
}
