/*
 * Turns DataSet and DataTable contents into an xlsx workbook with a FlexCel XlsFile, saves it into
 * a MemoryStream, and then either streams it to an HTTP response or uploads it as a temporary
 * file. The constructors create the XlsFile. The LoadData overloads set the output stream and lay
 * out the tables through WriteDataTables (one sheet or one sheet per table) or through
 * WriteDataTable directly, then save as xlsx and record the byte count. A table named
 * "_parameters" is written first as a key/value block, and a table whose name contains "_style"
 * only describes the layout of the table with the matching base name. WriteDataTable returns a row
 * counter, which lets callers stack several tables on one sheet.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Veldabex.BizObjects;
using Veldabex.ConfigurationSections;

namespace Veldabex.Export
{
    // Used to export excel and can generate excel from a dataset
    // or is able to read and write to existing streams
    public class ExcelFileHandler : IUploadableFileHandler
    {
        private Helper.ExportFormat _exportFormat;
        private string _contentType;
        /// <summary>
        /// Set only by the LoadData overloads, after the workbook has been saved, so it is the xlsx
        /// byte count; the stream-only constructor leaves it at 0.
        /// </summary>
        private long _fileSize;
        /// <summary>
        /// Either supplied by the caller or replaced by each LoadData call; GetFileID closes it and
        /// sets it to null, so rendering after an upload has no stream to read.
        /// </summary>
        private MemoryStream _dataStream;
        /// <summary>
        /// Created by the parameterless constructor; if that creation throws, it stays null and
        /// Available reports false.
        /// </summary>
        private XlsFile _xlsFile;
        private Encoding _encoding;
        private string _fileName;
        private bool _multiPage;
        private BOReports.ResultFormat _resultFormat;
        private bool _available;

        /// <summary>
        /// Fallback for bordered, wrapped TableResult output; a table's "NiceFormat" extended
        /// property overrides it for that table.
        /// </summary>
        private bool _niceFormat;

        public Helper.ExportFormat ExportFormat { get { return _exportFormat; } }
        public string ContentType { get { return _contentType; } }
        public long FileSize { get { return _fileSize; } }
        public MemoryStream DataStream { get { return _dataStream; } }
        public XlsFile XlsFile { get { return _xlsFile; } }
        /// <summary>
        /// Static, so it is shared by every instance; WriteDataTable writes column headers only
        /// while it equals 0.
        /// </summary>
        internal static int exportColumnNamesPosition = 0;

        public Encoding Encoding { get { return _encoding; } set { _encoding = value; } }
        public string FileName { get { return _fileName; } set { _fileName = value; } }
        public bool MultiPage { get { return _multiPage; } set { _multiPage = value; } }

        public BOReports.ResultFormat ResultFormat { get { return _resultFormat; } set { _resultFormat = value; } }

        public bool Available { get { return _available; } }

        public bool NiceFormat { set { _niceFormat = value; } }

        /// <summary>
        /// Scaled by ExcelMetrics.ColMult when nice formatting sets the width of each header
        /// column.
        /// </summary>
        public int ColumnWidth = 120;

        /// <summary>
        /// Sets the defaults every other constructor builds on: xlsx content type, a random GUID
        /// file name ending in ".xlsx", and UTF-8 for the response encoding; a failure to create
        /// the XlsFile is caught and only recorded in _available.
        /// </summary>
        public ExcelFileHandler()
        {
            _exportFormat = Helper.ExportFormat.EXCEL;
            _contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            _fileName = Guid.NewGuid().ToString() + ".xlsx";
            _encoding = System.Text.Encoding.UTF8;
            try
            {
                _xlsFile = new XlsFile();
                _available = true;
            }
            catch
            {
                _available = false;
            }
        }

        /// <summary>
        /// Wraps an already filled stream so it can be rendered or uploaded without writing any
        /// data; FileSize stays 0.
        /// </summary>
        public ExcelFileHandler(MemoryStream outputStream) : this() { _dataStream = outputStream; }

        public ExcelFileHandler(DataSet DSSource)
            : this()
        {
            // MultiPage is false here, so all tables go onto one sheet, and ResultFormat keeps its
            // default enum value.
            LoadData(DSSource, new MemoryStream());
        }

        public ExcelFileHandler(DataSet DSSource, BOReports.ResultFormat resultFormat, bool multiPage)
            : this()
        {
            // Both values must be set before LoadData, because WriteDataTables reads MultiPage and
            // passes ResultFormat to every data table.
            this.ResultFormat = resultFormat;
            this.MultiPage = multiPage;
            LoadData(DSSource, new MemoryStream());
        }

        public ExcelFileHandler(DataTable DTSource)
            : this()
        {
            LoadData(DTSource, new MemoryStream());
        }

        // Load data into the current data stream
        public void LoadData(DataSet DataSource, MemoryStream outputStream)
        {
            if (DataSource == null)
                throw new Exception("DataSource DataSet is null in LoadData");
            _dataStream = outputStream;
            WriteDataTables(DataSource);
            _fileSize = _dataStream.Length;
        }

        // Load data into the current data stream
        public void LoadData(DataTable firstLines, DataTable dataSource, MemoryStream outputStream)
        {
            if (dataSource == null)
                throw new Exception("DataSource DataSet is null in LoadData");
            _dataStream = outputStream;
            _xlsFile.NewFile(1);
            _xlsFile.ActiveFileName = "MDA";

            NiceFormat = false;
            int offset = this.WriteDataTable(firstLines, null, 1, 0, BOReports.ResultFormat.TableResult, false);
            // The flag stays true on this instance after the call, so later TableResult writes
            // without a "NiceFormat" property are bordered too.
            NiceFormat = true;
            WriteDataTable(dataSource, null, 1, offset, BOReports.ResultFormat.TableResult);
            _xlsFile.Save(_dataStream, TFileFormats.Xlsx);
            _fileSize = _dataStream.Length;
        }

        // Load data into the current data stream
        public void LoadData(DataTable DataSource, System.IO.MemoryStream outputStream)
        {
            if (DataSource == null)
                throw new Exception("DataSource DataSet is null in LoadData");
            _dataStream = outputStream;
            _xlsFile.NewFile(1);
            _xlsFile.ActiveFileName = "MDA";
            // This is the five-argument overload, so the table's "IncludeHeaders" extended
            // property decides whether a header row is written.
            WriteDataTable(DataSource, null, 1, 0, BOReports.ResultFormat.TableResult);
            _xlsFile.Save(_dataStream, TFileFormats.Xlsx);
            _fileSize = _dataStream.Length;
        }

        /// <summary>
        /// Writes the workbook into _dataStream but does not update FileSize; the LoadData(DataSet)
        /// overload does that afterwards.
        /// </summary>
        public void WriteDataTables(DataSet dataTables)
        {
            if (MultiPage)
            {
                WriteDataTablesMultiPage(dataTables);
            }
            else
            {
                WriteDataTablesSinglePage(dataTables);
            }
        }

        // Write multiple DataTables to Excel
        public void WriteDataTablesSinglePage(DataSet dataTables)
        {
            this._xlsFile.NewFile(1);
            this._xlsFile.ActiveFileName = "MDA";

            int offset = WriteParameters(dataTables, 1, 0);
            for (int i = 0; i < dataTables.Tables.Count; i++)
            {
                DataTable dataTable = dataTables.Tables[i];
                // The "_parameters" match ignores case, but "_style" is a case-sensitive substring
                // test anywhere in the name; the same filter appears in GetNormalTablesCount and
                // in the multi-page loop.
                if (!dataTable.TableName.ToLower().Equals("_parameters") && dataTable.TableName.IndexOf("_style") < 0)
                {
                    offset += WriteDataTable(dataTable, GetStyleTable(dataTables, dataTable.TableName), 1, offset, this.ResultFormat);
                }
            }
            _xlsFile.Save(_dataStream, TFileFormats.Xlsx);
        }

        /// <summary>
        /// Creates one sheet per normal table plus sheet 1 for the parameters; sheet 1 is reserved
        /// even when no "_parameters" table exists and then stays blank, keeping the name "1" given
        /// by RenameSheets.
        /// </summary>
        public void WriteDataTablesMultiPage(DataSet dataTables)
        {
            this._xlsFile.NewFile(this.GetNormalTablesCount(dataTables) + 1);
            this._xlsFile.ActiveFileName = "MDA";
            RenameSheets();

            int ActiveSheet = 1;

            // The post-increment writes the parameters to sheet 1 and starts the data tables at
            // sheet 2, each on its own sheet at offset 0.
            WriteParameters(dataTables, ActiveSheet++, 0);
            for (int i = 0; i < dataTables.Tables.Count; i++)
            {
                DataTable dataTable = dataTables.Tables[i];
                if (!dataTable.TableName.ToLower().Equals("_parameters") && dataTable.TableName.IndexOf("_style") < 0)
                {
                    WriteDataTable(dataTable, this.GetStyleTable(dataTables, dataTable.TableName), ActiveSheet++, 0, this.ResultFormat);
                }
            }
            // WriteDataTable leaves the last written sheet active, so this makes the saved
            // workbook open on the first sheet.
            _xlsFile.ActiveSheet = 1;
            _xlsFile.Save(_dataStream, TFileFormats.Xlsx);
        }

        /// <summary>
        /// The count must match the tables the multi-page loop writes, or the sheet indexes passed
        /// to WriteDataTable would run past the sheets created by NewFile.
        /// </summary>
        public int GetNormalTablesCount(DataSet dsSource)
        {
            int count = 0;
            foreach (DataTable table in dsSource.Tables)
            {
                if (!table.TableName.ToLower().Equals("_parameters")
                    && table.TableName.IndexOf("_style") == -1)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns null when there is no "&lt;TableName&gt;_style" table, which makes
        /// KeyValueResult fall back to plain key/value lines.
        /// </summary>
        private DataTable GetStyleTable(DataSet dsSource, string TableName)
        {
            DataTable dataTable = null;
            if (dsSource.Tables.Contains(TableName + "_style"))
            {
                dataTable = dsSource.Tables[TableName + "_style"];
            }
            return dataTable;
        }

        /// <summary>
        /// Writes only the first "_parameters" table, as key/value pairs without a style table. It
        /// returns WriteDataTable's row counter rather than offset plus rows, and both callers here
        /// pass offset 0. A null DataSet, or one with no such table, returns the offset unchanged.
        /// </summary>
        public int WriteParameters(DataSet dataSet, int ActiveSheet, int offset)
        {
            if (dataSet == null)
                return offset;
            foreach (DataTable dataTable in dataSet.Tables)
            {
                if (dataTable.TableName.ToLower().Equals("_parameters"))
                {
                    return WriteDataTable(dataTable, null, ActiveSheet, offset, BOReports.ResultFormat.KeyValueResult);
                }
            }
            return offset;
        }

        // write the DataTable to a xlsx file, where the column-headers will be written
        // on top when exportColumnNamesPosition is exportColumnNamesPosition_Top
        internal int WriteDataTable(DataTable dataTableData, DataTable dataTableFormatInfo, int ActiveSheet, int offset, BOReports.ResultFormat resultFormat)
        {
            bool includeHeaders = true;
            if (dataTableData.ExtendedProperties.ContainsKey("IncludeHeaders"))
                includeHeaders = (bool)dataTableData.ExtendedProperties["IncludeHeaders"];

            return WriteDataTable(dataTableData, dataTableFormatInfo, ActiveSheet, offset, resultFormat, includeHeaders);
        }

        // write the DataTable to a xlsx file, where the column-headers will be written
        // on top when exportColumnNamesPosition is exportColumnNamesPosition_Top
        internal int WriteDataTable(DataTable dataTableData, DataTable dataTableFormatInfo, int ActiveSheet, int offset, BOReports.ResultFormat resultFormat, bool includeHeaders)
        {
            int exportColumnNamesPosition_Top = 0;
            int Row = 1;
            int Col = 1;
            this._xlsFile.ActiveSheet = ActiveSheet;
            this._xlsFile.SheetName = string.Format("Sheet{0}", ActiveSheet.ToString());
            try
            {
                switch (resultFormat)
                {
                    // Undefined and NoResult both write the same message into the first cell of
                    // the block and return 2.
                    case BOReports.ResultFormat.Undefined:
                        this._xlsFile.SetCellValue(1 + offset, 1, "Report defines that no result is returned!");
                        Row++;
                        break;
                    case BOReports.ResultFormat.NoResult:
                        this._xlsFile.SetCellValue(1 + offset, 1, "Report defines that no result is returned!");
                        Row++;
                        break;
                    // Only the first data row is used; with no rows, the values are replaced by a
                    // message (plain layout) or by empty strings (styled layout).
                    case BOReports.ResultFormat.KeyValueResult:
                        DataRow row = null;
                        if (dataTableData.Rows.Count > 0)
                        {
                            row = dataTableData.Rows[0];
                        }
                        // Without a style table, each column becomes one line: "Caption:" in
                        // column 1 and its typed value in column 2.
                        if (dataTableFormatInfo == null)
                        {
                            //no formatdescription is given, just write key/value pairs
                            int Col1 = 0;
                            foreach (DataColumn dc in dataTableData.Columns)
                            {
                                string strCaption = dc.Caption == string.Empty ? dc.ColumnName : dc.Caption;
                                this._xlsFile.SetCellValue(offset + Row, Col, $"{strCaption}:");
                                if (row != null)
                                {
                                    SetTypedField(this._xlsFile, offset + Row, (Col + 1), row[Col1]);
                                }
                                else
                                {
                                    this._xlsFile.SetCellValue(offset + Row, (Col + 1), "No result returned from DB!");
                                }
                                Row++;
                                Col1++;
                            }
                        }
                        else
                        {
                            //data wit a given formatdescription is given, iterate given data
                            Dictionary<string, object> Parameters = new Dictionary<string, object>();
                            for (int i = 0; i < dataTableData.Columns.Count; i++)
                            {
                                Parameters.Add($"key_{i}", dataTableData.Columns[i].ColumnName);
                                object value = row != null ? row[i] : string.Empty;
                                if (System.DBNull.Value.Equals(value))
                                {
                                    value = string.Empty;
                                }
                                Parameters.Add($"value_{i}", value);
                            }
                            //you will need to skip the header-row, so iterate from 1 to Rows.Count - 1
                            for (int i = 1; i < dataTableFormatInfo.Rows.Count; i++)
                            {
                                // Each style row becomes one sheet row, and column 0 of the style
                                // table is never read.
                                DataRow rowInfo = dataTableFormatInfo.Rows[i];
                                //you will need to iterate up to the last field: in case of an uneven column number its 
                                //Columns.Count - 1. In case of an even column number its Columns.Count - 2.
                                int j = 1;
                                // Rounds the column count down to the last complete caption/format
                                // pair. Example: 5 columns give (4/2)*2+1 = 5, so the pairs are
                                // (1,2) and (3,4); 6 columns also give 5, so column 5 is ignored.
                                int j1 = ((dataTableFormatInfo.Columns.Count - 1) / 2) * 2 + 1;
                                int Col1 = Col;
                                while (j < j1)
                                {
                                    string Caption = rowInfo[j].ToString().Trim();
                                    string rowDataFormat = rowInfo[j + 1].ToString();
                                    j = j + 2;
                                    // An empty format cell writes nothing and does not advance
                                    // Col1, so the later cells of that row move one column left.
                                    if (rowDataFormat != "")
                                    {
                                        // An HTML non-breaking-space marker is written as an empty
                                        // cell.
                                        if (rowDataFormat == null || rowDataFormat.Equals("&nbsp;") || rowDataFormat.Equals("&nbsp"))
                                        {
                                            rowDataFormat = "";
                                        }
                                        object value = null;
                                        // Replaces each "{name}" with the matching Parameters
                                        // entry, matched in lower case, and collapses "{{" into a
                                        // literal "{". Unknown names stay in the text as they are.
                                        // Example: "Sum {VALUE_1}" with value_1 = 7 becomes "Sum
                                        // 7".
                                        for (int m = 0, count = 0, startPos = -1; m < rowDataFormat.Length; m++)
                                        {
                                            if (rowDataFormat[m] == '{')
                                            {
                                                if (count == 0)
                                                {
                                                    startPos = m;
                                                    count = 1;
                                                    continue;
                                                }
                                                else if (startPos + 1 == m)
                                                {
                                                    // Removes the second brace, and m-- makes the loop
                                                    // resume just after the one kept, so the remaining
                                                    // text is scanned again from there.
                                                    rowDataFormat = rowDataFormat.Remove(m, 1);
                                                    count = 0;
                                                    m--;
                                                    continue;
                                                }
                                            }
                                            if (rowDataFormat[m] == '}')
                                            {
                                                if (count > 0)
                                                {
                                                    count--;
                                                    if (count == 0 && m - startPos > 1)
                                                    {
                                                        string key = rowDataFormat.Substring(startPos + 1, m - startPos - 1).ToLower();
                                                        if (Parameters.ContainsKey(key))
                                                        {
                                                            // When the whole cell is a single placeholder, the
                                                            // raw object is kept so that a date or number keeps
                                                            // its type. "{value_0}" holding a DateTime becomes a
                                                            // date cell, while "On {value_0}" becomes text.
                                                            if (startPos == 0 && m + 1 == rowDataFormat.Length)
                                                            {
                                                                value = Parameters[key];
                                                            }
                                                            string val = Parameters[key].ToString();
                                                            rowDataFormat = (startPos > 0 ? rowDataFormat.Substring(0, startPos) : "") + val + (m < rowDataFormat.Length - 1 ? rowDataFormat.Substring(m + 1) : "");
                                                            // Moves m to the last character of the inserted
                                                            // text, so that braces inside a substituted value
                                                            // are not treated as placeholders.
                                                            m = startPos + val.Length - 1;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        if (value != null)
                                        {
                                            this.SetTypedField(this._xlsFile, offset + Row, Col1, value);
                                        }
                                        else
                                        {
                                            this._xlsFile.SetCellValue(offset + Row, Col1, rowDataFormat);
                                        }
                                        Col1++;
                                    }
                                }
                                // Advances once per style row, even if every pair in it was empty.
                                Row++;
                            }
                        }
                        break;
                    case BOReports.ResultFormat.TableResult:

                        int wUp = 0;
                        int wDown = 0;

                        // The table's own "NiceFormat" extended property, which must be a bool,
                        // takes precedence over the instance flag.
                        bool niceFormat = this._niceFormat;
                        if (dataTableData.ExtendedProperties.ContainsKey("NiceFormat"))
                        {
                            niceFormat = (bool)dataTableData.ExtendedProperties["NiceFormat"];
                        }

                        if (niceFormat)
                        {
                            // Two new formats are registered for each table: the header with
                            // medium borders, centred and wrapped, and the body with thin borders,
                            // vertically centred and wrapped. wUp and wDown hold their indexes.
                            TFlxBorders bfTop = new TFlxBorders();
                            bfTop.SetAllBorders(TFlxBorderStyle.Medium, TExcelColor.FromArgb(0, 0, 0, 0));

                            TFlxBorders bfBottom = new TFlxBorders();
                            bfBottom.SetAllBorders(TFlxBorderStyle.Thin, TExcelColor.FromArgb(0, 0, 0, 0));
                            TFlxFormat formatUp = (TFlxFormat)this._xlsFile.GetDefaultFormat.Clone();
                            TFlxFormat formatDown = (TFlxFormat)this._xlsFile.GetDefaultFormat.Clone();
                            formatUp.Borders = bfTop;
                            formatDown.Borders = bfBottom;
                            formatUp.HAlignment = THFlxAlignment.center;
                            formatUp.VAlignment = TVFlxAlignment.center;
                            formatUp.WrapText = true;
                            formatDown.VAlignment = TVFlxAlignment.center;
                            formatDown.WrapText = true;
                            wUp = _xlsFile.AddFormat(formatUp);
                            wDown = _xlsFile.AddFormat(formatDown);
                        }

                        // Headers are written only when the caller allows them and the shared
                        // static position is 0.
                        if ((includeHeaders) && (exportColumnNamesPosition == exportColumnNamesPosition_Top))
                        {
                            // If every caption is null or empty, the column names are still
                            // written, but Row is not advanced, so the first data row is written
                            // over them.
                            bool empty = true;
                            foreach (DataColumn dc in dataTableData.Columns)
                            {
                                empty &= string.IsNullOrEmpty(dc.Caption);
                                string strCaption = dc.Caption == string.Empty ? dc.ColumnName : dc.Caption;
                                this._xlsFile.SetCellValue(1 + offset, Col, strCaption);

                                if (niceFormat)
                                {
                                    this._xlsFile.SetCellFormat(1 + offset, Col, wUp);
                                    // Widths are set only for header columns, so a table written
                                    // without headers keeps the default widths even in nice
                                    // format.
                                    this._xlsFile.SetColWidth(Col, (int)(FlexCel.Core.ExcelMetrics.ColMult(this._xlsFile) * this.ColumnWidth));
                                }
                                Col++;
                            }
                            if (niceFormat)
                            {
                                // Autofits the header row height, scaled by 1.8, so wrapped
                                // captions fit.
                                this._xlsFile.AutofitRow(1 + offset, false, 1.8f);
                            }
                            if (!empty)
                            {
                                Row++;
                            }
                        }
                        foreach (DataRow dr in dataTableData.Rows)
                        {
                            int Col1 = 1;
                            foreach (DataColumn dc in dataTableData.Columns)
                            {
                                if (niceFormat)
                                {
                                    // The border format must be set before SetTypedField, because
                                    // SetTypedField starts from the cell's current format and only
                                    // changes its number format.
                                    this._xlsFile.SetCellFormat(Row + offset, Col1, wDown);
                                }
                                this.SetTypedField(this._xlsFile, Row + offset, Col1, dr, dc.ColumnName);
                                Col1++;
                            }
                            if (niceFormat)
                            {
                                // Autofits each data row, scaled by 1.5.
                                this._xlsFile.AutofitRow(Row + offset, false, 1.5f);
                            }
                            Row++;
                        }
                        break;
                }
                // else exportColumnNamesPosition_Left not regarded at the moment!
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Row;
        }

        /// <summary>
        /// Discards anything already buffered, including headers and cookies, then sends the whole
        /// stream as a private, cacheable attachment. _dataStream must still be set, so this must
        /// run before GetFileID.
        /// </summary>
        public void RenderStreamToResponse(HttpContext context)
        {
            context.Response.Clear();
            context.Response.ClearContent();
            context.Response.ClearHeaders();
            context.Response.Cookies.Clear();
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Private);
            context.Response.CacheControl = "private";
            context.Response.ContentEncoding = this._encoding;
            context.Response.AppendHeader("Content-Length", _dataStream.Length.ToString());
            context.Response.AppendHeader("Pragma", "cache");
            context.Response.AppendHeader("Expires", "60");

            context.Response.ContentType = _contentType;

            // The size matches the Content-Length header, and the creation date is the server's
            // local time in its current culture format.
            context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + _fileName + "\"; size=" + _dataStream.Length.ToString() + "; creation-date=" + DateTime.Now.ToString() + "; ");

            _dataStream.WriteTo(context.Response.OutputStream);

            context.Response.Flush();
            // Response.End stops the request after the flush, so no code after this call runs in
            // that request.
            context.Response.End();
        }

        internal void SetTypedField(XlsFile file, int rowID, int colID, DataRow row, string fieldName)
        {
            SetTypedField(file, rowID, colID, row[fieldName]);
        }

        /// <summary>
        /// Keeps the cell's existing format (for example nice-format borders) and sets only its
        /// number format: dd.MM.yyyy for dates, two decimals for float, double and decimal, and no
        /// decimals for int, long, byte and short. Any other value, DBNull included, is converted
        /// with ToString and written as text. Example: 3.14159 shows as 3.14, but the full value is
        /// stored.
        /// </summary>
        internal void SetTypedField(XlsFile file, int rowID, int colID, object val)
        {
            TFlxFormat cf = file.GetFormat(file.GetCellFormat(rowID, colID));
            int cfIndex = 0;
            if (val is DateTime)
            {
                cf.Format = "dd.MM.yyyy";
                cfIndex = file.AddFormat(cf);
            }
            else if (val is float || val is double || val is Decimal)
            {
                cf.Format = "0.00";
                cfIndex = file.AddFormat(cf);
            }
            else if (val is int || val is long || val is byte || val is short)
            {
                cf.Format = "0";
                cfIndex = file.AddFormat(cf);
            }
            else
            {
                val = val.ToString();
                cfIndex = file.AddFormat(cf);
            }

            file.SetCellValue(rowID, colID, val, cfIndex);
        }

        // rename sheets to their numbers in excel
        internal void RenameSheets()
        {
            // Sheets are named "1", "2" and so on; WriteDataTable later renames every sheet it
            // writes to "Sheet<n>".
            for (int i = 1; i <= _xlsFile.SheetCount; i++)
            {
                _xlsFile.ActiveSheet = i;
                _xlsFile.SheetName = i.ToString();
            }

            _xlsFile.ActiveSheet = 1;
        }

        /// <summary>
        /// Uploads the stream's bytes as a temporary file, using the generated file name as both
        /// names, and returns the new id. The stream is then disposed and set to null, so a second
        /// call, or a call with no stream, returns Guid.Empty.
        /// </summary>
        public Guid GetFileID(Guid mandator_id, int user_id)
        {
            Guid fileId = Guid.Empty;
            if (_dataStream != null)
            {
                fileId = BOFiles.UploadNewFile(
                    mandator_id,
                    _fileName,
                    _fileName,
                    "Exported File",
                    _contentType,
                    BOFiles.FileClasses.Temporary,
                    _dataStream.ToArray(), null,
                    user_id);

                _dataStream.Close();
                _dataStream.Dispose();
                _dataStream = null;
            }
            return fileId;
        }
    }
}
