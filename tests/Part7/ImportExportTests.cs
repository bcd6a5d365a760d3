/*
 * Checks report import and export, and the spreadsheet exporter, when no database is given. Only
 * the steps that touch the database fail, and they report "database is not present". Content types
 * are chosen from the file extension.
 */
using System;
using System.IO;
using System.Text;
using Veldabex.Export;
using Veldabex.Export.Reports;
using Xunit;

namespace Program.Tests.Part7;

public class ImportExportTests
{
    [Fact]
    public void ReportExportWritesItsDocumentAndReachesTheDatabaseForEachReport()
    {
        var export = new ReportImportExport(Guid.NewGuid(), null);
        var stream = new MemoryStream();
        // With no report ids the database is never reached, so the export succeeds with an empty
        // Reports element.
        Assert.True(export.ExportToStream(new string[0], new StreamWriter(stream)));
        string xml = Encoding.UTF8.GetString(stream.ToArray());
        Assert.Contains("<ReportsExport>", xml);
        Assert.Contains("<Reports />", xml);

        // A single id needs the database, so the export returns false and keeps the error text in
        // LastErrorMessage.
        Assert.False(export.ExportToStream(new[] { Guid.NewGuid().ToString() }, new StreamWriter(new MemoryStream())));
        Assert.Equal("database is not present", export.LastErrorMessage);
    }

    [Fact]
    public void ExporterAndImportsGoThroughTheDatabaseFiles()
    {
        var exporter = new Exporter(null);
        Assert.Equal("database is not present", Assert.Throws<Exception>(() => exporter.InitExportToXLS("calendar.xlsx")).Message);
        Assert.False(new ReportImportExport(Guid.NewGuid(), null).ImportFromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
        // The extension match ignores case, and a name without an extension falls back to
        // application/octet-stream.
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Exporter.DetermineContentType("list.XLSX").MediaType);
        Assert.Equal("application/octet-stream", Exporter.DetermineContentType("list").MediaType);
    }
}
