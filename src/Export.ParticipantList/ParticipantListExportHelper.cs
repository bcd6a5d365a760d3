/*
 * Builds participant-list export files from a DataTable. GetExporterForMandator reads the
 * mandator's configured format and hands off to either the Excel handler or the Excel-plus-PDF
 * handler. Both handlers build the same DataSet through GetDataSetToExport: a heading table, the
 * participants table and an optional footer table, each tagged with NiceFormat and IncludeHeaders
 * extended properties that the handler can read. HandleCSVExport works separately, writing lines
 * in sequence through an Exporter into a unique .csv file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Veldabex.BizObjects;
using Veldabex.Core.Enums;
using Veldabex.Export;
using Veldabex.Utilities;

namespace Export.ParticipantList
{
    public class ParticipantListExportHelper
    {

        /// <summary>
        /// This function is suppossed to be the only place where the ParticipantList Y_Users and Y_Download can be stripped at run-time, 
        /// to avoid file duplication for eventual_format or exporter implementations tweaks.
        /// </summary>
        public static IUploadableFileHandler GetExporterForMandator(Mandator mandator, string headline,string subHeadline, string footer, string exportFileName, DataTable participants)
        {
            // Only EXCEL and EXCEL_PDF are handled; any other configured value reaches the default
            // branch and throws NotImplementedException.
            var exportFormat =  mandator.VeldabexSettings.Features.Trainings.MailSettings.GetParticipantListExportFormat();
            switch (exportFormat)
            {
                case ExportFormat.EXCEL:
                    return HandleExcelExport(headline, subHeadline, footer, exportFileName, participants);
                case ExportFormat.EXCEL_PDF:
                    // The printLandscape default is not overridden here, so exports chosen through
                    // the mandator setting are always landscape.
                    return HandleExcelPdfExport(headline, subHeadline, footer, exportFileName, participants);
                default:
                    throw new NotImplementedException(String.Format("The export format '{0}' is not yet supported for participant list export.", exportFormat));
            }
        }

        /// <summary>
        /// This function is suppossed to be the only place where the ParticipantList Y_Users and Y_Download can be stripped at run-time, 
        /// to avoid file duplication for eventual_format or exporter implementations tweaks.
        /// </summary>
        public static ExcelFileHandler HandleExcelExport(string headline, string subHeadline, string footer, string exportFileName, DataTable participants)
        {
            // The handler writes into an in-memory stream and is returned to the caller, which
            // must read the produced file from it.
            DataSet dataSetToExport = GetDataSetToExport(headline, subHeadline, footer, participants);
            var outStream = new MemoryStream();
            var excelExporter = new ExcelFileHandler(outStream);
            excelExporter.ResultFormat = BOReports.ResultFormat.TableResult;
            // A name without an extension takes the extension of the handler's default FileName;
            // e.g. "list" gains that extension while "list.xlsx" stays unchanged.
            if (string.IsNullOrEmpty(Path.GetExtension(exportFileName)))
            {
                exportFileName = exportFileName + Path.GetExtension(excelExporter.FileName);
            }
            excelExporter.FileName = exportFileName;
            // LoadData is called only after FileName is set, so the final name is in place before
            // the data is written.
            excelExporter.LoadData(dataSetToExport, excelExporter.DataStream);
            return excelExporter;
        }

        public static ExcelPdfFileHandler HandleExcelPdfExport(string headline, string subHeadline, string footer, string exportFileName, DataTable participants, bool printLandscape = true)
        {
            DataSet dataSetToExport = GetDataSetToExport(headline, subHeadline, footer, participants);
            var outStream = new MemoryStream();
            var excelExporter = new ExcelPdfFileHandler(outStream);
            excelExporter.ResultFormat = BOReports.ResultFormat.TableResult;
            excelExporter.PrintLandscape = printLandscape;
            if (string.IsNullOrEmpty(Path.GetExtension(exportFileName)))
            {
                exportFileName = exportFileName + Path.GetExtension(excelExporter.FileName);
            }
            excelExporter.FileName = exportFileName;
            excelExporter.LoadData(dataSetToExport, excelExporter.DataStream);
            return excelExporter;
        }

        /// <summary>
        /// Table order in the DataSet is heading, participants, then footer; the footer table
        /// exists only when footer text is given.
        /// </summary>
        private static DataSet GetDataSetToExport(string headline, string subHeadline, string footer, DataTable participants)
        {
            var excelDataSet = new DataSet();

            var headingTable = new DataTable();
            headingTable.Columns.Add(new DataColumn("text", typeof(string)));
            // The heading table is flagged with both NiceFormat and IncludeHeaders off, so its
            // "text" column name is not marked as a header row.
            SetNiceFormat(headingTable, false);
            SetIncludeHeaders(headingTable, false);
            var insertRow = headingTable.NewRow();
            insertRow["text"] = headline;
            headingTable.Rows.Add(insertRow);
            // The headline row is always added, while the sub-headline adds one row per line and
            // nothing when empty.
            if (!string.IsNullOrEmpty(subHeadline))
            {
                foreach (var subHeadString in SplitAndTrimLines(subHeadline))
                {
                    insertRow = headingTable.NewRow();
                    insertRow["text"] = subHeadString;
                    headingTable.Rows.Add(insertRow);
                }
            }

            // insert header table first in dataset
            excelDataSet.Tables.Add(headingTable);

            // Only NiceFormat is set on the participants table; IncludeHeaders is left as the
            // caller supplied it.
            SetNiceFormat(participants, true);
            // A DataTable can belong to only one DataSet, so it is detached from its current one
            // first; this also removes it from the caller's DataSet.
            if (participants.DataSet != null) participants.DataSet.Tables.Remove(participants);
            excelDataSet.Tables.Add(participants);

            if (!string.IsNullOrEmpty(footer))
            {
                // Clone copies the single-column schema without the heading rows, and the explicit
                // name keeps the footer distinct from the unnamed heading table.
                var footerTable = headingTable.Clone();
                footerTable.TableName = "FooterTable";
                foreach (var footerText in SplitAndTrimLines(footer))
                {
                    var footerRow = footerTable.NewRow();
                    footerRow["text"] = footerText;
                    footerTable.Rows.Add(footerRow);
                }
                excelDataSet.Tables.Add(footerTable);
            }
            return excelDataSet;
        }

        private static IEnumerable<string> SplitAndTrimLines(string textToSplit)
        {
            if (string.IsNullOrEmpty(textToSplit))
                return Enumerable.Empty<string>();
            // Splitting on '\n' and trimming a trailing '\r' handles both line-ending styles; e.g.
            // "a\r\nb" yields "a" and "b", and blank lines are kept as empty strings.
            return textToSplit.Split('\n').Select(s => s.TrimEnd('\r'));
        }

        private static void SetNiceFormat(DataTable tableToReceiveSetting, bool isNiceFormat)
        {
            // Setting an existing key or adding a new one means the helper can run more than once
            // on the same table without a duplicate-key error.
            if (tableToReceiveSetting.ExtendedProperties.ContainsKey("NiceFormat")) tableToReceiveSetting.ExtendedProperties["NiceFormat"] = isNiceFormat;
            else tableToReceiveSetting.ExtendedProperties.Add("NiceFormat", isNiceFormat);
        }

        private static void SetIncludeHeaders(DataTable tableToReceiveSetting, bool doIncludeHeaders)
        {
            if (tableToReceiveSetting.ExtendedProperties.ContainsKey("IncludeHeaders")) tableToReceiveSetting.ExtendedProperties["IncludeHeaders"] = doIncludeHeaders;
            else tableToReceiveSetting.ExtendedProperties.Add("IncludeHeaders", doIncludeHeaders);
        }

        /// <summary>
        /// A new Exporter is created and returned in place of the csvExporter argument, so the
        /// caller must use the return value.
        /// </summary>
        public static Exporter HandleCSVExport(Exporter csvExporter, HttpContext context, Page page, AppUser appUser, string exportFileName, string headline, StringBuilder subHeadline, string pageFooter, string listName, DataTable dtUsers)
        {
            #region Export as CSV

            //create file to export to
            csvExporter = new Exporter(context, page, appUser);
            // The file is created before any write, and each later line is appended in call order.
            csvExporter.CreateUniqueFile(exportFileName, ".csv");

            //write first header into the file
            csvExporter.WriteLine(headline);
            csvExporter.WriteLine("");

            //write second header
            var subHeadStringLines = subHeadline.ToString().Split(new string[] { "\\n" }, StringSplitOptions.None);
            foreach (var subHeadString in subHeadStringLines)
            {
                csvExporter.WriteLine(subHeadString);
            }
            csvExporter.WriteLine("");

            //write the list name
            csvExporter.WriteLine(listName);
            csvExporter.WriteLine("");

            //write the participants
            csvExporter.WriteDataTable(dtUsers, BizExportColumns.NO_COLUMNS_SHALL_BE_REMOVED);

            //write footer
            if (!string.IsNullOrEmpty(pageFooter))
            {
                // When there is no footer, the participant rows are the last content in the file.
                csvExporter.WriteLine("");
                csvExporter.WriteLine(pageFooter);
                csvExporter.WriteLine("");
            }
            #endregion
            return csvExporter;
        }
    }
}
