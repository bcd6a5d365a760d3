/*
 * Unit tests for the WELRODOR.Utils helpers: CSV reading with typed getters, CSS parsing and class
 * list editing, and command line argument parsing. The small utilities covered are deep copy,
 * integer ranges, user name formatting, JSON parsing, browser detection and value conversion. Each
 * test builds its input inline, except the CSS test, which writes a temporary file and deletes it
 * in finally.
 */
using System;
using System.IO;
using System.Text;
using WELRODOR.Utils;
using Xunit;

namespace Program.Tests.Part4;

public class UtilsTests
{
    [Fact]
    public void CsvReaderReadsFieldsByNameAndTypedValues()
    {
        var reader = new CSVReader(separator: ';');
        // The Latin-1 bytes read back as 'Müller', and the date is in day/month/year order. The
        // blank line is skipped, giving two data rows, and Meier's empty fields give
        // DateTime.MinValue and int.MinValue.
        reader.ReadFile(new MemoryStream(Encoding.GetEncoding("ISO-8859-1").GetBytes("name;born;score\nMüller;24/12/1990;7\n\nMeier;;\n")));

        Assert.Equal(3, reader.FieldCount);
        Assert.Equal(2, reader.RowCount);
        Assert.Equal("Müller", reader.GetStringValue("name", 0));
        Assert.Equal(new DateTime(1990, 12, 24), reader.GetDateValue("born", 0));
        Assert.Equal(7, reader.GetIntValue("score", 0));
        Assert.Equal(DateTime.MinValue, reader.GetDateValue("born", 1));
        Assert.Equal(int.MinValue, reader.GetIntValue("score", 1));
        // A header that repeats a column name throws ArgumentException. A path to a file that does
        // not exist makes the constructor throw FileNotFoundException.
        Assert.Throws<ArgumentException>(() => new CSVReader().ReadFile(new MemoryStream(Encoding.ASCII.GetBytes("a;a\n1;2"))));
        Assert.Throws<FileNotFoundException>(() => new CSVReader(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv")));
    }

    [Fact]
    public void CsvReaderGivesDefaultsForAFieldTheFileLacks()
    {
        var reader = new CSVReader(separator: ';');
        reader.ReadFile(new MemoryStream(Encoding.ASCII.GetBytes("name;score\nMeier;7\n")));

        // A field missing from the header gives '' and DateTime.MinValue, but 0 rather than the
        // int.MinValue an empty value gives.
        Assert.Equal("", reader.GetStringValue("born", 0));
        Assert.Equal(DateTime.MinValue, reader.GetDateValue("born", 0));
        Assert.Equal(0, reader.GetIntValue("born", 0));
    }

    [Fact]
    public void CssDocumentParsesClassesAndCssToolsEditClassLists()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".css");
        // The file holds a comment, one rule with two selectors and a rule spread over several
        // lines.
        File.WriteAllText(file, "/* header */\n.title, .head { color: #FF0000; font-weight: bold }\n.icon {\n background-image: url(img/icon.png);\n}\n");
        try
        {
            var css = new CssDocument(file);
            // Lookups work with or without the leading dot, and values keep surrounding spaces
            // until trimmed. A missing class yields empty values rather than null or an exception.
            Assert.Equal("#FF0000", css[".title"]["color"].Trim());
            Assert.Equal("bold", css["head"]["font-weight"].Trim());
            Assert.Equal("", css[".missing"]["color"]);
        }
        finally
        {
            File.Delete(file);
        }

        // AddCssClasses trims the existing list, collapses its spaces and adds each new class only
        // once. RemoveCssClass drops 'b', and ReplaceCssClass drops 'b' and appends 'd' at the
        // end.
        Assert.Equal("a b c", CssTools.AddCssClasses(new[] { "b", "c", "b" }, " a  "));
        Assert.Equal("a c", CssTools.RemoveCssClass("b", "a b c"));
        Assert.Equal("a c d", CssTools.ReplaceCssClass("b", "d", "a b c", true));
    }

