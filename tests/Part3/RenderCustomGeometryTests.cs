/*
 * Adds a drawing with a custom-geometry triangle to a saved xlsx package, reopens the package, and
 * renders the shape to check that its path was built from the geometry. The apex comes from a
 * guide formula, half the width, and the other corners use the shape's right, left and bottom
 * edges.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part3;

[Collection("System.Drawing")]
public class RenderCustomGeometryTests
{
    [Fact]
    public void ACustGeomTriangleOfAnXlsxRendersFilledInsideAndBlankAtTheTopCorners()
    {
        var xls = new XlsFile(true);
        xls.NewFile(1);
        var ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            // The anchor spans zero-based columns 1 to 5 and rows 1 to 8. The path moves to (apex,
            // top), draws lines to the bottom right and bottom left, then closes.
            Write(zip, "xl/drawings/drawing1.xml", "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                + "<xdr:twoCellAnchor><xdr:from><xdr:col>1</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>1</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:to><xdr:col>5</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>8</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>"
                + "<xdr:sp><xdr:nvSpPr><xdr:cNvPr id=\"2\" name=\"Triangle\"/><xdr:cNvSpPr/></xdr:nvSpPr><xdr:spPr><a:custGeom><a:avLst/><a:gdLst><a:gd name=\"apex\" fmla=\"*/ w 1 2\"/></a:gdLst>"
                + "<a:pathLst><a:path><a:moveTo><a:pt x=\"apex\" y=\"t\"/></a:moveTo><a:lnTo><a:pt x=\"r\" y=\"b\"/></a:lnTo><a:lnTo><a:pt x=\"l\" y=\"b\"/></a:lnTo><a:close/></a:path></a:pathLst></a:custGeom></xdr:spPr></xdr:sp>"
                + "<xdr:clientData/></xdr:twoCellAnchor></xdr:wsDr>");
            // Gives sheet1 a drawing relationship that points to the new drawing part.
            Write(zip, "xl/worksheets/_rels/sheet1.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing1.xml\"/></Relationships>");
        }
        ms.Position = 0;
        var read = new XlsFile(true);
        read.Open(ms);

        PointF offset; RectangleF clientRect; Size size;
        // Renders on a blue background, so any pixel left blue lies outside the filled shape.
        using (var img = (Bitmap)read.RenderObject(1, 96, read.GetObjectProperties(1, true), SmoothingMode.None, InterpolationMode.Default, false, true, Color.Blue, out offset, out clientRect, out size))
        {
            // Three quarters of the way down the middle column, the point lies inside the
            // triangle, which widens toward the bottom.
            Assert.Equal(Color.White.ToArgb(), img.GetPixel(img.Width / 2, img.Height * 3 / 4).ToArgb()); // filled inside
            Assert.Equal(Color.Blue.ToArgb(), img.GetPixel(2, 2).ToArgb()); // top corners are outside the triangle
            Assert.Equal(Color.Blue.ToArgb(), img.GetPixel(img.Width - 3, 2).ToArgb());
        }
    }

    /// <summary>
    /// Writes text as a new entry of the archive.
    /// </summary>
    private static void Write(ZipArchive zip, string name, string text)
    {
        using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
    }
}
