/*
 * Builds export files in memory and hands the finished bytes to BOFiles as a temporary file,
 * returning its URL or id. There are two output paths. CSV text goes through a lazily created
 * StreamWriter, while spreadsheets and PDFs are built in the XlsFile held by ExcelFileHandler.
 * CreateUniqueFile (directly or through InitExportToXLS) must run first because it creates the
 * buffer; the Write and Export calls follow; GetFileURL, GetFileID or a Finish method comes last,
 * and CloseStream then flushes, uploads and disposes the buffer. The Excel path walks ASP.NET
 * control trees recursively and keeps a running row cursor for the overloads that take no
 * position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Net.Mime;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;
using log4net;
using Veldabex.BizObjects;
using Veldabex.ConfigurationSections;
using WELRODOR.Utils;
using Label = System.Web.UI.WebControls.Label;
using Image = System.Web.UI.WebControls.Image;

namespace Veldabex.Export
{
    /// <summary>
    /// One instance holds the state of one export at a time: file name, buffer, writer, Excel
    /// handler and cursor. Once the buffer has been closed, another file needs a new
    /// CreateUniqueFile or InitExportToXLS call.
    /// </summary>
    public class Exporter
    {
        public const double TIMEOUT_MINS = 20;
        /// <summary>
        /// Joins the fields written by WriteLine(params), WriteKeyValuePair, WriteHtmlTableRow and
        /// WriteDataTable; non-blank fields are quoted, so a semicolon inside them stays part of
        /// the field.
        /// </summary>
        public const string CSV_SEPARATOR = ";";
        static readonly ILog log = LogManager.GetLogger(typeof(Exporter));
        /// <summary>
        /// Stays Guid.Empty until CloseStream uploads the buffer, and GetFileURL and GetFileID
        /// return whatever it holds at that point.
        /// </summary>
        System.Guid _fileID = System.Guid.Empty;	// reference to uploaded file

        HttpContext _context;
        Page _page;
        AppUser _appUser;
        string _fileName;
        /// <summary>
        /// Static, so every instance shares it for the date prefix; it cycles through 0 to 5,
        /// because reading 5 leaves 6, which the check in CreateUniqueFile resets to 0.
        /// </summary>
        static int counter = 0;

        /// <summary>
        /// Created by CreateUniqueFile and set back to null by CloseStream; any write made after
        /// that has no buffer to go to.
        /// </summary>
        MemoryStream _stream = null;
        /// <summary>
        /// Created on first access to Writer and cleared by CloseStream, so it stays null for
        /// exports that only write raw bytes or Excel data.
        /// </summary>
        StreamWriter _writer = null;
        string _fileURL;
        bool _forceUTF8;

        /// <summary>
        /// Maps CSS class names to cell formats; AddStyleFormatMapping fills it and
        /// GetFormatForControl reads it. While it is empty, every cell's format is derived in
        /// ExportText.
        /// </summary>
        private Dictionary<string, TFlxFormat> _styleFormatMappings = new Dictionary<string, TFlxFormat>();
        /// <summary>
        /// Cursor used by the overloads that take no position; it starts at 1, 1 because XlsFile
        /// rows and columns are 1-based.
        /// </summary>
        private int _col = 1;
        private int _row = 1;
        /// <summary>
        /// When true, WriteDataTable writes DateTime columns as unquoted dd.MM.yyyy with no time
        /// part.
        /// </summary>
        private bool _datesWithoutTimes;

        private ExcelFileHandler _excelFileHandler;
        /// <summary>
        /// Stored by ExportHTMLcontrolToXLS for ExportText to read during the recursion; 0 turns
        /// column autofit off.
        /// </summary>
        private float _autoSizeColumnsAdjustment;
        /// <summary>
        /// Also read by ExportText, which applies it only to controls reached as table cells.
        /// </summary>
        private TFlxBorderStyle _tableBorderStyle;

        protected AppUser AppUser => _appUser;

        public MemoryStream Stream => _stream;

        public string FileUrl
        {
            get => _fileURL;
            set => _fileURL = value;
        }

        public bool ForceUTF8
        {
            get => _forceUTF8;
            set => _forceUTF8 = value;
        }

        public bool DatesWithoutTimes
        {
            get => _datesWithoutTimes;
            set => _datesWithoutTimes = value;
        }


        /// <summary>
        /// The context feeds Root and the page receives the startup scripts, so this constructor is
        /// required for GetFileURL and the Redirect methods.
        /// </summary>
        public Exporter(HttpContext context, Page page, AppUser appUser)
        {
            _context = context;
            _page = page;
            _appUser = appUser;
            
        }
        
        /// <summary>
        /// _context and _page stay null here, so Root, GetFileURL, the Redirect methods and
        /// FinishExportToXLS/PDF would fail; exports made with this instance should end with
        /// GetFileID or FinishExportToXLSAndGetFileId.
        /// </summary>
        public Exporter(AppUser appUser)
        {
            _appUser = appUser;
        }

        /// <summary>
        /// The writer is cached on first use, so ForceUTF8 only has an effect if it is set before
        /// the first text write. Without it, the encoding name comes from the configured export
        /// encoding. Encoding.UTF8 carries a byte-order mark, which StreamWriter emits at the start
        /// of an empty stream.
        /// </summary>
        public StreamWriter Writer
        {
            get
            {
                if (_writer == null)
                {
                    if (!ForceUTF8)
                    {
                        string encoding = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
                        _writer = new StreamWriter(_stream, Encoding.GetEncoding(encoding));
                    }
                    else
                    {
                        _writer = new StreamWriter(_stream, Encoding.UTF8);
                    }
                }
                return _writer;
            }
        }

        /// <summary>
        /// Purges temporary files first, then builds the name, sanitizes it and starts a fresh
        /// MemoryStream. With the date prefix the name takes the form yyyy-MM-dd_N_name. For
        /// example, "Kosten Ü/Jahr" with the extension ".csv" becomes
        /// "yyyy-MM-dd_2_Kosten_Ue_Jahr.csv" before StringChecker.SafeFileNameString gets the final
        /// pass.
        /// </summary>
        public void CreateUniqueFile(string name, string extension, bool prefixWithDate)
        {
            BOFiles.PurgeTempDBFiles();
            if (prefixWithDate)
            {
                string newName = DateTime.Now.ToString("yyyy-MM-dd_");
                newName += (counter++);
                newName += "_" + name;
                name = newName;
            }

            // Reserved path characters and spaces become underscores, and umlauts become
            // two-letter ASCII pairs, before the general filter runs.
            name = name.Replace(":", "_");
            name = name.Replace("?", "_");
            name = name.Replace("*", "_");
            name = name.Replace(" ", "_");
            name = name.Replace("\\", "_");
            name = name.Replace("/", "_");
            name = name.Replace("Ü", "Ue");
            name = name.Replace("ü", "ue");
            name = name.Replace("Ö", "Oe");
            name = name.Replace("ö", "oe");
            name = name.Replace("Ä", "Ae");
            name = name.Replace("ä", "ae");
            name = StringChecker.SafeFileNameString(name);
            // This runs whether or not a prefix was built, so the shared counter is bounded even
            // for callers that never use dates.
            if (counter > 5)
            {
                counter = 0;
            }
            _fileName = name + extension;
            _stream = new System.IO.MemoryStream();
        }

        /// <summary>
        /// Goes through the two-argument overload, so the name is always date-prefixed and the
        /// extension comes from configuration.
        /// </summary>
        public void CreateUniqueFileWithDefaultExtension(string name)
        {
            CreateUniqueFile(
                name,
                VeldabexConfiguration.ImportExport.StatsExportExtension.String
            );
        }


        /// <summary>
        /// Always adds the date and counter prefix.
        /// </summary>
        public void CreateUniqueFile(string name, string extension)
        {
            CreateUniqueFile(name, extension, true);
        }

        


        /// <summary>
        /// the following will split the extension from the name, and then call the CreateUnique(filename, fileExtension)
        /// in case that there's no extension, it will call the CreateUnique again with extension as empty string
        /// </summary>
        /// <param name="nameWithExtension"></param>
        public void CreateUniqueFile(string nameWithExtension)
        {
            // The split happens at the last dot, so "report.final.xlsx" gives the name
            // "report.final" and the extension ".xlsx", while "report" gets an empty extension.
            int cutPos = nameWithExtension.LastIndexOf('.');
            if (cutPos >= 0 && cutPos < nameWithExtension.Length)
            {
                CreateUniqueFile(nameWithExtension.Substring(0, cutPos), nameWithExtension.Substring(cutPos));
            }
            else
            {
                CreateUniqueFile(nameWithExtension, string.Empty);
            }
        }

        /// <summary>
        /// Any existing extension is replaced rather than kept: "data.xlsx" and "data" both end as
        /// "data.csv" (after the date prefix).
        /// </summary>
        public void CreateUniqueCSVFile(string nameWithExtension)
        {
            int cutPos = nameWithExtension.LastIndexOf('.');
            if (cutPos >= 0 && cutPos < nameWithExtension.Length)
            {
                CreateUniqueFile(nameWithExtension.Substring(0, cutPos), ".csv");
            }
            else
            {
                CreateUniqueFile(nameWithExtension, ".csv");
            }
        }

        /// <summary>
        /// GetFileURL closes and uploads the buffer, so all writing must be finished before this is
        /// called. With addRefresh, the current page also reloads with forward=true swapped for
        /// refresh=true.
        /// </summary>
        public void Redirect(bool addRefresh = false)
        {
            string script =
                "<script language='javascript'>" +
                "window.open('" +
                GetFileURL() +
                "', 'CustomPopUp', 'menubar=yes, resizable=yes, scrollbars=yes, status=yes, toolbar=yes')" +
                (addRefresh
                    ? "; var str = document.URL;  document.location = str.replace('forward=true','refresh=true'); "
                    : string.Empty)
                + "</script>";
            // RegisterStartupScript ignores a second script with the same type and key, so only
            // the first of Redirect or RedirectAsDownloadFile on a page request takes effect.
            _page.ClientScript.RegisterStartupScript(GetType(), "PopupScript", script);
        }

        /// <summary>
        /// Opens the exported file in a small popup window
        /// </summary>
        public void RedirectAsDownloadFile()
        {
            // Same upload-then-popup sequence as Redirect, but with a small fixed window and no
            // browser toolbars.
            string script =
                "<script language='javascript'>" +
                "window.open('" +
                GetFileURL() +
                "', 'Export', 'width=300, height=150, menubar=no, resizable=no, status=no,location=no, scrollbars=no,toolbar=no');" +
                "</script>";
            _page.ClientScript.RegisterStartupScript(GetType(), "PopupScript", script);
        }


        /// <summary>
        /// The writer is flushed first so that buffered text reaches _stream before ToArray copies
        /// it. The content type comes from the file name's extension, and the bytes are stored as a
        /// Temporary file for the user's MandantId. When _stream is already null nothing happens,
        /// so repeated calls keep the first _fileID.
        /// </summary>
        private void CloseStream()
        {
            if (_stream != null)
            {
                if (_writer != null)
                {
                    _writer.Flush();
                }
                ContentType type = DetermineContentType(_fileName);
                log.DebugFormat("Writing file to database for export: {0}, length: {1}, buffer-size: {2}", _fileName, _stream.Length, _stream.ToArray().Length);
                _fileID = BOFiles.UploadNewFile(_appUser.MandantId, _fileName, _fileName, "Exported File", type.ToString(), BOFiles.FileClasses.Temporary, _stream.ToArray(), null, _appUser.UserId);
                log.DebugFormat("Wrote file to database for export: {0}", _fileName);
                if (_writer != null)
                {
                    // Closing the StreamWriter also closes _stream; the second Close and Dispose
                    // on the MemoryStream that follow do no harm.
                    _writer.Close();
                    _writer.Dispose();
                    _writer = null;
                }
                _stream.Close();
                _stream.Dispose();
                _stream = null;
            }
        }

        // returns the URL where the file that has just been written can be found as an attachment
        public string GetFileURL()
        {
            // Uploading happens here, so after this call _stream is null and further writing needs
            // a new CreateUniqueFile.
            CloseStream();
            try
            {
                log.DebugFormat("Trying to get FileURL: {0}", _fileName);
                return BOFiles.GetFileURL(Root, _fileID.ToString(), _fileName, false);
            }
            finally
            {
                log.DebugFormat("FileURL successfully returned: {0}", _fileName);
            }
        }

        /// <summary>
        /// Same closing and upload as GetFileURL, but it needs no HttpContext, which makes it the
        /// ending for instances built with only an AppUser.
        /// </summary>
        public Guid GetFileID()
        {
            CloseStream();
            return _fileID;
        }

        public string Root
        {
            get
            {
                // An application at the site root reports "/", which is returned unchanged; "/app"
                // becomes "/app/", so the result always ends in a slash.
                string root = _context.Request.ApplicationPath;
                if (root.Length == 1)
                {
                    return root;
                }
                return root + "/";
            }
        }

        public void RedirectToError(string message)
        {
            // The message passes through StringChecker.UrlEncode before it is placed inside the
            // single-quoted alert. It uses its own key, so it does not collide with the popup
            // scripts.
            string errorScript =
                "<script type='text/javascript'>alert('" + StringChecker.UrlEncode(message) + "');</script>";
            _page.ClientScript.RegisterStartupScript(GetType(), "PopupErrorMessage", errorScript);
        }



        /// <summary>
        /// Writes the content of the (input) stream to the member stream
        /// </summary>
        /// <param name="stream"></param>
        public void WriteStream(MemoryStream stream)
        {
            // This writes straight into _stream past Writer's buffer; text written earlier through
            // Writer stays buffered until CloseStream flushes it, so these bytes land ahead of
            // that text.
            stream.WriteTo(_stream);
        }

        /// <summary>
        /// Writes the decoded line exactly as given, with no quoting and no separator handling.
        /// </summary>
        public void WriteLine(string line)
        {
            line = HtmlStringTools.HtmlDecode(line);
            Writer.WriteLine(line);
        }

        public void WriteKeyValuePair(string key, string val)
        {
            // For example, the key "Total" and the value "1;2" give "Total";"1;2", with each part
            // quoted so the inner semicolon stays in the value.
            Writer.WriteLine(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(key)) + CSV_SEPARATOR + EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(val)));
        }


        /// <summary>
        /// exports a line to the CSV
        /// </summary>
        /// <param name="columns">columns of the line to be written</param>
        public void WriteLine(params string[] columns)
        {
            if (columns == null || columns.Length == 0)
            {
                WriteLine("");
                return;
            }
            StringBuilder lineBuilder = new StringBuilder();
            string line = null;

            foreach (string column in columns)
            {
                // setting the separator between the columns
                lineBuilder.Append(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(column))).Append(CSV_SEPARATOR);
            }
            line = lineBuilder.ToString();
            // Every column appended a trailing separator, so dropping the last character removes
            // exactly that one.
            line = line.Substring(0, line.Length - 1);
            this.Writer.WriteLine(line);
        }
        
        /// <summary>
        /// This one will export any kind of HTML Table to CSV
        /// </summary>
        /// <param name="table">the table that will be processed</param>
        public void WriteHtmlTable(HtmlTable table)
        {
            // Each table row becomes one CSV line through WriteHtmlTableRow.
            foreach (HtmlTableRow row in table.Rows)
            {
                WriteHtmlTableRow(row);
            }
        }


        /// <summary>
        /// This one will export any kind of HTML Table row to CSV
        /// </summary>
        /// <param name="row">the row that will be processed</param>
        public void WriteHtmlTableRow(HtmlTableRow row)
        {
            // Each cell is turned into text, stripped of tags, indented and quoted. If a cell
            // fails at any step, the catch drops it together with its separator, so the cells
            // after it move one column left.
            StringBuilder lineBuilder = new StringBuilder();
            string line = null;
            int indent = 0;
            string indentStr = null;
            string text = null;
            foreach (HtmlTableCell cell in row.Cells)
            {
                try
                {
                    try
                    {
                        // InnerText throws when a cell holds non-literal child controls; in that
                        // case the first child's inner text is tried instead.
                        text = cell.InnerText;
                    }
                    catch
                    {
                        if (cell.Controls[0] is HtmlContainerControl)
                        {
                            text = (cell.Controls[0] as HtmlContainerControl).InnerText;
                        }
                        else
                        {
                            // The throw exists only to reach the outer catch, which drops the
                            // cell.
                            throw new Exception("forget this cell");
                        }
                    }
                    Regex r = new Regex("<[^>]*>");
                    if (r.Matches(text).Count > 0)
                    {
                        // Text that contained tags gets a leading space before they are removed,
                        // so it does not run into the indentation.
                        text = " " + text;
                    }
                    text = r.Replace(text, "");
                    indentStr = cell.Style["padding-left"];
                    if (indentStr != null)
                    {
                        // The last two characters are cut off as the unit, so "24px" gives 24 / 8
                        // = 3 spaces before the quoted text. A value that does not parse throws,
                        // and the cell is dropped.
                        indentStr = indentStr.Substring(0, indentStr.Length - 2);
                        indent = int.Parse(indentStr) / 8;
                        lineBuilder.Append(' ', indent);
                    }
                    // setting the separator between the cells
                    lineBuilder.Append(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(text)));
                    lineBuilder.Append(CSV_SEPARATOR);
                }
                catch
                {
                }
            }
            line = lineBuilder.ToString();
            // When every cell was dropped, the builder is empty and a blank line is written.
            if (line.Length > 0)
            {
                line = line.Substring(0, line.Length - 1);
            }
            this.Writer.WriteLine(line);
        }

        
        /// <summary>
        /// Only the first table receives the requested header position; each later table passes 0,
        /// so its header comes before its first row.
        /// </summary>
        public void WriteDataTables(List<DataTable> dataTables, int exportColumnNamesPosition)
        {
            int index = 0;
            foreach (DataTable dt in dataTables)
            {
                WriteDataTable(dt, index == 0 ? exportColumnNamesPosition : 0);
                index++;
            }
        }

        /// <summary>
        /// The header line is written just before the row whose index equals
        /// exportColumnNamesPosition. A position of 2 gives two data rows, then the header, then
        /// the rest; a position at or beyond the row count, or a table with no rows, gives no
        /// header. Any exception is logged and swallowed, leaving whatever was already written.
        /// </summary>
        public void WriteDataTable(DataTable dataTable, int exportColumnNamesPosition)
        {
            int n = 0;
            try
            {
                bool first = true;
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    if (exportColumnNamesPosition == n)
                    {
                        first = true;
                        foreach (DataColumn dataColumn in dataTable.Columns)
                        {
                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                this.Writer.Write(CSV_SEPARATOR);
                            }
                            // An empty Caption falls back to ColumnName; header text is quoted but
                            // not HTML-decoded.
                            string columnText = dataColumn.Caption == string.Empty ? dataColumn.ColumnName : dataColumn.Caption;
                            this.Writer.Write(EncloseWithDoubleQuotes(columnText));
                        }
                        this.Writer.WriteLine();
                    }
                    first = true;
                    foreach (DataColumn dataColumn in dataTable.Columns)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            this.Writer.Write(CSV_SEPARATOR);
                        }
                        if (dataColumn.DataType.Equals(typeof(DateTime)) && _datesWithoutTimes)
                        {
                            // An empty result writes an empty field. Dates are not quoted, which
                            // is fine because dd.MM.yyyy contains no separator.
                            DateTime? val = CommonHelper.GetDate(dataRow[dataColumn]);
                            this.Writer.Write(val.HasValue ? val.Value.ToString("dd.MM.yyyy") : string.Empty);
                        }
                        else
                        {
                            // Convert.ToString turns DBNull into "", which EncloseWithDoubleQuotes
                            // leaves unquoted, so null values become empty fields.
                            this.Writer.Write(EncloseWithDoubleQuotes(Convert.ToString(dataRow[dataColumn])));
                        }
                    }
                    this.Writer.WriteLine();
                    n++;
                }
            }
            catch (Exception e)
            {
                log.Error("Exception in writing data-table ", e);
            }
            // Written after every table, even one whose write failed, so tables written one after
            // another are separated by an extra carriage return.
            this.Writer.Write('\r');
        }

        #region Excel

        public void InitExportToXLS(string fileName)
        {
            // The extension in fileName is kept, and it later decides the content type, while
            // FinishExportToXLS always saves xlsx; the name should therefore end in ".xlsx", or in
            // ".pdf" for FinishExportToPDF.
            CreateUniqueFile(fileName);
            MemoryStream tsrForOutput = new System.IO.MemoryStream();

            _excelFileHandler = new ExcelFileHandler(tsrForOutput);
            // The workbook starts with one sheet. The row and column cursor is not reset here.
            _excelFileHandler.XlsFile.NewFile(1);
            _excelFileHandler.XlsFile.GetFormat(0).HAlignment = THFlxAlignment.right;
        }

        /// <summary>
        /// Puts the key in col and the value in col + 1 as strings. It returns the one row used and
        /// does not move the cursor.
        /// </summary>
        public int ExportKeyValuePairToXls(int row, int col, string key, string val)
        {
            _excelFileHandler.XlsFile.SetCellValue(row, col, key);
            _excelFileHandler.XlsFile.SetCellValue(row, col + 1, val);

            return 1;
        }

        /// <summary>
        /// The value is merged across col to col + mergeColumns, so the default of 10 spans 11
        /// columns. A DateTime is written again with its current visible format (including any
        /// desiredFormat) changed to dd.mm.yyyy. It returns 1 and does not move the cursor.
        /// </summary>
        public int ExportValueToXls(int row, int col, object val, int mergeColumns = 10, TFlxFormat desiredFormat = null)
        {
            if(desiredFormat != null)
            {
                int format = _excelFileHandler.XlsFile.AddFormat(desiredFormat);
                _excelFileHandler.XlsFile.SetCellValue(row, col, val, format);
            }
            else
            {
                _excelFileHandler.XlsFile.SetCellValue(row, col, val);
            }
            // merging cells
            _excelFileHandler.XlsFile.MergeCells(row, col, row, col + mergeColumns);

            if (val is DateTime)
            {
                TFlxFormat cellFormat = _excelFileHandler.XlsFile.GetCellVisibleFormatDef(row, col);
                cellFormat.Format = "dd.mm.yyyy";
                int format = _excelFileHandler.XlsFile.AddFormat(cellFormat);
                _excelFileHandler.XlsFile.SetCellValue(row, col, val, format);
            }
            return 1;
        }

        public int ExportHTMLcontrolToXLS(Control control)
        {
            // Exports at the cursor with no borders and no autofit; the overload it calls moves
            // _row down by the rows used.
            return ExportHTMLcontrolToXLS(_row, _col, control, 0, TFlxBorderStyle.None);
        }


        /// <summary>
        /// Even with an explicit position, _row still moves down by the rows exported, through the
        /// overload it calls.
        /// </summary>
        public int ExportHTMLcontrolToXLS(int row, int col, Control control)
        {
            return ExportHTMLcontrolToXLS(row, col, control, 0, TFlxBorderStyle.None);
        }






        public int ExportHTMLcontrolToXLS(int row, int col, Control control, float autoSizeColumnsAdjustment, TFlxBorderStyle tableBorderStyle)
        {
            // These are stored in fields rather than passed along, because ExportText reads them
            // deep in the recursion; they stay in effect until the next call sets them.
            _autoSizeColumnsAdjustment = autoSizeColumnsAdjustment;
            _tableBorderStyle = tableBorderStyle;
            int rowsExported = this.ExportControl(row, col, control, _excelFileHandler.XlsFile);
            _row += rowsExported;
            return rowsExported;
        }


        public int ExportDataTableToXLS(DataTable dataTable)
        {
            // The called overload sets the cursor to itself, and this method then advances _row by
            // the rows written.
            int rowsExported = ExportDataTableToXLS(_row, _col, dataTable);
            _row += rowsExported;
            return rowsExported;
        }

        public int ExportDataTableToXLS(int row, int col, DataTable dataTable)
        {
            // Sets the cursor to the given position without advancing it; only the parameterless
            // overload moves it on afterwards.
            _row = row;
            _col = col;
            return ExportDataTableToXLS(_row, _col, dataTable, 0, TFlxBorderStyle.None);

        }

        /// <summary>
        /// The header goes into row, and the data starts at row + 1. For example, 3 rows and 2
        /// columns at (5, 1) fill rows 5 to 8 and return 4. A table without rows writes nothing,
        /// not even a header, and returns 0. Every value is written as a string, so numbers arrive
        /// as text.
        /// </summary>
        public int ExportDataTableToXLS(int row, int col, DataTable dataTable, float autoSizeColumnsAdjustment, TFlxBorderStyle tableBorderStyle)
        {
            int rows = 0, cols = 0;
            try
            {
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    // Header
                    if (rows == 0)
                    {
                        cols = 0;
                        foreach (DataColumn dataColumn in dataTable.Columns)
                        {
                            string headerCellText = dataColumn.Caption == string.Empty ? dataColumn.ColumnName : dataColumn.Caption;

                            _excelFileHandler.XlsFile.SetCellValue(row, col + cols, headerCellText);
                            cols++;
                        }
                        rows++;
                    }
                    // Content
                    cols = 0;
                    foreach (DataColumn dataColumn in dataTable.Columns)
                    {
                        _excelFileHandler.XlsFile.SetCellValue(row + rows, col + cols, Convert.ToString(dataRow[dataColumn]));
                        cols++;
                    }
                    rows++;
                }
                if (tableBorderStyle != TFlxBorderStyle.None)
                {
                    // The top-left cell's format, with the borders set, is applied to the whole
                    // block, so every cell gets that cell's font and alignment as well.
                    TFlxFormat myFormat = _excelFileHandler.XlsFile.GetCellVisibleFormatDef(row, col);
                    myFormat.Borders.Bottom.Style = tableBorderStyle;
                    myFormat.Borders.Top.Style = tableBorderStyle;
                    myFormat.Borders.Left.Style = tableBorderStyle;
                    myFormat.Borders.Right.Style = tableBorderStyle;
                    _excelFileHandler.XlsFile.SetCellFormat(row, col, row + rows - 1, col + cols - 1, _excelFileHandler.XlsFile.AddFormat(myFormat));
                }
                if (autoSizeColumnsAdjustment != 0)
                {
                    // Autofit covers only this table's columns, scaled by the adjustment factor.
                    _excelFileHandler.XlsFile.AutofitCol(col, col + cols - 1, false, autoSizeColumnsAdjustment);
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception in writing data-table ", ex);
            }
            return rows;
        }


        public string FinishExportToXLS()
        {
            // The workbook is saved as xlsx into _stream, the bytes held by
            // ExcelFileHandler.DataStream are appended, and GetFileURL uploads the result.
            _excelFileHandler.XlsFile.Save(_stream, TFileFormats.Xlsx);
            _stream.Write(_excelFileHandler.DataStream.ToArray(), 0, (int)_excelFileHandler.DataStream.Length);
            return GetFileURL();
        }

        public Guid FinishExportToXLSAndGetFileId()
        {
            // Same as FinishExportToXLS, but it ends with GetFileID, so no HttpContext is needed.
            _excelFileHandler.XlsFile.Save(_stream, TFileFormats.Xlsx);
            _stream.Write(_excelFileHandler.DataStream.ToArray(), 0, (int)_excelFileHandler.DataStream.Length);
            return GetFileID();
        }


        /// <summary>
        /// Sets the Print Area to default, which means all the content in Excel
        /// </summary>
        public void SetDPrintAreaDefaults()
        {
            // Does nothing before InitExportToXLS; otherwise it covers rows 1 to RowCount and
            // columns 1 to ColCount of the active sheet.
            if(_excelFileHandler != null && _excelFileHandler.XlsFile != null)
            {
                if(_excelFileHandler.XlsFile.SheetCount > 0)
                {
                    SetPrintArea(1, 1, _excelFileHandler.XlsFile.RowCount, _excelFileHandler.XlsFile.ColCount);
                }
            }
        }

        public void SetPrintArea(int startRow, int startColumn, int endRow, int endColumn)
        {
            // Throws before touching the workbook when the start lies after the end in either
            // direction.
            if (startRow > endRow || startColumn > endColumn)
            {
                throw new Exception("invalid parameters the starting information must be before the end information");
            }
            if (_excelFileHandler != null && _excelFileHandler.XlsFile != null)
            {
                if (_excelFileHandler.XlsFile.SheetCount > 0)
                {
                    TXlsNamedRange range = new TXlsNamedRange(TXlsNamedRange.GetInternalName(InternalNameRange.Print_Area), 1, 32, "=Sheet1!$A$1:$B$3");
                    // The Print_Area name is built for sheet 1 from the given 1-based bounds and
                    // stored with SetNamedRange.
                    range = new TXlsNamedRange(TXlsNamedRange.GetInternalName(InternalNameRange.Print_Area), 1, 1, startRow, startColumn, endRow, endColumn, 32);
                    _excelFileHandler.XlsFile.SetNamedRange(range);
                }
            }
        }

        public string FinishExportToPDF(bool printLandscape)
        {
            // Renders into _stream and then uploads; the file name given to InitExportToXLS should
            // end in ".pdf" so the content type matches.
            GetExportToPDFstream(printLandscape);
            return GetFileURL();
        }

        public Stream GetExportToPDFstream(bool printLandscape)
        {
            // PrintToFit is always on. In landscape the sheet is fitted to one page wide, and 0
            // leaves the number of pages down free; portrait keeps whatever page counts the sheet
            // already has.
            _excelFileHandler.XlsFile.PrintLandscape = printLandscape;
            _excelFileHandler.XlsFile.PrintToFit = true;
            if (printLandscape)
            {
                _excelFileHandler.XlsFile.PrintNumberOfHorizontalPages = 1;
                _excelFileHandler.XlsFile.PrintNumberOfVerticalPages = 0;
            }
            using (var flxPdf = new FlexCelPdfExport(_excelFileHandler.XlsFile, true))
            {
                flxPdf.Export(_stream);
                _stream.Write(_excelFileHandler.DataStream.ToArray(), 0, (int)_excelFileHandler.DataStream.Length);
            }

            // _stream is returned still open and positioned at its end, so a caller that reads it
            // must rewind first. Calling GetFileURL later uploads and disposes it.
            return _stream;
        }


        #region helpers for Excel export

        /// <summary>
        /// controls to exclude from Excel export
        /// </summary>
        private bool IsExcluded(Control control)
        {
            // A control is excluded when it carries ExcludeFromExport with any value other than
            // "false" (case-insensitive). ExportControl returns before recursing, so the whole
            // subtree is skipped.
            if (control is HtmlControl && ((HtmlControl)control).Attributes["ExcludeFromExport"] != null && ((HtmlControl)control).Attributes["ExcludeFromExport"].ToLower() != "false")
            {
                return true;
            }
            if (control is WebControl && (((WebControl) control).Attributes["ExcludeFromExport"] != null &&
                ((WebControl) control).Attributes["ExcludeFromExport"].ToLower() != "false"))
            {
                return true;
            }
            return false;
        }

        private int ExportControl(int row, int col, Control control, XlsFile xlsFile)
        {
            return ExportControl(row, col, control, xlsFile, false, false);
        }


        /// <summary>
        /// Returns the number of sheet rows the control used. Invisible or excluded controls use 0,
        /// and an exact "&lt;br&gt;" literal uses one blank row. A format found through a CSS class
        /// is used here and passed to all descendants; otherwise the inherited one applies. For
        /// example, a panel holding a Label and a three-row Table uses 1 + 3 = 4 rows.
        /// </summary>
        private int ExportControl(int row, int col, Control control, XlsFile xlsFile, bool isCaption, bool isTableCell, TFlxFormat inFormat = null)
        {
            if (!control.Visible)
            {
                return 0;
            }
            if (IsExcluded(control))
            {
                return 0;
            }

            // Any other LiteralControl is an ITextControl and takes the single-cell branch below,
            // using one row even when it holds only whitespace or "<br/>".
            if ((control is LiteralControl && (control as LiteralControl).Text.ToLower().Trim() == "<br>"))
                return 1;

            TFlxFormat format = GetFormatForControl(control);
            if (format == null)
            {
                format = inFormat;
            }


            // common rule: a control whose class is mapped to a format will be transferred to a single cell
            if (     (control is Label)
                  || (control is HyperLink)
                  || (control is DropDownList)
                  || (control is TextBox)
                  || (control is Image)
                  || ((control is TableCell) && (control.Controls.Count == 0))
                  || ((control is HtmlTableCell) && (control.Controls.Count == 0))
                  || (control is ITextControl)
                  || (control is HtmlInputCheckBox)
                  || (control is CheckBox))
            {
                // Table cells with child controls are not in this list, so they fall through to
                // the generic loop and stack their children down one column.
                return ExportText(row, col, control, xlsFile, isCaption, isTableCell, format);
            }

            // complex controls that are converted to a (multi-line) grid
            if (control is Table)
            {
                int rows = 0;
                foreach (TableRow tableRow in ((Table)control).Rows)
                {
                    // Rows are stacked downward, and only the first row is flagged as a caption.
                    rows += ExportControl(row + rows, col, tableRow, xlsFile, rows == 0, isTableCell, format);
                }
                return rows;
            }
            if (control is HtmlTable)
            {
                int rows = 0;
                foreach (HtmlTableRow tableRow in ((HtmlTable)control).Rows)
                {
                    rows += ExportControl(row + rows, col, tableRow, xlsFile, rows == 0, isTableCell, format);
                }
                return rows;
            }
            if (control is TableRow)
            {
                int rows = 0;
                int cols = 0;
                foreach (Control tableCell in ((TableRow)control).Cells)
                {
                    // Each cell takes one column, whatever its span. The row's height is that of
                    // its tallest cell: a cell with three stacked labels next to a single label
                    // uses 3 rows.
                    rows = Math.Max(rows, ExportControl(row, col + cols, tableCell, xlsFile, isCaption, true, format));
                    cols++;
                }
                return rows;
            }
            if (control is HtmlTableRow)
            {
                int rows = 0;
                int cols = 0;
                foreach (HtmlTableCell tableCell in ((HtmlTableRow)control).Cells)
                {
                    rows = Math.Max(rows, ExportControl(row, col + cols, tableCell, xlsFile, isCaption, true, format));
                    cols++;
                }
                return rows;
            }

            int n = 0;
            foreach (Control childControl in control.Controls)
            {
                // Any other container stacks its children vertically in the same column, each
                // starting below the rows the previous one used.
                n += this.ExportControl(row + n, col, childControl, xlsFile, isCaption, isTableCell, format);
            }
            return n;
        }

        /// <summary>
        /// Returns null when there are no mappings, or when a WebControl or HtmlControl has no
        /// class attribute; such controls use the inherited format.
        /// </summary>
        private TFlxFormat GetFormatForControl(Control control)
        {
            if (_styleFormatMappings.Count == 0)
            {
                return null;
            }
            string cssClass = string.Empty;
            WebControl webControl = control as WebControl;
            if (webControl != null)
            {
                if (!webControl.HasAttributes || string.IsNullOrEmpty(webControl.Attributes["class"]))
                    return null;
            }

            if (webControl != null)
            {
                cssClass = webControl.Attributes["class"];
            }
            else
            {
                HtmlControl htmlControl = control as HtmlControl;
                if (htmlControl != null && string.IsNullOrEmpty(htmlControl.Attributes["class"]))
                    return null;

                if (htmlControl != null)
                {
                    cssClass = htmlControl.Attributes["class"];
                }
            }

            // we iterate the class-names in reverse order, hopefully it fits to corresponding CSS priority
            foreach (string s in Enumerable.Reverse(cssClass.Split(' ')))
            {
                if (_styleFormatMappings.ContainsKey(s))
                {
                    return _styleFormatMappings[s];
                }
            }
            return null;
        }

        /// <summary>
        /// Needs InitExportToXLS first because it registers the format with the workbook; mapping
        /// the same class again replaces the earlier format.
        /// </summary>
        public void AddStyleFormatMapping(string cssClass, TFlxFormat format)
        {
            _excelFileHandler.XlsFile.AddFormat(format);
            _styleFormatMappings[cssClass] = format;
        }

        public void AddNamedStyle(string styleName, TFlxFormat styleFormat)
        {
            _excelFileHandler.XlsFile.SetStyle(styleName, styleFormat);
        }

        public TFlxFormat GetNamedStyle(string styleName, bool convertToCellFormat = true)
        {
            return _excelFileHandler.XlsFile.GetStyle(styleName, convertToCellFormat);
        }


        /// <summary>
        /// Reads the text that fits the control's type, decodes entities, strips HTML and always
        /// writes a string. A checked HtmlInputCheckBox gives "x" (unchecked gives ""), a CheckBox
        /// gives "x" or "-", and an Image gives its tooltip. It returns the one row used.
        /// </summary>
        private int ExportText(int row, int col, Control control, XlsFile xlsFile, bool isCaption, bool isTableCell, TFlxFormat format = null)
        {
            string text = "";
            if (control is Label)
            {
                text = ((Label)control).Text;
            }
            else if (control is HyperLink)
            {
                text = ((HyperLink)control).Text;
            }
            else if (control is DropDownList)
            {
                if (((DropDownList)control).SelectedItem != null)
                {
                    text = ((DropDownList)control).SelectedItem.Text;
                }
            }
            else if (control is TextBox)
            {
                text = ((TextBox)control).Text;
            }
            else if (control is TableCell)
            {
                text = ((TableCell)control).Text;
            }
            else if (control is HtmlTableCell)
            {
                text = ((HtmlTableCell)control).InnerText;
            }
            else if (control is ITextControl)
            {
                text = ((ITextControl)control).Text;
            }
            else if (control is Image)
            {
                text = ((Image)control).ToolTip;
            }
            else if (control is HtmlInputCheckBox)
            {
                text = ((HtmlInputCheckBox)control).Checked ? "x" : "";
            }
            else if (control is CheckBox)
            {
                text = ((CheckBox)control).Checked ? "x" : "-";
            }


            text = HttpUtility.HtmlDecode(text);
            text = HtmlStringTools.StripHTML(text, HtmlStringTools.EStripType.TagsAndText);
            xlsFile.SetCellValue(row, col, text);

            // A mapped or inherited format is used exactly as given; borders, bold and alignment
            // are only worked out when there is none.
            if (format == null)
            {
                format = xlsFile.GetCellVisibleFormatDef(row, col);


                if (_tableBorderStyle != TFlxBorderStyle.None && isTableCell)
                {
                    format.Borders.Bottom.Style = _tableBorderStyle;
                    format.Borders.Top.Style = _tableBorderStyle;
                    format.Borders.Left.Style = _tableBorderStyle;
                    format.Borders.Right.Style = _tableBorderStyle;
                }
                if (control is WebControl)
                {
                    WebControl webControl = (WebControl)control;
                    // Bold comes from the control's Font, from its own font-weight style, or from
                    // a bold font-weight on an HtmlControl parent.
                    if (webControl.Font.Bold || webControl.Style["font-weight"] == "bold" || 
                        (webControl.Parent is HtmlControl && ((HtmlControl)webControl.Parent).Style["font-weight"] == "bold"))
                    {
                        format.Font.Style = TFlxFontStyles.Bold;
                    }

                    // The alignment is looked up on the control first, then on a WebControl
                    // parent, then on an HtmlControl parent. Values other than left, right and
                    // center, such as "justify", leave the alignment unchanged.
                    string alignmentString = webControl.Style["text-align"];
                    if (string.IsNullOrEmpty(alignmentString) && webControl.Parent is WebControl)
                    {
                        alignmentString = ((WebControl)webControl.Parent).Style["text-align"];
                    }

                    if (string.IsNullOrEmpty(alignmentString) && webControl.Parent is HtmlControl)
                    {
                        alignmentString = ((HtmlControl)webControl.Parent).Style["text-align"];
                    }

                    switch (alignmentString)
                    {
                        case "left":
                            format.HAlignment = THFlxAlignment.left;
                            break;
                        case "right":
                            format.HAlignment = THFlxAlignment.right;
                            break;
                        case "center":
                            format.HAlignment = THFlxAlignment.center;
                            break;
                    }
                }
            }

            // AddFormat returns the format's index in the workbook, which SetCellFormat then
            // applies to this one cell.
            xlsFile.SetCellFormat(row, col, xlsFile.AddFormat(format));
            // Autofit is applied only to non-empty table cells, so stray labels outside tables do
            // not widen columns.
            if (isTableCell && !string.IsNullOrEmpty(text) && _autoSizeColumnsAdjustment != 0)
            {
                xlsFile.AutofitCol(col, false, _autoSizeColumnsAdjustment);
            }

            return 1;
        }


        /// <summary>
        /// retrieves correct Mime content-type from filename (based on file extension)
        /// </summary>
        /// <returns>content type string</returns>
        public static ContentType DetermineContentType(string filename)
        {
            int extensionPos = filename.LastIndexOf(".");
            if (extensionPos < 0)
            {
                return new ContentType(MediaTypeNames.Application.Octet);
            }
            string extension = filename.Substring(extensionPos).ToLower();
            switch (extension)
            {
                case ".txt":
                    return new ContentType(MediaTypeNames.Text.Plain);
                case ".csv":
                    return new ContentType("text/comma-separated-values");
                case ".xml":
                    return new ContentType(MediaTypeNames.Text.Xml);
                case ".pdf":
                    return new ContentType("application/pdf");
                case ".doc":
                    return new ContentType("application/msword");
                case ".xls":
                    return new ContentType("application/msexcel");
                case ".xlsx":
                    return new ContentType("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                case ".xlsm":
                    return new ContentType("application/vnd.ms-excel.sheet.macroEnabled.12");
                case ".zip":
                    return GetZipContentType;
                case ".exe":
                    return new ContentType(MediaTypeNames.Application.Octet);
            }
            return new ContentType(MediaTypeNames.Application.Octet);
        }

        /// <summary>
        /// Builds a new ContentType on every access, so callers can change it without affecting
        /// others.
        /// </summary>
        public static ContentType GetZipContentType => new ContentType("application/zip");

        protected string ResourceString(string key)
        {
            return AppUser.ResourceString(key);
        }
        #endregion


        public void SetRowTextFormat(int row, TFlxFontStyles fontStyle, THFlxAlignment alignment)
        {
            // Covers columns 1 to ColCount, the used width of the active sheet at the time of the
            // call, so cells filled later are not affected.
            for (int col = 1; col <= _excelFileHandler.XlsFile.ColCount; col++)
            {
                this.SetCellTextFormat(row, col, fontStyle, alignment);
            }
        }
        public void SetColTextFormat(int rowStart, int col, TFlxFontStyles fontStyle, THFlxAlignment alignment)
        {
            // Covers rows rowStart to RowCount, the used height at the time of the call.
            for (int row = rowStart; row <= _excelFileHandler.XlsFile.RowCount; row++)
            {
                this.SetCellTextFormat(row, col, fontStyle, alignment);
            }
        }
        public void SetCellTextFormat(int row, int col, TFlxFontStyles fontStyle, THFlxAlignment alignment)
        {
        XlsFile xlsFile = _excelFileHandler.XlsFile;
        // The current visible format is kept, except that the font style is replaced rather than
        // combined (Bold wipes out an earlier Italic) and the alignment is overwritten.
        TFlxFormat format = xlsFile.GetCellVisibleFormatDef(row, col);
        format.Font.Style = fontStyle;
        format.HAlignment = alignment;
            xlsFile.SetCellFormat(row, col, xlsFile.AddFormat(format));
        }

        private string EncloseWithDoubleQuotes(string s)
        {
            // Blank or whitespace-only strings come back unchanged and unquoted. Otherwise inner
            // quotes are doubled: He said "hi" becomes "He said ""hi""". A null argument throws at
            // Trim.
            if (s.Trim() != "")
            {
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return s;
        }


        #endregion

    }
}
