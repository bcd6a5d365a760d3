/*
 * Renders drawing objects to bitmaps and to a PDF. One test builds an ellipse in code and checks
 * its fill, background and outline pixels. Another renders a picture read from an xlsx, checks
 * that it is red, and checks that the exported PDF holds an image. WorkbookWithARedPicture builds
 * that xlsx by adding a drawing, its relationships, a PNG part and a png content type to a saved
 * workbook, and the HTML export tests share it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using FlexCel.Render;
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
        // The option list is empty, so the ellipse's fill and outline are whatever the renderer
        // uses when none is set.
        shape.ShapeOptions = new TShapeOptionList();
        // The anchor only has to give the ellipse some size; the test requires more than 20 pixels
        // each way.
        shape.Anchor = new TClientAnchor(TFlxAnchorType.MoveAndResize, 1, 0, 1, 0, 6, 0, 4, 0);

        PointF offset; RectangleF clientRect; Size size;
        using (var img = (Bitmap)xls.RenderObject(1, 96, shape, SmoothingMode.None, InterpolationMode.Default, false, true, Color.Blue, out offset, out clientRect, out size))
        {
            Assert.True(size.Width > 20 && size.Height > 20);
            Color center = img.GetPixel(img.Width / 2, img.Height / 2);
            Assert.Equal(Color.White.ToArgb(), center.ToArgb()); // the default fill
            Assert.Equal(Color.Blue.ToArgb(), img.GetPixel(1, 1).ToArgb()); // a corner is outside the ellipse
            // Walks right along the middle row over the blue background and stops at the first
            // other pixel, which must be the outline. The walk stops at the middle, so a missing
            // outline fails the colour check rather than running off the image.
            int y = img.Height / 2, x = 0;
            while (x < img.Width / 2 && img.GetPixel(x, y).ToArgb() == Color.Blue.ToArgb()) x++;
            Assert.Equal(Color.Black.ToArgb(), img.GetPixel(x, y).ToArgb()); // the outline
        }
    }

    [Fact]
    public void APictureOfAnXlsxSheetRendersToAnImageAndOnThePdfPage()
    {
        XlsFile read = WorkbookWithARedPicture();

        PointF offset; RectangleF clientRect; Size size;
        using (var img = (Bitmap)read.RenderObject(1, 96, read.GetObjectProperties(1, true), SmoothingMode.None, InterpolationMode.NearestNeighbor, false, true, Color.Blue, out offset, out clientRect, out size))
            Assert.Equal(Color.Red.ToArgb(), img.GetPixel(img.Width / 2, img.Height / 2).ToArgb());

        var pdf = new MemoryStream();
        using (var export = new FlexCelPdfExport(read, true)) export.Export(pdf);
        // This is a plain text search over the PDF bytes, so it only shows that some image object
        // was written.
        Assert.Contains("/Image", Encoding.ASCII.GetString(pdf.ToArray())); // the picture is on the page
    }

    // An xlsx with a red 8x8 PNG anchored over B3:C8, read back.
    internal static XlsFile WorkbookWithARedPicture()
    {
        var xls = new XlsFile(true);
        xls.NewFile(1);
        xls.SetCellValue(10, 5, "Logo above");
        var ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            // r:embed rId1 resolves through drawing1.xml.rels, written below, to media/logo.png.
            Write(zip, "xl/drawings/drawing1.xml", "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                + "<xdr:twoCellAnchor><xdr:from><xdr:col>1</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>2</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:to><xdr:col>3</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>8</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>"
                + "<xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"2\" name=\"Logo\"/></xdr:nvPicPr><xdr:blipFill><a:blip xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:embed=\"rId1\"/></xdr:blipFill></xdr:pic><xdr:clientData/></xdr:twoCellAnchor></xdr:wsDr>");
            Write(zip, "xl/worksheets/_rels/sheet1.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing1.xml\"/></Relationships>");
            Write(zip, "xl/drawings/_rels/drawing1.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/logo.png\"/></Relationships>");
            // An 8 by 8 bitmap is cleared to red and saved as PNG into the new media entry.
            using (var bmp = new Bitmap(8, 8))
            using (Stream png = zip.CreateEntry("xl/media/logo.png").Open())
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
                bmp.Save(png, ImageFormat.Png);
            }
            // The content types part is read, deleted and created again with a Default for the png
            // extension placed before the closing tag. Without that Default, the package declares
            // no type for the image.
            ZipArchiveEntry types = zip.GetEntry("[Content_Types].xml");
            string xml;
            using (var r = new StreamReader(types.Open())) xml = r.ReadToEnd();
            types.Delete();
            Write(zip, "[Content_Types].xml", xml.Replace("</Types>", "<Default Extension=\"png\" ContentType=\"image/png\"/></Types>"));
        }
        // The archive has been written back to ms on dispose; the stream is rewound before Open.
        ms.Position = 0;
        var read = new XlsFile(true);
        read.Open(ms);
        return read;
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
    }
}
