/*
 * Builds xlsx workbooks from DataTables with its own FlexCel XlsFile and saves each result into
 * the public _xlsStream, replacing the previous one. It sends that stream, or a control's rendered
 * HTML, to the Page's response. WriteDataTables puts each table on its own sheet, and
 * WriteDataTable(table, position) creates a one-sheet workbook; either must run before
 * RenderStreamToResponse, which reads _xlsStream. Errors while filling cells are logged and not
 * rethrown, so the workbook is still saved with whatever was written. OpenFilestreamPopup builds
 * the download URL for a report in a chosen export format.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using Veldabex.BizObjects;
using Veldabex.ConfigurationSections;

namespace Veldabex.Export
{
    // Used to export data to Excel using the FlexCel components.
    [Serializable()]
    public class ExcelExporter
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ExcelExporter));

        private HttpContext _context;
        private Page _page;
        private FileInfo _file;
        /// <summary>
        /// Created lazily by the Writer property and kept for later calls.
        /// </summary>
        private StreamWriter _writer;

        private XlsFile _xlsFile;

        public MemoryStream _xlsStream;

        public ExcelExporter(HttpContext context, Page page)
        {
            _context = context;
            _page = page;

            _xlsFile = new XlsFile();
        }

        /// <summary>
        /// On first access, opens _file for writing with the encoding named by the
        /// StatsExportEncoding setting; later calls return the same writer.
        /// </summary>
        public StreamWriter Writer
        {
            get
            {
                if (_writer == null)
                {
                    FileStream fileStream = _file.OpenWrite();
                    string encoding = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
                    _writer = new StreamWriter(fileStream, Encoding.GetEncoding(encoding));
                }
                return _writer;
            }
        }

        // Write multiple DataTables to Excel
        public void WriteDataTables(DataSet tablesDataSet, int exportColumnNamesPosition)
        {
            // A null DataSet, or one with no tables, returns without touching the workbook or
            // _xlsStream.
            List<DataTable> dtList = new List<DataTable>();
            if (tablesDataSet != null && tablesDataSet.Tables.Count >= 1)
            {
                foreach (DataTable dt in tablesDataSet.Tables)
                    dtList.Add(dt);

                WriteDataTables(dtList, exportColumnNamesPosition);
            }
        }

        // Write multiple DataTables to Excel
        public void WriteDataTables(List<DataTable> dataTables, int exportColumnNamesPosition)
        {
            int ActiveSheet = 1;
            // One sheet per table, numbered from 1 in list order; a fresh workbook replaces any
            // earlier content.
            _xlsFile.NewFile(dataTables.Count);
            _xlsFile.ActiveFileName = "MDA";
            foreach (DataTable dt in dataTables)
            {
                WriteDataTable(dt, ActiveSheet == 0 ? exportColumnNamesPosition : 0, ActiveSheet);
                ActiveSheet++;
            }

            // Each save goes into a new stream, so an earlier _xlsStream reference held by a
            // caller keeps the old bytes.
            _xlsStream = new System.IO.MemoryStream();
            _xlsFile.Save(_xlsStream, TFileFormats.Xlsx);
        }

        /// <summary>
        /// Captions go in row 1 and data always starts at row 2, so when headers are skipped, row 1
        /// stays empty. An exception is logged and the sheet keeps the cells written before it.
        /// </summary>
        internal void WriteDataTable(DataTable dataTable, int exportColumnNamesPosition, int ActiveSheet)
        {
            int exportColumnNamesPosition_Top = 0;
            _xlsFile.ActiveSheet = ActiveSheet;
            _xlsFile.SheetName = string.Format("Sheet{0}", ActiveSheet.ToString());

            try
            {
                if (exportColumnNamesPosition == exportColumnNamesPosition_Top)
                {
                    int Col = 0;
                    foreach (DataColumn dc in dataTable.Columns)
                    {
                        string strCaption = dc.Caption == string.Empty ? dc.ColumnName : dc.Caption;
                        _xlsFile.SetCellValue(1, Col + 1, strCaption);
                        Col++;
                    }
                }
                int Row = 2;
                foreach (DataRow dr in dataTable.Rows)
                {
                    int Col = 0;
                    foreach (DataColumn dc in dataTable.Columns)
                    {
                        SetTypedField(_xlsFile, Row, Col + 1, dr, dc.ColumnName);
                        Col++;
                    }
                    Row++;
                }
                // else exportColumnNamesPosition_Left not regarded at the moment!
            }
            catch (Exception excp)
            {
                log.Error("Exception in writing data-table ", excp);
            }
        }

        // write the DataTable to an xlsx stream, column headers are written on top
        // when exportColumnNamesPosition is exportColumnNamesPosition_Top
        public void WriteDataTable(DataTable dataTable, int exportColumnNamesPosition)
        {
            // Starts a new one-sheet workbook, discarding any sheets written by earlier calls on
            // this instance.
            _xlsFile.NewFile(1);
            _xlsFile.ActiveFileName = "MDA";
            int exportColumnNamesPosition_Top = 0;
            _xlsFile.ActiveSheet = 1;
            _xlsFile.SheetName = string.Format("Sheet1");

            try
            {
                if (exportColumnNamesPosition == exportColumnNamesPosition_Top)
                {
                    int Col = 0;
                    foreach (DataColumn dc in dataTable.Columns)
                    {
                        string strCaption = dc.Caption == string.Empty ? dc.ColumnName : dc.Caption;
                        _xlsFile.SetCellValue(1, Col + 1, strCaption);
                        Col++;
                    }
                }
                int Row = 2;
                foreach (DataRow dr in dataTable.Rows)
                {
                    int Col = 0;
                    foreach (DataColumn dc in dataTable.Columns)
                    {
                        SetTypedField(_xlsFile, Row, Col + 1, dr, dc.ColumnName);
                        Col++;
                    }
                    Row++;
                }
                // else exportColumnNamesPosition_Left not regarded at the moment!
            }
            catch (Exception excp)
            {
                log.Error("Exception in writing data-table ", excp);
            }

            _xlsStream = new System.IO.MemoryStream();
            _xlsFile.Save(_xlsStream, TFileFormats.Xlsx);
        }

        /// <summary>
        /// Needs a Page and a prior WriteDataTable or WriteDataTables call, then sends the xlsx
        /// inline under a fixed file name and ends the request.
        /// </summary>
        public void RenderStreamToResponse()
        {
            if (_page == null)
            {
                log.Error("Unable to write to response. No Page object specified");
                throw new Exception("Unable to write to response. No Page object specified");
            }
            _page.Response.Clear();
            _page.Response.AddHeader("content-disposition", "inline;filename=FileName.xlsx");
            _page.Response.Charset = "";
            _page.Response.ContentType = "application/vnd.xlsx";
            _xlsStream.WriteTo(_page.Response.OutputStream);
            _page.Response.Flush();
            _page.Response.End();
        }

        /// <summary>
        /// Sends the control's rendered HTML under an .xls name and the Excel content type, so the
        /// browser opens the HTML with Excel; like every response method here, it relies on _page
        /// being set.
        /// </summary>
        public void RenderControlToExcel(Control ctrl)
        {
            _page.Response.Clear();
            _page.Response.AddHeader("content-disposition", "attachment;filename=FileName.xls");
            _page.Response.Charset = "";
            _page.Response.ContentType = "application/vnd.ms-excel";
            StringWriter swriter = new StringWriter();
            HtmlTextWriter hwriter = new HtmlTextWriter(swriter);
            ctrl.RenderControl(hwriter);
            _page.Response.Write(swriter.ToString());
            _page.Response.End();
        }

        // Used to write the file on the Filestream popup page.
        public string OpenFilestreamPopup(string fileName, Helper.ExportFormat format, Guid ReportId, IList<ReportParameter> Parameters)
        {
            string strParams = "";
            if (Parameters == null)
            {
                Parameters = ReportParameter.GetParameters(BOReports.SelectReport(ReportId));
            }
            foreach (ReportParameter rp in Parameters)
            {
                strParams += string.Format("{0}={1};", rp.QueryParameterName, rp.Value);
            }

            // Formats other than the four listed leave suffix null, which produces a file name
            // ending in a bare dot.
            string suffix = null;
            switch (format)
            {
                case Helper.ExportFormat.EXCEL: suffix = "xlsx"; break;
                case Helper.ExportFormat.CSV: suffix = "csv"; break;
                case Helper.ExportFormat.PDF: suffix = "pdf"; break;
                case Helper.ExportFormat.XML: suffix = "xml"; break;
            }
            return string.Format("{0}/AdminTool/Stats/Reports/AdminReportDownload.aspx/{1}?format={2}&ReportId={3}&params={4}",
                _page.Request.ApplicationPath, string.Format("{0}.{1}", fileName, suffix), format.ToString(), ReportId, strParams);
        }

        public void SetTypedField(XlsFile file, int rowID, int colID, DataRow row, string fieldName)
        {
            SetTypedField(file, rowID, colID, row[fieldName]);
        }

        /// <summary>
        /// Starts from workbook format 0 instead of the cell's format. Only float (one decimal) and
        /// int get numeric formats; every other type, including double, decimal and long, is
        /// converted with ToString and written as text.
        /// </summary>
        public void SetTypedField(XlsFile file, int rowID, int colID, object val)
        {
            TFlxFormat cf = file.GetFormat(0);
            int cfIndex = 0;
            if (val is DateTime)
            {
                cf.Format = "dd.MM.yyyy";
                cfIndex = file.AddFormat(cf);
            }
            else if (val is float)
            {
                cf.Format = "0.0";
                cfIndex = file.AddFormat(cf);
            }
            else if (val is int)
            {
                cf.Format = "0";
                cfIndex = file.AddFormat(cf);
            }
            else
            {
                val = val.ToString();
                cf.Format = "default";
                cfIndex = file.AddFormat(cf);
            }

            file.SetCellValue(rowID, colID, val, cfIndex);
        }
    }
}
