/*
 * Exports a participant table as a workbook and as a PDF through the participant list helper. The
 * checks follow the sheet's row layout: a headline, subtitle lines, an empty row, the table with
 * its header, another empty row, then the footer.
 */
using System.Data;
using System.IO;
using System.Text;
using Export.ParticipantList;
using FlexCel.XlsAdapter;
using Xunit;

namespace Program.Tests.Part7;

public class ParticipantListTests
{
    static DataTable Participants()
    {
        var table = new DataTable("Participants");
        table.Columns.Add("Name");
        table.Columns.Add("Company");
        table.Rows.Add("Anna Berg", "Veldabex");
        table.Rows.Add("Ben Kurz", "Welrodor");
        return table;
    }

    [Fact]
    public void ExcelListHasHeadlinesThenParticipantsThenTheFooter()
    {
        // The subtitle contains a CRLF, which splits it over two rows.
        var handler = ParticipantListExportHelper.HandleExcelExport("First aid", "10.03.2024\r\nRoom 4", "Unterschrift Trainer", "participants", Participants());
        Assert.Equal("participants.xlsx", handler.FileName);

        var xls = new XlsFile();
        xls.Open(new MemoryStream(handler.DataStream.ToArray()));
        Assert.Equal("First aid", xls.GetCellValue(1, 1));
        Assert.Equal("10.03.2024", xls.GetCellValue(2, 1));
        Assert.Equal("Room 4", xls.GetCellValue(3, 1));
        // Rows 1 to 3 hold the title and the two subtitle lines, row 4 is empty, row 5 holds the
        // column names and rows 6 and 7 the participants.
        Assert.Null(xls.GetCellValue(4, 1));
        Assert.Equal("Name", xls.GetCellValue(5, 1));
        Assert.Equal("Welrodor", xls.GetCellValue(7, 2));
        Assert.Null(xls.GetCellValue(8, 1));
        Assert.Equal("Unterschrift Trainer", xls.GetCellValue(9, 1));
        // Row 8 stays empty and the footer ends the sheet at row 9.
        Assert.Equal(9, xls.RowCount);
    }

    [Fact]
    public void PdfListIsAPdfOfTheWorkbook()
    {
        // Subtitle and footer may be null; the file name still gets .pdf added.
        var handler = ParticipantListExportHelper.HandleExcelPdfExport("First aid", null, null, "participants", Participants());
        Assert.Equal("participants.pdf", handler.FileName);
        Assert.Equal("application/pdf", handler.ContentType);
        string pdf = Encoding.GetEncoding(1252).GetString(handler.DataStream.ToArray());
        Assert.StartsWith("%PDF", pdf);
        // A PDF start marker and the end-of-file trailer are enough to show that a whole PDF was
        // written.
        Assert.Contains("%%EOF", pdf);
    }
}
