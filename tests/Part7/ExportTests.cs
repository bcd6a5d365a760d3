/*
 * Checks that export format names parse only on an exact, case-sensitive match with an enum
 * member.
 */
using System;
using Veldabex.Export;
using Xunit;

namespace Program.Tests.Part7;

public class ExportTests
{
    [Fact]
    public void ParseExportFormatKnowsEachFormatAndRefusesAnUnknownOne()
    {
        Assert.Equal(Helper.ExportFormat.EXCEL_PDF, Helper.ParseExportFormat("EXCEL_PDF"));
        Assert.Equal(Helper.ExportFormat.CSV, Helper.ParseExportFormat("CSV"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Helper.ParseExportFormat("DOCX"));
        // Lower case does not match, so "csv" is refused like an unknown name.
        Assert.Throws<ArgumentOutOfRangeException>(() => Helper.ParseExportFormat("csv"));
    }
}
