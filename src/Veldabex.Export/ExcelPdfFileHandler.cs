/*
 * Fills an in-memory FlexCel workbook from DataSet or DataTable contents and renders its visible
 * sheets as one PDF into a MemoryStream. The result is then either written to an HTTP response or
 * uploaded as a temporary file. LoadData stores the output stream and calls WriteDataTables, which
 * takes one of two layouts. In the first, every data table is stacked on sheet 1 below the
 * parameters block, and the row count each write returns becomes the next offset. In the second,
 * the parameters and each data table get a sheet of their own. WriteDataTable lays out one table
 * according to its result format, SetTypedField gives cells a number or date format, and
 * ExportToDataStream renders the workbook; GetFileID closes and drops the stream, so
 * RenderStreamToResponse or any use of DataStream must come before it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using FlexCel.Core;
using FlexCel.Pdf;
using FlexCel.Report;
using FlexCel.Render;
using FlexCel.XlsAdapter;
using Veldabex.BizObjects;
using WELRODOR.Data;
using Veldabex.ConfigurationSections;
using static Veldabex.BizObjects.BOReports;


namespace Veldabex.Export
{
    /// <summary>
    /// The workbook and PDF exporter are created once in the constructor and reused. Every write
    /// path starts a new workbook with NewFile, so a handler can produce several exports in
    /// sequence, each replacing the previous content.
    /// </summary>
    public class ExcelPdfFileHandler : IUploadableFileHandler, IFileHandler
    {
        //======================================================================//
        // FIELDS                                                               //
        //======================================================================//

        #region field members

        private Helper.ExportFormat _exportFormat;
        private string _contentType;
        private long _fileSize;
        /// <summary>
        /// Target for the PDF bytes. It is null until the stream constructor or a LoadData call
        /// supplies one, and GetFileID sets it back to null.
        /// </summary>
        private MemoryStream _dataStream;
        private FlexCel.XlsAdapter.XlsFile _xlsFile;
        private FlexCelPdfExport _flexCelPdfExport;
        private Encoding _encoding;
        private String _fileName;
        private bool _multiPage;
        private Veldabex.BizObjects.BOReports.ResultFormat _resultFormat;
        /// <summary>
        /// False when creating the workbook or the PDF exporter threw in the constructor. No method
        /// here checks it, so callers have to.
        /// </summary>
        private bool _available;
        private bool _niceFormat;

        /// <summary>
        /// Static, so one value is shared by every handler in the process. WriteDataTable writes
        /// header rows only while this equals 0, because its local startRow never changes; setting
        /// it elsewhere suppresses headers for all later table exports.
        /// </summary>
        internal static int exportColumnNamesPosition = 0;
        #endregion//fields

        //======================================================================//
        // PROPERTIES                                                           //
        //======================================================================//

        #region properties

        #region ExportFormat

        /// <summary>
        /// Returns the handlers format type
        /// </summary>
        public Helper.ExportFormat ExportFormat
        {
            get { return _exportFormat; }
        }
        #endregion

        #region ContentType

        /// <summary>
        /// Returns the contenttype of the data
        /// </summary>
        public string ContentType
        {
            get { return _contentType; }
        }
        #endregion

        #region FileSize

        /// <summary>
        /// Returns the (current) file size of the stream 
        /// </summary>
        public long FileSize
        {
            // Set only by the two LoadData overloads after export; calling WriteDataTables
            // directly leaves it unchanged.
            get { return _fileSize; }
        }
        #endregion

        #region DataStream
        /// <summary>
        /// filestream for data export
        /// </summary>
        public MemoryStream DataStream
        {
            get { return _dataStream; }
        }
        #endregion

        #region XlsFile

        public XlsFile XlsFile
        {
            get { return _xlsFile; }
        }
        #endregion

        #region Encoding
        /// <summary>
        /// Gets or sets an encoding to use for using StreamWriter.
        /// </summary>
        public System.Text.Encoding Encoding
        {
            get { return _encoding; }
            // Used here only as the response ContentEncoding in RenderStreamToResponse; the PDF
            // bytes themselves are not re-encoded.
            set { _encoding = value; }
        }


        #endregion//Encoding

        #region FileName
        /// <summary>
        /// Gets or Sets Filename for Streamwriter
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }
        #endregion//FileName

        #region MultiPage
        /// <summary>
        /// Gets or Sets a flag indicating if tables should be written in multiple pages.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [multi page]; otherwise, <c>false</c>.
        /// </value>
        public bool MultiPage
        {
            get { return _multiPage; }
            set { _multiPage = value; }
        }
        #endregion

        #region ResultFormat
        /// <summary>
        /// Gets or sets ResultFormat .
        /// </summary>
        public Veldabex.BizObjects.BOReports.ResultFormat ResultFormat
        {
            get { return _resultFormat; }
            set { _resultFormat = value; }
        }
        #endregion

        #region Available
        public bool Available
        {
            get { return _available; }
        }
        #endregion

        #region NiceFormat
        public bool NiceFormat
        {
            // Write-only default for tables that have no "NiceFormat" extended property. This
            // field alone also decides whether header cells get the bordered format and
            // ColumnWidth, whatever the table property says.
            set { _niceFormat = value; }
        }
        #endregion
        /// <summary>
        /// Copied onto the workbook at the start of each export, so it can be changed right up to
        /// the export call.
        /// </summary>
        public bool PrintLandscape { get; set; }

        /// <summary>
        /// Multiplied by ExcelMetrics.ColMult for the workbook to get the FlexCel column width. It
        /// is applied only to header columns, and only when NiceFormat was set on the handler.
        /// </summary>
        public int ColumnWidth = 120; //overwrite the value to change the width of the columns in Excel  exports
        #endregion//properties

        #region ctor / dtor

        /// <summary>
        /// Default contructor
        /// </summary>
        public ExcelPdfFileHandler()
        {
            _exportFormat = Helper.ExportFormat.EXCEL_PDF;
            _contentType = "application/pdf";
            // A fresh GUID name per handler. It serves as the download attachment name and as both
            // name arguments of the uploaded file.
            _fileName = System.Guid.NewGuid().ToString() + ".pdf";
            // The encoding name comes from configuration. GetEncoding throws for an unknown name,
            // and because this runs before the try block the constructor throws instead of
            // clearing Available.
            String EncodingAlias = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
            
            Encoding = System.Text.Encoding.GetEncoding(EncodingAlias);

            try
            {
                _xlsFile = new XlsFile();
                _flexCelPdfExport = new FlexCelPdfExport();
                // Binding the exporter to this workbook object means later NewFile calls on
                // _xlsFile change what gets exported without any rebinding.
                _flexCelPdfExport.Workbook = _xlsFile;

                _available = true;
            }
            catch
            {
                _available = false;
            }
        }//constructor

        /// <summary>
        /// Ctor for writing directly 
        /// </summary>
        /// <param name="outputStream"></param>
        public ExcelPdfFileHandler(MemoryStream outputStream)
            : this()
        {
            // assign the relevant variables for later use
            _dataStream = outputStream;
        }//constructor


        #endregion//ctor / dtor
        #region Public methods
        /// <summary>
        /// Loads the data from a DataSet into the excel workbook
        /// </summary>
        /// <param name="DataSource"></param>
        /// <param name="outputStream"></param>
        public void LoadData(DataSet DataSource, MemoryStream outputStream)
        {
            // Only null is rejected; a DataSet without tables still exports a workbook with one
            // empty sheet.
            if (DataSource == null)
                throw new System.Exception("DataSource DataSet is null in LoadData");

            // The stream must be assigned before WriteDataTables, which renders straight into it.
            _dataStream = outputStream;
            this.WriteDataTables(DataSource);
            // Read after the PDF was written, so it is the rendered size.
            _fileSize = _dataStream.Length;
        }//method

        /// <summary>
        /// Method for loading a DataTable into the excel workbook
        /// Looking up if there is need to create pages for
        /// different tables, and if both tables-pages and parameters-pages exists.
        /// </summary>
        /// <param name="DataSource">The datatable to load</param>
        /// <param name="outputStream">The stream to output the buffer to</param>
        public void LoadData(DataTable DataSource, MemoryStream outputStream)
        {
            if (DataSource == null)
                throw new System.Exception("DataSource DataSet is null in LoadData");

            _dataStream = outputStream;
            // Discards any earlier workbook content and starts again with a single sheet.
            _xlsFile.NewFile(1);
            _xlsFile.ActiveFileName = "MDA";
            // A lone table is written in table layout from row 1, ignoring the ResultFormat
            // property and without a style table. Headers follow the table's IncludeHeaders
            // property.
            this.WriteDataTable(DataSource, null, 1,0, ResultFormat.TableResult);

            this.ExportToDataStream();

            _fileSize = _dataStream.Length;
        }//method

        /// <summary>
        /// Export to data stream
        /// </summary>
        private void ExportToDataStream()
        {
            _flexCelPdfExport.Workbook.PrintLandscape = this.PrintLandscape;
            // BeginExport and EndExport bracket the rendering, and ExportAllVisibleSheets puts
            // every visible sheet into the same PDF document.
            _flexCelPdfExport.BeginExport(this._dataStream);
            _flexCelPdfExport.ExportAllVisibleSheets(false, null);
            _flexCelPdfExport.EndExport();
        }

        /// <summary>
        /// Writes a collection of DataTables into the workbook and exports it as PDF to the data stream.
        /// </summary>
        /// <param name="dataTables">List of used DataTables.</param>
        public void WriteDataTables(DataSet dataTables)
        {
            // MultiPage chooses between one sheet per table and all tables on one sheet; both
            // paths end by exporting.
            if (MultiPage)
            {
                WriteDataTablesMultiPage(dataTables);
                return;
            }
            WriteDataTablesSinglePage(dataTables);
        }
        public void WriteDataTablesSinglePage(DataSet dataTables)
        {
            _xlsFile.NewFile(1);
            _xlsFile.ActiveFileName = "MDA";
            // Write the layout for the parameters instead of a normal table outportut
            int i = this.WriteParameters(dataTables, 1, 0);

            foreach (DataTable dt in dataTables.Tables)
            {
                // Skips tables named "_parameters" in any letter case, and tables whose name
                // contains "_style" (case-sensitive). These are layout input and are not written
                // as data.
                if (!dt.TableName.ToLower().Equals("_parameters") && dt.TableName.IndexOf("_style") == -1)
                {              
                    // Each write returns one more than its last used row, so adding it leaves one
                    // empty row between blocks. For example, a parameters block of 3 rows returns
                    // 4, and the next table's header goes to row 5.
                    i += this.WriteDataTable(dt, GetStyleTable(dataTables, dt.TableName), 1, i, this.ResultFormat);
                }
            }

            this.ExportToDataStream();
        }

        public void WriteDataTablesMultiPage(DataSet dataTables)
        {
            
            //Parameters and styling tables don't cound

            _xlsFile.NewFile(GetNormalTablesCount(dataTables) + 1);//1 page for parameters + 1 page forevery table
            _xlsFile.ActiveFileName = "MDA";
            // Gives every sheet a numeric name; WriteDataTable later renames each sheet it writes
            // to "Sheet" plus its index.
            RenameSheets();
            int activeSheet = 1;
            // Write the layout for the parameters instead of a normal table outportut
            this.WriteParameters(dataTables, activeSheet++, 0);
            foreach (DataTable dt in dataTables.Tables)
            {
                if (!dt.TableName.ToLower().Equals("_parameters") && dt.TableName.IndexOf("_style") == -1)
                {
                   

                    // Offset 0 because each table has its own sheet. This filter must match
                    // GetNormalTablesCount, or the sheet index would run past the sheets created.
                    this.WriteDataTable(dt, GetStyleTable(dataTables, dt.TableName), activeSheet++, 0, this.ResultFormat);
                }
            }

            // Makes sheet 1 the active sheet again before rendering.
            this._xlsFile.ActiveSheet = 1;
            this.ExportToDataStream();
        }

        public int GetNormalTablesCount(DataSet dsSource)
        {
            // Uses the same name filter as the write loops, which is what keeps the created sheet
            // count equal to the sheets written.
            int count = 0;

            foreach (DataTable dt in dsSource.Tables)
            {
                if (!dt.TableName.ToLower().Equals("_parameters") && dt.TableName.IndexOf("_style") == -1)
                {

                    count++;
                }
            }
            return count;
        }

       private DataTable GetStyleTable(DataSet dsSource, string TableName)
       {
           DataTable dtStyle = null;
           // A style table belongs to a data table through the name "<table>_style". It is null
           // when none exists, and null selects the plain key/value layout. Only the key/value
           // layout reads it; TableResult ignores it.
           if (dsSource.Tables.Contains(TableName + "_style"))
               dtStyle = dsSource.Tables[TableName + "_style"];
           return dtStyle;
       }

        /// <summary>
        /// Writes Document-Parameters and returns offset
        /// </summary>
        /// <param name="dataSet">dataset containing parameter data</param>
        /// <param name="ActiveSheet">ActiveWorkseet</param>
        /// <param name="offset">offset of Parameters </param>
        /// <returns>offset for new content</returns>
        public int WriteParameters(DataSet dataSet, int ActiveSheet, int offset)
        {
            // A null DataSet writes nothing and returns the offset unchanged.
            if (dataSet == null) return offset;
            // search for parameter tables

            foreach (DataTable dt in dataSet.Tables)
            {
                if (dt.TableName.ToLower().Equals("_parameters"))
                {
                    // Only the first table named "_parameters" (any letter case) is written, as
                    // key/value without a format table. The returned row count excludes offset, so
                    // it is the next free row only when offset is 0, as in both callers here.
                    return this.WriteDataTable(dt, null, ActiveSheet, offset, ResultFormat.KeyValueResult);
                }
            }
            return offset;
        }

        /// <summary>
        /// will create a excel sheet from a DataTable
        /// </summary>
        /// <param name="dataTableData">a DataTable with the resultdata of the report query</param>
        /// <param name="dataTableFormatInfo">a DataTable with the printformat-info of the report query</param>
        /// <param name="ActiveSheet">eexcel-Worksheet to use</param>
        /// <param name="offset">the line-offset used for the result data</param>
        /// <param name="resultFormat"></param>
        /// <returns>an integer: the number of data lines + writen lines</returns>
        internal int WriteDataTable(DataTable dataTableData, DataTable dataTableFormatInfo, int ActiveSheet, int offset, Veldabex.BizObjects.BOReports.ResultFormat resultFormat)
        {

            bool includeHeaders = true;         
            // A present "IncludeHeaders" extended property must hold a bool, or the cast throws;
            // without the property, headers are written.
            if (dataTableData.ExtendedProperties.ContainsKey("IncludeHeaders"))
                includeHeaders = (bool)dataTableData.ExtendedProperties["IncludeHeaders"];
 
            return WriteDataTable(dataTableData, dataTableFormatInfo, ActiveSheet, offset, resultFormat, includeHeaders);
        }//method

        internal int WriteDataTable(DataTable dataTableData, DataTable dataTableFormatInfo, int ActiveSheet, int offset, Veldabex.BizObjects.BOReports.ResultFormat resultFormat, bool includeHeaders)
        {
            // Stays 0; it exists only for the header test against exportColumnNamesPosition.
            int startRow = 0;
            // iRow counts rows relative to offset and is returned; after writing, it points one
            // past the last used row.
            int iRow = 1;// first Row of Excelworksheet
            int iCol = 1;// first Column of Excelworksheet

            this._xlsFile.ActiveSheet = ActiveSheet;
            // Renames the sheet after its index, replacing the numeric name RenameSheets gave it.
            this._xlsFile.SheetName = string.Format("Sheet{0}", ActiveSheet.ToString());
            try
            {
                switch (resultFormat)
                {
                    case Veldabex.BizObjects.BOReports.ResultFormat.Undefined:
                    case Veldabex.BizObjects.BOReports.ResultFormat.NoResult:
                        // Uses one row, so the method returns 2.
                        this._xlsFile.SetCellValue(1+offset, 1, "Report defines that no result is returned!");
                        iRow++;
                        break;
                    case Veldabex.BizObjects.BOReports.ResultFormat.KeyValueResult:
                        DataRow row = null;
                        // Key/value layouts read only the first data row; later rows are ignored.
                        if (dataTableData.Rows.Count > 0)
                        {
                            row = dataTableData.Rows[0];
                        }
                        // no formatinfo, display keys and the columnvalues
                        if (dataTableFormatInfo == null)
                        {
                            // Without a style table, each column becomes one row, with "caption:"
                            // in column 1 and the typed value in column 2. For example, 3 columns
                            // fill rows 1 to 3 and return 4. An empty caption falls back to the
                            // column name.
                            int i = 0;
                            foreach (DataColumn col in dataTableData.Columns)
                            {
                                string caption = col.Caption == string.Empty ? col.ColumnName : col.Caption;
                                this._xlsFile.SetCellValue(offset + iRow, iCol, string.Format("{0}:", caption));
                                if (row != null)
                                {
                                    this.SetTypedField(_xlsFile, offset + iRow, iCol + 1, row[i]);
                                }
                                else
                                {
                                    this._xlsFile.SetCellValue(offset + iRow, iCol + 1, "No result returned from DB!");
                                }
                                iRow++;
                                i++;
                            }
                        }
                        else //if formt info > display format string
                        {
                    
                            // Placeholder values: key_N maps to column N's name and value_N to its
                            // value in the first row. DBNull, or a missing row, becomes an empty
                            // string.
                            Dictionary<string, object> replacements = new Dictionary<string, object>();

                            for (int i = 0; i < dataTableData.Columns.Count; i++)
                            {
                                replacements.Add(string.Format("key_{0}", i), dataTableData.Columns[i].ColumnName);
                                object value = row != null ? row[i] : DBNull.Value;
                                if (DBNull.Value.Equals(value))
                                    value = string.Empty;
                                replacements.Add(string.Format("value_{0}", i), value);
                            }
                            // Row 0 of the style table is skipped; each later row produces one
                            // sheet row.
                            for (int iFormatRow = 1; iFormatRow < dataTableFormatInfo.Rows.Count; iFormatRow++)
                            {
                                DataRow formatRow = dataTableFormatInfo.Rows[iFormatRow];
                                int formatCol = 1;
                                // Column 0 is skipped and the rest is read as pairs from column 1,
                                // with the template in the second column of each pair; the formula
                                // drops an unpaired last column. For example, 6 columns give a
                                // limit of 5, so pairs (1,2) and (3,4) are read and column 5 is
                                // ignored.
                                int maxFormatCol = ((dataTableFormatInfo.Columns.Count - 1) / 2) * 2 + 1;
                                int resultColToWrite = iCol;

                                while (formatCol < maxFormatCol)
                                {
                                    string caption = formatRow[formatCol].ToString().Trim();
                                    string val = formatRow[formatCol + 1].ToString();
                                    formatCol = formatCol + 2;
                                    // An empty template is skipped without taking a sheet column,
                                    // so the following templates shift one column to the left.
                                    if (val == "")
                                        continue;

                                    // A non-breaking-space entity becomes an empty cell that still
                                    // takes a column.
                                    if (val == null || val.Equals("&nbsp;") || val.Equals("&nbsp"))
                                        val = "";

                                    object rsVal = null;

                                    int i = 0;
                                    // Scanner state: bracketCount is 1 while a placeholder is
                                    // open, and bracketPos holds the index of its opening brace.
                                    int bracketCount = 0;
                                    int bracketPos = -1;
                                    while (i < val.Length)
                                    {
                                        char c = val[i];
                                        switch (c)
                                        {
                                            case '{':
                                                {
                                                    if (bracketCount == 0)
                                                    {
                                                        bracketPos = i;
                                                        bracketCount = 1;
                                                    }

                                                    else if (bracketPos + 1 == i)
                                                    {
                                                        val = val.Remove(i, 1);
                                                        bracketCount = 0;
                                                        i--;
                                                    }
                                                    break;
                                                }
                                            case '}':
                                                {
                                                    if (bracketCount > 0)
                                                    {
                                                        bracketCount--;
                                                        // Requires at least one character between the
                                                        // braces, so "{}" stays as text.
                                                        if (bracketCount == 0 && i - bracketPos > 1)
                                                        {
                                                            // Keys are lowercased, so "{Value_0}" matches
                                                            // value_0; unknown keys stay in the text unchanged.
                                                            string key = val.Substring(bracketPos + 1, i - bracketPos - 1).ToLower();
                                                            if (replacements.ContainsKey(key))
                                                            {
                                                                // When the placeholder is the entire template, the
                                                                // raw value is kept, so the cell gets a typed number
                                                                // or date instead of text.
                                                                if (bracketPos == 0 && i + 1 == val.Length)
                                                                    rsVal = replacements[key];
                                                                string replacement = replacements[key].ToString();
                                                                val = (bracketPos > 0 ? val.Substring(0, bracketPos) : "") + replacement + (i + 1 < val.Length ? val.Substring(i + 1) : "");
                                                                // Moves i to the last inserted character, so
                                                                // scanning resumes after the replacement and never
                                                                // re-parses inserted values. For example, "Total:
                                                                // {value_2} EUR" with value_2 = 15 becomes "Total:
                                                                // 15 EUR".
                                                                i = bracketPos + replacement.Length - 1;
                                                            }
                                                        }
                                                    }
                                                    break;
                                                }

                                        }//switch

                                        i++;
                                    }//while
                                    if (rsVal != null)
                                        SetTypedField(this._xlsFile, offset + iRow, resultColToWrite, rsVal);
                                    else
                                        this._xlsFile.SetCellValue(offset + iRow, resultColToWrite, val);
                                    // Each written template takes the next column, starting at
                                    // column 1.
                                    resultColToWrite++;
                                }//while
                                iRow++;
                            }
                        }
                        break;
                    case Veldabex.BizObjects.BOReports.ResultFormat.TableResult:

            
                        int formatNormal = 0;
                        int formatNiceRows = 0;
                        //Default nicformat if not given from report
                        bool nicFormat = this._niceFormat;
                        // A table-level "NiceFormat" bool overrides the handler default for
                        // borders and autofit; a non-bool value makes the cast throw.
                        if (dataTableData.ExtendedProperties.ContainsKey("NiceFormat"))
                            nicFormat = (bool)dataTableData.ExtendedProperties["NiceFormat"];
                        
                        if (nicFormat)
                        {
                            // Builds two formats from the workbook default: medium black borders,
                            // centered and wrapped for headers (formatNormal), and thin black
                            // borders, vertically centered and wrapped for data (formatNiceRows).
                            // AddFormat returns the index that SetCellFormat uses; without nice
                            // formatting both indexes stay 0.
                            TFlxBorders b1 = new TFlxBorders();
                            b1.SetAllBorders(TFlxBorderStyle.Medium, TExcelColor.FromArgb(0, 0, 0));
                            TFlxBorders b2 = new TFlxBorders();
                            b2.SetAllBorders(TFlxBorderStyle.Thin, TExcelColor.FromArgb(0, 0, 0));
                            TFlxFormat fmt2 = (TFlxFormat)_xlsFile.GetDefaultFormat.Clone();
                            
                            TFlxFormat fmt3 = (TFlxFormat)_xlsFile.GetDefaultFormat.Clone();
                            fmt2.Borders = b1;
                            fmt3.Borders = b2;
                            fmt2.HAlignment = THFlxAlignment.center;
                            fmt2.VAlignment = TVFlxAlignment.center;
                            fmt2.WrapText = true;
                            fmt3.VAlignment = TVFlxAlignment.center;
                            fmt3.WrapText = true;
                            formatNormal= _xlsFile.AddFormat(fmt2);
                            formatNiceRows = _xlsFile.AddFormat(fmt3);
                           
                        }

                        // Headers are written only when requested, and only while the shared
                        // static position is 0.
                        if (includeHeaders && exportColumnNamesPosition == startRow)
                        {
                           bool isListEmpty=true;
                            foreach (DataColumn col in dataTableData.Columns)
                            {
                                // isListEmpty stays true only if every column's Caption is null or
                                // empty. In that case iRow is not advanced past the header row, so
                                // the first data row is written on the header's row.
                                isListEmpty  &= string.IsNullOrEmpty(col.Caption);
                                string caption = col.Caption == string.Empty ? col.ColumnName : col.Caption;
                                this._xlsFile.SetCellValue(1+offset, iCol, caption);
                                // Tested on the handler field rather than the table's nicFormat.
                                // With the handler flag on and the table's flag off, the header
                                // gets format index 0.
                                if (_niceFormat) //only used for PDF export
                                {
                                    this._xlsFile.SetCellFormat(1 + offset, iCol, formatNormal);
                                    //Nice colwidth for PDF export only
                                    this._xlsFile.SetColWidth(iCol, (int)(ExcelMetrics.ColMult(this._xlsFile) * ColumnWidth));
                                }
                                iCol++;

                            }
                            if (nicFormat)
                            {
                                // The header row autofit uses a larger factor (1.8) than data rows
                                // (1.5).
                                this._xlsFile.AutofitRow(1 + offset, false, 1.8f);
                            }
                            //dont start with empty row if result set is given without extended caption property from the report
                            if(!isListEmpty) 
                                iRow++;
                        }

                        // Each data row starts again at column 1, independent of iCol, which the
                        // header loop advanced.
                        foreach (DataRow dataRow in dataTableData.Rows)
                        {
                            int iCell = 1; 
                            foreach (DataColumn col in dataTableData.Columns)
                            {

                                    if (nicFormat)
                                    {
                                        // The border format must be set before SetTypedField,
                                        // which starts from the cell's current format when adding
                                        // the number format, so borders and wrapping are kept.
                                        this._xlsFile.SetCellFormat(iRow+offset, iCell, formatNiceRows);
                                    }
                                    SetTypedField(this._xlsFile, iRow +offset, iCell, dataRow, col.ColumnName);
                                    iCell++;
                            }

                            if (nicFormat)
                            {
                                this._xlsFile.AutofitRow(iRow+offset, false, 1.5f);
                            }
                            iRow++;
                        }

                        break;
                }//switch
            }
            catch (Exception err)
            {
                throw err;
            }
            // For example, a header and 2 data rows at offset 0 fill rows 1 to 3 and return 4.
            return iRow;
        }//method

        /// <summary>
        /// Creates a HTTP-Stream-Response to the client
        /// </summary>
        /// <param name="context">current context</param>
        public void RenderStreamToResponse (HttpContext context)
        {
            // clear the HTTP response
            context.Response.Clear();
            // Drops any headers, content and cookies set earlier in the request, so the response
            // carries only the file.
            context.Response.ClearContent();
            context.Response.ClearHeaders();
            context.Response.Cookies.Clear();

            // set the caching allowences
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Private);
            context.Response.CacheControl = "private";

            // Only sets the response charset; the PDF bytes are written as they are.
            context.Response.ContentEncoding = _encoding;

            // write the properties in the HTTP header                    
            context.Response.AppendHeader("Content-Length", _dataStream.Length.ToString());
            context.Response.AppendHeader("Pragma", "cache");
            context.Response.AppendHeader("Expires", "60");
            context.Response.ContentType = _contentType;
            context.Response.AppendHeader(
                "Content-Disposition",
               "attachment; filename=\"" + _fileName +
               "\"; size=" + _dataStream.Length.ToString() +
               "; creation-date=" + System.DateTime.Now.ToString() + "; "
            );

            // Write content to the Response-Stream
            _dataStream.WriteTo(context.Response.OutputStream);

            // flush and close the HTTP response          
            context.Response.Flush();
            // In ASP.NET, Response.End ends the request by aborting the current thread, so code
            // after this call in the caller does not run.
            context.Response.End();

        }//method

        #endregion //Public methods

        /// <summary>
        /// will set a cell in the excel-sheet: nice layout nice formatting :-)
        /// </summary>
        /// <param name="file">the XlsFile-Object to handle</param>
        /// <param name="rowID"></param>
        /// <param name="colID"></param>
        /// <param name="row">a DataRow w/ the data given from the Platform</param>
        /// <param name="fieldName">the columnname of the field that will be written to the sheet</param>
        internal void SetTypedField(XlsFile file, int rowID, int colID, DataRow row, string fieldName)
        {
            // Looks the value up by column name and passes it to the typed overload.
            SetTypedField(file, rowID, colID, row[fieldName]);
        }
        internal void SetTypedField(XlsFile file, int rowID, int colID, object val)
        {
            // Starts from the cell's current format, so borders set by the caller are kept and
            // only the number format changes.
            TFlxFormat format = file.GetFormat(file.GetCellFormat(rowID,colID));
            int formatID = 0;
            // DateTime values show as day.month.year. Float, double and decimal show two decimals
            // (3.14159 displays as 3.14 while the cell keeps the full value), and integer types
            // show no decimals.
            if (val is DateTime)
            {
                format.Format = "dd.MM.yyyy";
                formatID = file.AddFormat(format);
            }
            else if (val is double || val is float || val is decimal)
            {
                format.Format = "0.00";
                formatID = file.AddFormat(format);
            }
            else if (val is int || val is long || val is short || val is byte)
            {
               
                format.Format = "0";
                formatID = file.AddFormat(format);
            }


            else
            {
                // Every other value, including bool and string, is written as text; DBNull becomes
                // an empty string.
                val = val.ToString();
                formatID = file.AddFormat(format);

            }
            file.SetCellValue(rowID, colID, val, formatID);
        }
        internal void RenameSheets()
        {
            // FlexCel numbers sheets from 1. Each sheet is named after its index, and sheet 1 is
            // made active again afterwards.
            for (int n = 1; n <= _xlsFile.SheetCount; n++)
            {
                _xlsFile.ActiveSheet = n;
                _xlsFile.SheetName = n.ToString();
            }
            _xlsFile.ActiveSheet = 1;
        }

        /// <summary>
        /// Writes the current Stream to DB and returns FileID. (Associated File is automaticaly deleted if this object is destroyed)
        /// </summary>
        /// <returns></returns>
        public Guid GetFileID(Guid mandator_id, int user_id)
        {

            Guid retVal = Guid.Empty;
            // Without a stream nothing is uploaded and Guid.Empty is returned.
            if (this._dataStream != null)
            {
                // Uploads the whole buffer as a temporary file, using the handler's file name for
                // both name arguments.
                retVal = BOFiles.UploadNewFile(mandator_id, this._fileName, this._fileName, "Exported File",this._contentType, BOFiles.FileClasses.Temporary, this._dataStream.ToArray(), null, user_id);
                // The stream is closed and dropped after upload, so a second call returns
                // Guid.Empty and later rendering has no data.
                _dataStream.Close();
                _dataStream.Dispose();
                _dataStream = null;
            }
            return retVal;
        }
    }
}
