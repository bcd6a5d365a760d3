/*
 * Formats values through TFlxNumberFormat.FormatValue and compares the text with what Excel shows.
 * The tests run under the en-US culture so that separators and month and day names are fixed, and
 * the old culture is put back in finally.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part1;

public class NumberFormatTests
{
    /// <summary>
    /// c receives the color that a section such as [Red] chooses; callers that check it use
    /// FormatValue directly.
    /// </summary>
    private static string Fmt(object value, string format, ExcelFile xls = null)
    {
        Color c = Color.Empty;
        return TFlxNumberFormat.FormatValue(value, format, ref c, xls).ToString();
    }

    [Fact]
    public void FormatsNumbersDatesFractionsAndTextAsExcel()
    {
        CultureInfo old = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        try
        {
            Assert.Equal("1,234,567.89", Fmt(1234567.891, "#,##0.00"));
            Assert.Equal("-1,235", Fmt(-1234.5, "#,##0"));
            Assert.Equal("(1,234.50)", Fmt(-1234.5, "#,##0.00;(#,##0.00)"));
            Assert.Equal("zero", Fmt(0.0, "0;-0;\"zero\";@"));
            Assert.Equal("[x]", Fmt("x", "0;-0;0;\"[\"@\"]\""));
            Assert.Equal("12.5%", Fmt(0.125, "0.0%"));
            Assert.Equal("1.23E+05", Fmt(123456.0, "0.00E+00"));
            Assert.Equal("1.5", Fmt(1.5, "0.0#"));
            Assert.Equal("12.50", Fmt(12.5, ".00"));
            // A comma before the end scales by 1000: 1234567 becomes 1234.567, shown as 1,235.
            Assert.Equal("1,235K", Fmt(1234567.0, "#,##0,\"K\""));
            Assert.Equal("123-45-6789", Fmt(123456789.0, "000-00-0000"));
            Assert.Equal("1 1/4", Fmt(1.25, "# ?/?"));
            Assert.Equal("3/8", Fmt(0.375, "?/8"));
            Assert.Equal("0.333333333", Fmt(1 / 3.0, "General"));
            Assert.Equal("TRUE", Fmt(true, "0.00"));
            double date = new DateTime(2020, 2, 29, 15, 7, 9).ToOADate();
            Assert.Equal("29-Feb-20", Fmt(date, "d-mmm-yy"));
            // Seconds round to the one decimal shown: 9.96 becomes 10.0 and 9.25 becomes 9.3.
            Assert.Equal("29.02.2020 15:07:10.0", Fmt(date + 0.96 / 86400, "dd.mm.yyyy hh:mm:ss.0"));
            Assert.Equal("15:07:09.3", Fmt(date + 0.25 / 86400, "hh:mm:ss.0"));
            Assert.Equal("2020-02-29 03:07:09 PM", Fmt(date, "yyyy-mm-dd hh:mm:ss AM/PM"));
            Assert.Equal("Saturday, February 29", Fmt(date, "dddd, mmmm d"));
            // [h] counts elapsed hours past 24: 1.5 days plus half an hour is 36.5 hours, shown as
            // 36:30.
            Assert.Equal("36:30", Fmt(1.5 + 0.5 / 24, "[h]:mm"));
            XlsFile xls = new XlsFile(true);
            xls.NewFile(1);
            xls.OptionsDates1904 = true;
            Assert.Equal("1/1/1904", Fmt(0.0, "m/d/yyyy", xls));

            Color c = Color.Empty;
            // -5 takes the second section, which has no minus sign, so it prints 5 and sets c to
            // red.
            Assert.Equal("5", TFlxNumberFormat.FormatValue(-5.0, "0;[Red]0", ref c, null).ToString());
            Assert.Equal(Color.Red.ToArgb(), c.ToArgb());
            // Conditions pick the section: 500 matches [>100], while 5 matches neither and takes
            // the third section.
            Assert.Equal("big", Fmt(500.0, "[>100]\"big\";[<0]\"neg\";\"small\""));
            Assert.Equal("small", Fmt(5.0, "[>100]\"big\";[<0]\"neg\";\"small\""));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = old;
        }
    }

    /// <summary>An empty section of a format with several sections hides its numbers, as "0;-0;;@" hides zeros.</summary>
    [Fact]
    public void EmptySectionHidesItsNumbers()
    {
        Assert.Equal("", Fmt(0.0, "0;-0;;@"));
        // -3 falls in the empty second section.
        Assert.Equal("", Fmt(-3.0, "0;;0"));
        Assert.Equal("5", Fmt(5.0, "0;-0;;@"));
    }
}
