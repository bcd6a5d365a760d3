using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using Veldabex.BizObjects.Tas;
using Xunit;

namespace Program.Tests.Part5;

public class PrintTests : DataLayerFixture
{
    [Fact]
    public void DataTablePrintWritesPagesWithTheRowsOfTheTable()
    {
        var table = new DataTable("Ergebnisse");
        table.Columns.Add("Name");
        table.Columns.Add("Punkte");
        table.Rows.Add("Meier", "17");
        table.Rows.Add("Schulz", "12");
        var print = new PrintDataTableListRendering(_dataLayer) { AppUser = new RenderingTests.Learner() };
        var w = new StringWriter();

        print.RenderObjectToWriter(new Dictionary<string, DataTable> { { "Ergebnisse", table } }, "Auswertung", "Test 1", false, 1031, PrintOptions.AdminToolView, w, null);

        var doc = new XmlDocument();
        doc.LoadXml(w.ToString());
        Assert.NotEmpty(doc.DocumentElement.ChildNodes);
        Assert.Contains("Auswertung", w.ToString());
        Assert.Contains("Schulz", w.ToString());
        Assert.Contains("17", w.ToString());
    }
}
