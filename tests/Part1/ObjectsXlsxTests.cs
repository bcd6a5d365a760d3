/*
 * Each test saves a new workbook as xlsx, adds parts to its zip by hand and opens it again. The
 * first test adds a drawing with a picture and a chart anchored between cells, then checks how
 * anchors, visibility and printing are read and what a later save keeps. The second adds three
 * form controls whose properties come from ctrlProp parts, then checks their values, linked cell
 * and input range, also on a copied sheet.
 */
using System.IO;
using System.IO.Compression;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class ObjectsXlsxTests
{
    [Fact]
    public void OpenXlsxReadsTheAnchoredPicturesAndChartsOfTheSheet()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        // Column 2 is widened so the picture's offset below can be half of a known width.
        xls.SetColWidth(2, 2560);
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);

        string xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        // Anchor template: {0} is editAs, {1} the start column offset in EMU, {2} the shape and
        // {3} extra attributes of clientData. Columns and rows are 0-based here.
        string anchor = "<xdr:twoCellAnchor editAs=\"{0}\"><xdr:from><xdr:col>1</xdr:col><xdr:colOff>{1}</xdr:colOff><xdr:row>2</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>"
            + "<xdr:to><xdr:col>3</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>6</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>{2}<xdr:clientData{3}/></xdr:twoCellAnchor>";
        // Half of column 2 in EMU: its width in Excel units divided by the units per pixel,
        // halved, times 9525 EMU per pixel.
        long halfCol = (long)System.Math.Round(2560 / ExcelMetrics.ColMult(xls) / 2 * 9525);
        string pic = string.Format(anchor, "oneCell", halfCol, "<xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"2\" name=\"Logo\"/></xdr:nvPicPr><xdr:blipFill><a:blip xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" r:embed=\"rId1\"/></xdr:blipFill></xdr:pic>", "");
        // The chart is hidden and does not print, and its c:chart has no relationship id, so no
        // chart part is reached.
        string chart = string.Format(anchor, "absolute", 0, "<xdr:graphicFrame><xdr:nvGraphicFramePr><xdr:cNvPr id=\"3\" name=\"Sales\" hidden=\"1\"/></xdr:nvGraphicFramePr><a:graphic><a:graphicData><c:chart/></a:graphicData></a:graphic></xdr:graphicFrame>", " fPrintsWithSheet=\"0\"");
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/drawings/drawing1.xml").Open()))
                w.Write("<xdr:wsDr xmlns:xdr=\"" + xdr + "\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\">" + pic + chart + "</xdr:wsDr>");
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/worksheets/_rels/sheet1.xml.rels").Open()))
                w.Write("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing1.xml\"/></Relationships>");
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/drawings/_rels/drawing1.xml.rels").Open()))
                w.Write("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/logo.png\"/></Relationships>");
            // Seven image bytes; png gets a Default content type by extension below.
            using (Stream w = zip.CreateEntry("xl/media/logo.png").Open()) w.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }, 0, 7);
            ZipArchiveEntry types = zip.GetEntry("[Content_Types].xml");
            string xml;
            using (StreamReader r = new StreamReader(types.Open())) xml = r.ReadToEnd();
            types.Delete();
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open()))
                w.Write(xml.Replace("</Types>", "<Default Extension=\"png\" ContentType=\"image/png\"/></Types>"));
        }

        ms.Position = 0;
        XlsFile read = new XlsFile(true);
        read.Open(ms);
        // Both anchors are read, in drawing order.
        Assert.Equal(2, read.ObjectCount);
        TShapeProperties p = read.GetObjectProperties(1, true);
        Assert.Equal("Logo", p.ShapeName);
        Assert.Equal(TObjectType.Picture, p.ObjectType);
        Assert.True(p.Visible && p.Print);
        // Rows and columns come back 1-based: xlsx row 2 and column 1 become Row1 3 and Col1 2,
        // and the half-column offset becomes Dx1 512.
        Assert.Equal(TFlxAnchorType.MoveAndDontResize, p.Anchor.AnchorType);
        Assert.Equal(3, p.Anchor.Row1);
        Assert.Equal(2, p.Anchor.Col1);
        Assert.Equal(512, p.Anchor.Dx1, 1.0);
        Assert.Equal(7, p.Anchor.Row2);
        Assert.Equal(4, p.Anchor.Col2);

        TShapeProperties c = read.GetObjectProperties(2, true);
        Assert.Equal(TObjectType.Chart, c.ObjectType);
        // hidden="1" clears Visible and fPrintsWithSheet="0" clears Print.
        Assert.False(c.Visible);
        Assert.False(c.Print);
        Assert.Equal(TFlxAnchorType.DontMoveAndDontResize, c.Anchor.AnchorType);
        Assert.Throws<FlexCelException>(() => read.GetObjectProperties(3, true));

        MemoryStream saved = new MemoryStream(); // the picture is saved with its image; the chart, with no chart part, is not
        read.Save(saved, TFileFormats.Xlsx);
        // The image is saved under a new name, image1_1.png, with all seven bytes.
        using (ZipArchive zip = new ZipArchive(new MemoryStream(saved.ToArray())))
        using (Stream image = zip.GetEntry("xl/media/image1_1.png").Open())
            Assert.Equal(7, image.Read(new byte[20], 0, 20));
        saved.Position = 0;
        XlsFile again = new XlsFile(true);
        again.Open(saved);
        // Only the picture comes back after the round trip, with its anchor type, offset and end
        // row kept.
        Assert.Equal(1, again.ObjectCount);
        TShapeProperties q = again.GetObjectProperties(1, true);
        Assert.Equal("Logo", q.ShapeName);
        Assert.Equal(TFlxAnchorType.MoveAndDontResize, q.Anchor.AnchorType);
        Assert.Equal(p.Anchor.Dx1, q.Anchor.Dx1, 1.0);
        Assert.Equal(p.Anchor.Row2, q.Anchor.Row2);
    }

    [Fact]
    public void FormControlsGiveTheValueOfTheirLinkedCellOrTheirOwn()
    {
        XlsFile xls = new XlsFile(true);
        xls.NewFile(1);
        // A1 is the cell the check box is linked to.
        xls.SetCellValue(1, 1, true);
        MemoryStream ms = new MemoryStream();
        xls.Save(ms, TFileFormats.Xlsx);

        string[] names = { "Check Box 1", "Spinner 2", "List Box 3" };
        // ctrlProp attributes: a check box linked to $A$1, a spinner from 5 to 50 in steps of 5
        // set at 15, and a list box filled from B1:B4 with item 2 selected.
        string[] props = { "objectType=\"CheckBox\" fmlaLink=\"$A$1\"", "objectType=\"Spin\" min=\"5\" max=\"50\" inc=\"5\" val=\"15\"", "objectType=\"List\" fmlaRange=\"Sheet1!$B$1:$B$4\" sel=\"2\"" };
        string drawing = "", controls = "", rels = "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing1.xml\"/>";
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
        {
            // Shape i sits in column 3 (0-based) from row i to row i + 1, with id 1025 + i. Its
            // control element names that shape id and relationship rId(i + 2), which points at
            // ctrlProp i, while rId1 stays the drawing.
            for (int i = 0; i < names.Length; i++)
            {
                drawing += "<xdr:twoCellAnchor><xdr:from><xdr:col>3</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>" + i + "</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:to><xdr:col>4</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>" + (i + 1)
                    + "</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to><xdr:sp><xdr:nvSpPr><xdr:cNvPr id=\"" + (1025 + i) + "\" name=\"" + names[i] + "\"/></xdr:nvSpPr></xdr:sp><xdr:clientData/></xdr:twoCellAnchor>";
                controls += "<control shapeId=\"" + (1025 + i) + "\" r:id=\"rId" + (i + 2) + "\" name=\"" + names[i] + "\"/>";
                rels += "<Relationship Id=\"rId" + (i + 2) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/ctrlProp\" Target=\"../ctrlProps/ctrlProp" + i + ".xml\"/>";
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/ctrlProps/ctrlProp" + i + ".xml").Open()))
                    w.Write("<formControlPr xmlns=\"http://schemas.microsoft.com/office/spreadsheetml/2009/9/main\" " + props[i] + "/>");
            }
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/drawings/drawing1.xml").Open()))
                w.Write("<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\">" + drawing + "</xdr:wsDr>");
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/worksheets/_rels/sheet1.xml.rels").Open()))
                w.Write("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rels + "</Relationships>");
            // The sheet xml is read, removed and written again with a controls element before its
            // closing tag, declaring the r namespace that its ids use.
            ZipArchiveEntry sheet = zip.GetEntry("xl/worksheets/sheet1.xml");
            string xml;
            using (StreamReader r = new StreamReader(sheet.Open())) xml = r.ReadToEnd();
            sheet.Delete();
            using (StreamWriter w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                w.Write(xml.Replace("</worksheet>", "<controls xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" + controls + "</controls></worksheet>"));
        }

        ms.Position = 0;
        XlsFile read = new XlsFile(true);
        read.Open(ms);
        Assert.Equal(TObjectType.CheckBox, read.GetObjectProperties(1, true).ObjectType);
        // The check box state is read from A1 on each call, so setting A1 to false unchecks it.
        Assert.Equal(TCheckboxState.Checked, read.GetCheckboxState(1, null));
        read.SetCellValue(1, 1, false);
        Assert.Equal(TCheckboxState.Unchecked, read.GetCheckboxState(1, null));

        Assert.Equal(15, read.GetObjectSpinValue(2, null));
        TSpinProperties sp = read.GetObjectSpinProperties(2, null);
        Assert.Equal(5, sp.Min);
        Assert.Equal(50, sp.Max);

        Assert.Equal(2, read.GetObjectSelection(3, null));
        // The input range comes back 1-based: B1:B4 is rows 1 to 4 in column 2. A check box has no
        // input range, so it gives null.
        TCellAddressRange input = read.GetObjectInputRange(3, null);
        Assert.Equal(1, input.TopLeft.Row);
        Assert.Equal(4, input.BottomRight.Row);
        Assert.Equal(2, input.BottomRight.Col);
        Assert.Null(read.GetObjectInputRange(1, null));

        // Copies sheet 1 as a new sheet 2; the copy has the three controls, and the spinner keeps
        // its value.
        read.InsertAndCopySheets(1, 2, 1);
        read.ActiveSheet = 2;
        Assert.Equal(3, read.ObjectCount);
        Assert.Equal(15, read.GetObjectSpinValue(2, null));
    }
}