    [Fact]
    public void ArgumentsParsesSwitchesValuesAndQuotes()
    {
        // Switches start with '-', '--' or '/'. A value follows '=' or ':' or comes as the next
        // argument, and quotes around it are stripped. A bare switch reads as 'true'.
        var args = new Arguments(new[] { "-mandator=demo", "/verbose", "--days", "30", "-name:'Max Muster'" });

        Assert.Equal("demo", args["mandator"]);
        Assert.Equal("true", args["verbose"]);
        // With the second indexer argument true, the bare switch gives null instead of 'true'.
        Assert.Null(args["verbose", true]);
        Assert.Equal("30", args["days"]);
        Assert.Equal("Max Muster", args["name"]);
        Assert.Null(args["missing"]);
    }

    [Fact]
    public void ArgumentsKeepsASpaceSeparatedValueWithColonOrEquals()
    {
        // A value given as the next argument is kept whole even when it contains ':' or '='.
        var args = new Arguments(new[] { "-file", @"C:\data\users.csv", "--filter", "a=b", "/verbose" });

        Assert.Equal(@"C:\data\users.csv", args["file"]);
        Assert.Equal("a=b", args["filter"]);
        Assert.Equal("true", args["verbose"]);
    }

    /// <summary>
    /// Marked Serializable so DeepCopy can clone it. UtilsTests lacks the attribute, and cloning it
    /// throws ArgumentException.
    /// </summary>
    [Serializable]
    private class Node
    {
        public string Name;
        public Node Next;
    }

    [Fact]
    public void SmallUtilitiesDoTheirJob()
    {
        var original = new Node { Name = "a", Next = new Node { Name = "b" } };
        // The nested node is a new object with the same name, so the copy reaches down the whole
        // chain.
        Node copy = DeepCopy.Clone(original);
        Assert.NotSame(original.Next, copy.Next);
        Assert.Equal("b", copy.Next.Name);
        Assert.Throws<ArgumentException>(() => DeepCopy.Clone(new UtilsTests()));

        // A bound that does not parse sets both Left and Right to -1.
        var range = new IntRange("3", "x");
        Assert.Equal(-1, range.Left);
        Assert.Equal(-1, range.Right);
        Assert.Equal(5, new IntRange("2", "5").Right);

        // The names are trimmed and joined as first name, comma, last name, with the login after
        // the backslash in parentheses. With an empty first name and login, only the last name
        // remains.
        Assert.Equal("Max, Muster (mmuster)", FullUserNameCreator.Create(" Max ", "Muster", @"demo\mmuster"));
        Assert.Equal("Muster", FullUserNameCreator.Create("", "Muster", ""));

        // Values come back as strings, so the id is '7'; an empty string is not valid.
        var json = new JSON2Object("{\"user\":\"max\",\"id\":\"7\"}");
        Assert.True(json.isValid);
        Assert.Equal("7", json.Object["id"]);
        Assert.False(new JSON2Object("").isValid);

        // Both user agents contain Safari, but only the one without Chrome counts as Mac Safari.
        Assert.True(BrowserHelper.IsMacSafari("Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15) AppleWebKit/605.1.15 Version/16.1 Safari/605.1.15"));
        Assert.False(BrowserHelper.IsMacSafari("Mozilla/5.0 (Macintosh) AppleWebKit/537.36 Chrome/120.0 Safari/537.36"));
    }

    [Fact]
    public void CommonHelperConvertsValuesAndHtml()
    {
        Assert.Equal(12, CommonHelper.GetInt("12", 0));
        // Without a default, an unparsable value gives null.
        Assert.Null(CommonHelper.GetInt("x"));
        Assert.True(CommonHelper.GetBool("true", false));
        // -90 minutes is shown as '-1:30 h'.
        Assert.Equal("-1:30 h", CommonHelper.GetDurationString(-90));
        Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), CommonHelper.GetGuid("0f8fad5b-d9cb-469f-a165-70867728950e"));
        // The delegate supplies the setting text, and a range like 1-3 expands, so '1-3;6' gives
        // 1, 2, 3, 6.
        Assert.Equal(new[] { 1, 2, 3, 6 }, CommonHelper.GetSettingIntList("k", null, key => "1-3;6"));
        Assert.Equal("Tom & Jerry", HtmlStringTools.HtmlToPlainText("<p>Tom &amp; <b>Jerry</b></p>"));
    }
}
