/*
 * Builds file handlers for CSV, PDF, Excel and Excel-as-PDF over small tables and checks the bytes
 * they produce and the response headers they send. The nested Request records headers that a
 * hosted response would send, so a real HttpContext can be used without a web server. Scores holds
 * a name with embedded quotes to test escaping.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using FlexCel.XlsAdapter;
using Veldabex.Export;
using Xunit;

namespace Program.Tests.Part7;

public class FileHandlerTests
{
    /// <summary>
    /// Collects headers by name: known headers through their index-to-name mapping, and other
    /// headers as given.
    /// </summary>
    class Request : SimpleWorkerRequest
    {
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        public Request(TextWriter body) : base("/", Path.GetTempPath(), "export.aspx", "", body) { }
        public override void SendKnownResponseHeader(int index, string value) { Headers[GetKnownResponseHeaderName(index)] = value; }
        public override void SendUnknownResponseHeader(string name, string value) { Headers[name] = value; }
    }

    static DataTable Scores()
    {
        var table = new DataTable("Scores");
        table.Columns.Add("Name");
        table.Columns.Add("Score", typeof(int));
        table.Rows.Add("Anna \"Ann\" Berg", 90);
        table.Rows.Add("Ben", 75);
        return table;
    }

    [Fact]
    public void CsvHandlerWritesTheTableInTheGivenEncodingAndRendersItAsAttachment()
    {
        IFileHandler handler = FileHandlerFactory.GetObject(Helper.ExportFormat.CSV, Scores(), Encoding.Unicode);

        string csv = Encoding.Unicode.GetString(handler.DataStream.ToArray());
        string nl = System.Environment.NewLine;
        // Every field is quoted, inner quotes are doubled, fields are separated by semicolons, and
        // each row ends with Environment.NewLine, including the last one.
        Assert.Equal("\uFEFF\"Name\";\"Score\"" + nl + "\"Anna \"\"Ann\"\" Berg\";\"90\"" + nl + "\"Ben\";\"75\"" + nl, csv);

        var body = new StringWriter();
        var request = new Request(body);
        handler.FileName = "scores.csv";
        handler.RenderStreamToResponse(new HttpContext(request));
        Assert.Equal("text/csv", request.Headers["Content-Type"]);
        // The size in Content-Disposition equals the length of the data stream.
        Assert.StartsWith("attachment; filename=\"scores.csv\"; size=" + handler.DataStream.Length, request.Headers["Content-Disposition"]);
        Assert.Contains("\"Ben\";\"75\"", body.ToString());
    }

    [Fact]
    public void PdfHandlerRendersTheTableAsPdfThroughAbcPdf()
    {
        IFileHandler handler = FileHandlerFactory.GetObject(Helper.ExportFormat.PDF, Scores(), Encoding.UTF8);
        var request = new Request(new StringWriter());
        handler.RenderStreamToResponse(new HttpContext(request));

        string pdf = Encoding.GetEncoding(1252).GetString(handler.DataStream.ToArray());
        Assert.StartsWith("%PDF-1.4", pdf);
        // Each column is padded to its widest value and columns are joined with " | ". The name
        // column is 15 wide because of the quoted name, so "Name" gets 11 spaces of padding;
        // "Score" sets the width of the second column, so "90" gets 3.
        Assert.Contains("Name            | Score", pdf);
        Assert.Contains("Anna \"Ann\" Berg | 90   ", pdf);
        Assert.Contains("Ben             | 75   ", pdf);
        Assert.Equal("application/pdf", request.Headers["Content-Type"]);
    }

    [Fact]
    public void ExcelPdfHandlerShowsDatesInTheirFormat()
    {
        var table = new DataTable("Days");
        table.Columns.Add("Day", typeof(System.DateTime));
        table.Rows.Add(new System.DateTime(2025, 3, 14));
        var handler = new ExcelPdfFileHandler(new MemoryStream());
        handler.LoadData(table, handler.DataStream);

        string contents = Part3.PdfExportTests.Inflated(handler.DataStream.ToArray());
        // The date is searched in the content stream as a hex string drawn with Tj, after the
        // stream has been inflated. The expected text shows the day.month.year form.
        Assert.Contains("<" + Part3.PdfExportTests.Hex("14.03.2025") + "> Tj", contents);
    }

    [Fact]
    public void ExcelHandlerWritesAWorkbookWithTheTableValues()
    {
        IFileHandler handler = FileHandlerFactory.GetObject(Helper.ExportFormat.EXCEL, Scores(), Encoding.UTF8);
        // The handler names the file with an .xlsx extension.
        Assert.EndsWith(".xlsx", handler.FileName);

        var xls = new XlsFile();
        xls.Open(new MemoryStream(handler.DataStream.ToArray()));
        Assert.Equal("Sheet1", xls.SheetName);
        Assert.Equal("Name", xls.GetCellValue(1, 1));
        Assert.Equal("Anna \"Ann\" Berg", xls.GetCellValue(2, 1));
        // The header takes row 1, so Ben's score sits in row 3, column 2. The integer column gets
        // the number format "0".
        Assert.Equal(75.0, System.Convert.ToDouble(xls.GetCellValue(3, 2)));
        Assert.Equal("0", xls.GetFormat(xls.GetCellFormat(3, 2)).Format);
    }

    [Fact]
    public void ExcelExporterWritesEachTableOnItsOwnSheet()
    {
        var dates = new DataTable("Dates");
        dates.Columns.Add("Day", typeof(System.DateTime));
        dates.Rows.Add(new System.DateTime(2024, 3, 1));
        var set = new DataSet();
        set.Tables.Add(Scores());
        set.Tables.Add(dates);

        var exporter = new ExcelExporter(null, null);
        // Each table of the set goes on its own sheet in set order, and the sheets are named
        // Sheet1, Sheet2 and so on.
        exporter.WriteDataTables(set, 0);

        var xls = new XlsFile();
        xls.Open(new MemoryStream(exporter._xlsStream.ToArray()));
        Assert.Equal(2, xls.SheetCount);
        // ActiveSheet counts from 1, so 2 selects the sheet for the date table.
        xls.ActiveSheet = 2;
        Assert.Equal("Sheet2", xls.SheetName);
        Assert.Equal("Day", xls.GetCellValue(1, 1));
        Assert.Equal("dd.MM.yyyy", xls.GetFormat(xls.GetCellFormat(2, 1)).Format);
    }
}
