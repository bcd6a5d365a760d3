/*
 * Builds an xlsx by saving a new workbook and then adding parts to its zip: a chart part, a
 * drawing that anchors the chart on the sheet, the relationship files that join sheet, drawing and
 * chart, and content types for the new parts. It then opens the result and checks the bar chart's
 * options, its one series and its legend. Next it saves and reopens the file and runs the same
 * checks again, so the second pass proves the saved chart part reads back the same.
 */
using System.IO;
using System.IO.Compression;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class ChartXlsxTests
{
    /// <summary>
    /// Builds one series child (c:tx, c:cat or c:val) as a reference formula f with its cached
    /// points; only c:val gets a numeric cache, the others a string cache. For example
    /// Cache("c:tx", "Sheet1!$B$1", "Sales") gives a strRef holding that formula and a strCache
    /// with ptCount 1 and one point, idx 0, whose value is Sales.
    /// </summary>
    private static string Cache(string tag, string f, params string[] v)
    {
        string pts = "";
        for (int i = 0; i < v.Length; i++) pts += "<c:pt idx=\"" + i + "\"><c:v>" + v[i] + "</c:v></c:pt>";
        string kind = tag == "c:val" ? "num" : "str";
        return "<" + tag + "><c:" + kind + "Ref><c:f>" + f + "</c:f><c:" + kind + "Cache><c:ptCount val=\"" + v.Length + "\"/>" + pts + "</c:" + kind + "Cache></c:" + kind + "Ref></" + tag + ">";
    }

    [Fact]
    public void AnXlsxBarChartGivesItsSeriesAndKeepsItsPartThroughSave()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        // Gives the series value formula [0]!Sales a workbook name to refer to.
        xls.SetNamedRange(new TXlsNamedRange("Sales", 0, 0, "=Sheet1!$B$2:$B$3"));
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);

        // barDir bar and grouping stacked are what the test later reads as a horizontal, stacked
        // bar chart; lang, roundedCorners and protection are checked only in the saved part.
        string chart = "<c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><c:lang val=\"en-US\"/><c:roundedCorners val=\"0\"/><c:protection><c:chartObject val=\"1\"/></c:protection><c:chart><c:plotArea><c:layout/>"
            + "<c:barChart><c:barDir val=\"bar\"/><c:grouping val=\"stacked\"/><c:ser><c:idx val=\"0\"/><c:order val=\"0\"/>" + Cache("c:tx", "Sheet1!$B$1", "Sales")
            + Cache("c:cat", "Sheet1!$A$2:$A$3", "North", "South") + Cache("c:val", "[0]!Sales", "10", "2.5") + "</c:ser><c:axId val=\"1\"/><c:axId val=\"2\"/></c:barChart>"
            + "</c:plotArea><c:legend><c:legendPos val=\"b\"/></c:legend></c:chart></c:chartSpace>";
        string drawing = "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><xdr:twoCellAnchor>"
            + "<xdr:from><xdr:col>3</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>1</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:to><xdr:col>9</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>15</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>"
            + "<xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr><xdr:cNvPr id=\"2\" name=\"Chart 1\"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr><xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr:xfrm>"
            + "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/chart\"><c:chart xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:id=\"rId1\"/>"
            + "</a:graphicData></a:graphic></xdr:graphicFrame><xdr:clientData/></xdr:twoCellAnchor></xdr:wsDr>";
        // Relationship file template: {0} is the last segment of the relationship type and {1} is
        // the target, relative to the source part.
        string rel = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{0}\" Target=\"{1}\"/></Relationships>";
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            string[][] parts = {
                new[] { "xl/charts/chart1.xml", chart }, new[] { "xl/drawings/drawing1.xml", drawing },
                new[] { "xl/drawings/_rels/drawing1.xml.rels", string.Format(rel, "chart", "../charts/chart1.xml") },
                new[] { "xl/worksheets/_rels/sheet1.xml.rels", string.Format(rel, "drawing", "../drawings/drawing1.xml") } };
            foreach (string[] p in parts)
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(p[0]).Open())) w.Write(p[1]);
            // The content types entry is read, removed and created again with two Override
            // elements put before its closing tag, which give the chart and drawing parts their
            // content types.
            ZipArchiveEntry types = zip.GetEntry("[Content_Types].xml");
            string xml;
            using (StreamReader r = new StreamReader(types.Open())) xml = r.ReadToEnd();
            types.Delete();
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open()))
                w.Write(xml.Replace("</Types>", "<Override PartName=\"/xl/charts/chart1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawingml.chart+xml\"/>"
                    + "<Override PartName=\"/xl/drawings/drawing1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/></Types>"));
        }

        ms.Position = 0;
        XlsFile read = new XlsFile(true);
        read.Open(ms);
        // Pass 0 checks the patched file; pass 1 checks the file that pass 0 saved and reopened.
        for (int pass = 0; pass < 2; pass++)
        {
            Assert.Equal(1, read.ObjectCount);
            Assert.Equal(TObjectType.Chart, read.GetObjectProperties(1, true).ObjectType);
            ExcelChart c = read.GetChart(1, null);
            Assert.Equal(1, c.SeriesCount);
            TBarChartOptions bar = Assert.IsType<TBarChartOptions>(Assert.Single(c.GetChartOptions()));
            Assert.True(bar.Horizontal);
            Assert.Equal(TStackedMode.Stacked, bar.StackedMode);
            ChartSeries s = c.GetSeries(1);
            Assert.Equal("Sales", s.TitleValue);
            Assert.Equal("=[0]!Sales", s.DataDefinition); // a name of the workbook
            Assert.Equal("=Sheet1!$A$2:$A$3", s.CategoriesDefinition);
            Assert.Equal(new object[] { 10.0, 2.5 }, s.DataValues);
            Assert.Equal(new object[] { "North", "South" }, s.CategoriesValues);
            Assert.Equal(TChartLegendPos.Bottom, c.GetChartLegend().Placement);

            MemoryStream saved = new MemoryStream();
            read.Save(saved, TFileFormats.Xlsx);
            // On save the chart part is written under a new name, chart1_1.xml; the pattern allows
            // self-closing tags with or without a space before the slash.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(saved.ToArray())))
            using (StreamReader r = new StreamReader(zip.GetEntry("xl/charts/chart1_1.xml").Open()))
                Assert.Matches("<c:lang val=\"en-US\" ?/><c:roundedCorners val=\"0\" ?/>.*<c:protection><c:chartObject val=\"1\" ?/>", r.ReadToEnd());
            saved.Position = 0;
            read = new XlsFile(true);
            read.Open(saved);
        }
    }
}
