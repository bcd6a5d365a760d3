/*
 * Renders tests, sessions, results and data tables through the print and results renderers, using
 * the data layer and the test builders inherited from DataLayerFixture. The asserts look for known
 * text in the output. Resource keys appear in brackets because the Learner user wraps each key
 * that way.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Tests;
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

        // The tables are passed by name, and the output is written as XML to the writer.
        print.RenderObjectToWriter(new Dictionary<string, DataTable> { { "Ergebnisse", table } }, "Auswertung", "Test 1", false, 1031, PrintOptions.AdminToolView, w, null);

        var doc = new XmlDocument();
        doc.LoadXml(w.ToString());
        // Loading into XmlDocument throws on malformed output, so this checks that the XML is well
        // formed and has pages.
        Assert.NotEmpty(doc.DocumentElement.ChildNodes);
        Assert.Contains("Auswertung", w.ToString());
        Assert.Contains("Schulz", w.ToString());
        Assert.Contains("17", w.ToString());
    }

    [Fact]
    public void PrintRenderingWritesTheTestAsPages()
    {
        Test t = NewTest(3);
        var print = new PrintTestRendering(_dataLayer) { AppUser = new RenderingTests.Learner(), Mode = 0 };
        var w = new StringWriter();
        print.RenderTestToWriter(t, w, PrintOptions.AdminToolView, null);
        string xml = w.ToString();
        Assert.Contains("Prüfung", xml);
        Assert.Contains("Antwort 1", xml);
    }

    [Fact]
    public void ResultsRenderingShowsTheScoreOfTheSession()
    {
        Test t = NewTest(5);
        _dataLayer.SaveTest(t, SerializeOptions.Default, null);
        TestSession ts = AnsweredSession(t, 4);
        ts.State = TestSession.TestSessionState.Finished;
        var w = new StringWriter();
        new TestResultsRendering(_dataLayer).RenderResults(ts, w, PrintOptions.AdminToolView, new RenderingTests.Learner(), true, false, false, false, false);
        string html = w.ToString();
        Assert.Contains("Prüfung", html);
        // The score reads 4 of 6, and 4 / 6 = 0.667 is shown as 67 %.
        Assert.Contains("4 [TasWebPlayer.ResultOf] 6", html);
        Assert.Contains("67 %", html);
    }

    [Fact]
    public void AnswerPatternRendersTheResultModes()
    {
        Test t = NewTest(3);
        TestSession ts = AnsweredSession(t, 2);
        // Both result modes must produce at least one page for the same session.
        foreach (int mode in new[] { PrintAnswerPatternRendering.MODE_TEST_RESULTS, PrintAnswerPatternRendering.MODE_TEST_RESULT_DETAILS })
        {
            var print = new PrintAnswerPatternRendering(_dataLayer) { AppUser = new RenderingTests.Learner(), Options = PrintOptions.AdminToolView, Mode = mode };
            print.RenderTestSession(ts, t, null, false);
            Assert.NotEmpty(print.Pages);
        }
    }
}

