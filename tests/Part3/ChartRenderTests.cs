/*
 * Renders a column chart that is added by hand to a saved xlsx package, then checks pixels of the
 * resulting bitmap. RenderColumns saves an empty one-sheet workbook and opens the zip in update
 * mode. It adds a drawing part, a chart part and the relationships that link the sheet to the
 * drawing and the drawing to the chart. It then reopens the package and renders object 1 on a blue
 * background. Both tests locate columns and labels as fractions of the image size.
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
public class ChartRenderTests
{
    /// <summary>
    /// Writes text as a new entry of the archive.
    /// </summary>
    private static void Write(ZipArchive zip, string name, string text)
    {
        using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
    }

    // A sheet with a column chart of the values 10 and 5; labels is put in its c:barChart after the series.
    private static Bitmap RenderColumns(string labels, out XlsFile read)
    {
        var xls = new XlsFile(true);
        xls.NewFile(1);
        var ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            // Template for a part with one relationship: {0} is the relationship type suffix and
            // {1} is the target, relative to the part.
            string rel = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{0}\" Target=\"{1}\"/></Relationships>";
            Write(zip, "xl/worksheets/_rels/sheet1.xml.rels", string.Format(rel, "drawing", "../drawings/drawing1.xml"));
            Write(zip, "xl/drawings/_rels/drawing1.xml.rels", string.Format(rel, "chart", "../charts/chart1.xml"));
            // The chart frame is anchored by zero-based cells from column 1, row 1 to column 7,
            // row 16, with no offsets.
            Write(zip, "xl/drawings/drawing1.xml", "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><xdr:twoCellAnchor>"
                + "<xdr:from><xdr:col>1</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>1</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:to><xdr:col>7</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>16</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>"
                + "<xdr:graphicFrame><xdr:nvGraphicFramePr><xdr:cNvPr id=\"2\" name=\"Chart 1\"/></xdr:nvGraphicFramePr><a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\">"
                + "<c:chart xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:id=\"rId1\"/></a:graphicData></a:graphic></xdr:graphicFrame><xdr:clientData/></xdr:twoCellAnchor></xdr:wsDr>");
            // The series values come from numCache, 10 and 5, because Sheet1!A1:A2 of the new
            // sheet holds nothing.
            Write(zip, "xl/charts/chart1.xml", "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"><c:chart><c:plotArea><c:barChart><c:barDir val=\"col\"/><c:grouping val=\"clustered\"/>"
                + "<c:ser><c:idx val=\"0\"/><c:val><c:numRef><c:f>Sheet1!$A$1:$A$2</c:f><c:numCache><c:ptCount val=\"2\"/><c:pt idx=\"0\"><c:v>10</c:v></c:pt><c:pt idx=\"1\"><c:v>5</c:v></c:pt></c:numCache></c:numRef></c:val></c:ser>" + labels
                + "</c:barChart></c:plotArea><c:legend><c:legendPos val=\"r\"/></c:legend></c:chart></c:chartSpace>");
        }
        // The update-mode archive is written back to ms when it is disposed, so the stream is
        // rewound only after that.
        ms.Position = 0;
        read = new XlsFile(true);
        read.Open(ms);
        PointF offset; RectangleF clientRect; Size size;
        // Renders at 96 dpi with no smoothing and nearest-neighbour interpolation on a blue
        // background, so sampled pixels can be compared with exact colours.
        return (Bitmap)read.RenderObject(1, 96, read.GetObjectProperties(1, true), SmoothingMode.None, InterpolationMode.NearestNeighbor, false, true, Color.Blue, out offset, out clientRect, out size);
    }

    [Fact]
    public void AnXlsxColumnChartRendersItsSeriesAsColumnsOfTheirValues()
    {
        XlsFile read;
        using (var img = RenderColumns("", out read))
        {
            // Palette entry 17 is expected as the fill of the first series' columns.
            int fill = read.GetColorPalette(17).ToArgb();
            // plot area: 10% in from each side, less the legend's eighth at the right; one slot a value, columns from 0 at its bottom.
            float left = img.Width * 0.1f, slot = img.Width * 0.675f / 2;
            // For a 600-pixel-wide image, left is 60 and slot is 202.5, so this samples x 161 in
            // the first column and the next two checks sample x 363 in the second.
            Assert.Equal(fill, img.GetPixel((int)(left + slot / 2), (int)(img.Height * 0.3)).ToArgb());
            // At 30% of the height, the second column, half as tall as the first, has not begun,
            // so the white plot background shows.
            Assert.Equal(Color.White.ToArgb(), img.GetPixel((int)(left + slot * 1.5f), (int)(img.Height * 0.3)).ToArgb());
            // Near the bottom the second column is filled as well.
            Assert.Equal(fill, img.GetPixel((int)(left + slot * 1.5f), (int)(img.Height * 0.8)).ToArgb());
        }
    }

    [Fact]
    public void ShowValDrawsTheValueAboveEachColumnAndNoLabelsWithoutIt()
    {
        XlsFile read;
        // Renders the same chart with showVal on and then off; read is reassigned on each pass.
        foreach (bool show in new[] { true, false })
            using (var img = RenderColumns("<c:dLbls><c:showVal val=\"" + (show ? 1 : 0) + "\"/></c:dLbls>", out read))
            {
                // above the second column (value 5, top at half the plot's height), clear of its border and of the legend;
                // from 0.7 of the place on, as Mono's text may stand at 0.75 of it.
                float left = img.Width * 0.1f, slot = img.Width * 0.675f / 2, top = img.Height * 0.5f;
                int dark = 0;
                // For a 600 by 400 image, x runs from (60 + 263.25) * 0.7 = 226 up to 384, and y
                // runs from (200 - 80) * 0.7 = 84 up to 197.
                for (int x = (int)((left + slot * 1.3f) * 0.7f); x < left + slot * 1.6f; x++)
                    for (int y = (int)((top - img.Height * 0.2f) * 0.7f); y < top - 3; y++)
                    {
                        Color c = img.GetPixel(x, y);
                        // A pixel counts as dark when its R, G and B sum to less than 300, whereas
                        // white sums to 765.
                        if (c.R + c.G + c.B < 300) dark++;
                    }
                // It takes more than five dark pixels to count as a drawn label, so a few stray
                // pixels do not fail the case without labels.
                Assert.Equal(show, dark > 5);
            }
    }
}
