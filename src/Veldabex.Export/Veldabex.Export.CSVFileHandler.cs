using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Text;

using Veldabex.BizObjects;
using static Veldabex.BizObjects.BOReports;
using WELRODOR.Data;
using WELRODOR.Utils;
using System.Text.RegularExpressions;
using Veldabex.ConfigurationSections;

namespace Veldabex.Export
{ 
	/// <summary>
	/// The CsvFileHandler class will handle the reading and writing of CsvFileHandler files
	/// </summary>
	internal class CSVFileHandler : IFileHandler
	{
		//======================================================================//
		// FIELDS                                                               //
		//======================================================================//

		#region field members

		private Helper.ExportFormat _exportFormat;
		private string _contentType;
		private long _fileSize;
		private MemoryStream _dataStream;
		private Encoding _encoding;
		private String _fileName;
        private Veldabex.BizObjects.BOReports.ResultFormat _resultFormat;
        internal int exportColumnNamesPosition = 0;
		private StreamWriter _writer;

		//const strings
		private const string CSV_SEPARATOR = ";";


		#endregion//fields

        //======================================================================//
        // PROPERTIES                                                           //
        //======================================================================//

        #region properties

        #region ExportFormat

        /// <summary>
		/// Returns the handlers format type
		/// </summary>
		public Helper.ExportFormat ExportFormat { get { return _exportFormat; } }
		#endregion

		#region ContentType

		/// <summary>
		/// Returns the contenttype of the data
		/// </summary>
		public string ContentType { get { return _contentType; }}
		#endregion

		#region FileSize

		/// <summary>
		/// Returns the (current) file size of the stream 
		/// </summary>
		public long FileSize { get{ return _fileSize; } }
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

		#region Encoding
		public System.Text.Encoding Encoding
		{
			get{ return _encoding; }
			set{ _encoding = value; }
		}


		#endregion//Encoding

		#region FileName
		public string FileName
		{
			get{ return _fileName; }
			set{ _fileName = value; }
		}
		#endregion//FileName

		#region MultiPage
		public bool MultiPage { get { return false; }  set{} }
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

		#region Writer
		public StreamWriter Writer
		{
			get { 
				// Created once, on first use, and bound to the stream and encoding set at that
				// moment. Later changes to DataStream or Encoding do not reach it.
				if(_writer == null)
				{
					// For encodings with a preamble, such as UTF-8, the writer emits it before the
					// first text when the stream is at position 0.
					_writer = new StreamWriter(_dataStream, _encoding);
				}
				return _writer;
			}
		}
		#endregion

        #region Available
        public bool Available
        {
            get { return true; }
        }
        #endregion
        #endregion//properties

        //======================================================================//
        // CTORS                                                                //
        //======================================================================//

        #region ctor / dtor
        /// <summary>
		/// Default contructor
		/// </summary>
		public CSVFileHandler()
		{
			_exportFormat = Helper.ExportFormat.EXCEL;
			_contentType = "text/csv";
			_fileName = System.Guid.NewGuid().ToString()+".csv";
            _resultFormat = ResultFormat.TableResult;
            String EncodingAlias = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
            
            // Encoding.GetEncoding throws for an unknown name, so a bad configuration value makes
            // every constructor fail.
            Encoding = System.Text.Encoding.GetEncoding(EncodingAlias);
		}//constructor

		/// <summary>
		/// Loads the data from a DataSet into the CSV stream
		/// </summary>
		/// <param name="DSSource"></param>
		public CSVFileHandler(DataSet DSSource) : this()
		{
			this.LoadData(DSSource, new MemoryStream());
		}//constructor

		/// <summary>
		/// Loads the data from a DataSet into the CSV stream
		/// </summary>
		/// <param name="DSSource"></param>
		/// <param name="resultFormat"></param>
		public CSVFileHandler(DataSet DSSource, Veldabex.BizObjects.BOReports.ResultFormat resultFormat) : this()
		{
			// Must be set before LoadData, which writes the tables at once in the current format.
			this.ResultFormat = resultFormat;
			this.LoadData(DSSource, new MemoryStream());
		}//constructor

		/// <summary>
		/// Loads the data from a DataTable using the default result format
		/// </summary>
		/// <param name="DSSource"></param>
		public CSVFileHandler(DataTable DSSource) : this()
		{
			this.LoadData(DSSource, new MemoryStream());
		}//constructor
		#endregion//ctor / dtor

		#region public Methods


		/// <summary>
		/// Loads the data from a DataSet into the CSV stream
		/// </summary>
		/// <param name="DataSource"></param>
		/// <param name="outputStream"></param>
		public void LoadData(DataSet DataSource, MemoryStream outputStream)
		{
			if (DataSource == null) 
				throw new ArgumentNullException("DataSource DataSet is null in LoadData");

			this._dataStream = outputStream;
			this.WriteDataTables(DataSource);
			// Read after WriteDataTables because each table ends with a Flush. Text still buffered
			// in the writer would not be counted.
			_fileSize = _dataStream.Length;
		}//method

		/// <summary>
		/// Method for loading a DataTable into the CSV stream
		/// </summary>
		/// <param name="DataSource">The datatable to load</param>
		/// <param name="outputStream">The stream to output the buffer to</param>
		public void LoadData(DataTable DataSource, MemoryStream outputStream)
		{
			if (DataSource == null)
				throw new ArgumentNullException("DataSource DataSet is null in LoadData");

			this._dataStream = outputStream;

			this.WriteDataTable(DataSource);

			_fileSize = _dataStream.Length;
		}//method

		/// <summary>
		/// Creates a HTTP-Stream-Response to the client
		/// </summary>
		/// <param name="context">current context</param>
		public void RenderStreamToResponse(HttpContext context)
		{
			// clear the HTTP response
			context.Response.Clear();
			context.Response.ClearContent();
			context.Response.ClearHeaders();
			context.Response.Cookies.Clear();

			// set the caching allowences
			context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Private);
			context.Response.CacheControl = "private";

			//format as CSV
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
			// Response.End aborts the request thread, so code after this call in the caller does
			// not run.
			context.Response.End();
		}//method

		/// <summary>
		/// Writes a stringline to the <seealso cref="Writer"/> StreamWriter Property.
		/// Decodes HTML entities.
		/// </summary>
		/// <param name="line"></param>
		public void WriteLine(string line)
		{
            // Decodes HTML entities but neither quotes the text nor flushes. The text stays
            // buffered until a later Flush.
            line = HtmlStringTools.HtmlDecode(line);
			Writer.WriteLine(line);
		}//method

		/// <summary>
		/// generates a line <seealso cref="WriteLine(string)"/> w/ a the given key: value pair
		/// </summary>
		/// <param name="key">the 'key' in key/value</param>
		/// <param name="val">the 'value' in key/value</param>
		public void WriteKeyValuePair(string key, string val)
		{
			Writer.WriteLine(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(key)) + CSV_SEPARATOR + EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(val)));
		}//method

		/// <summary>
		/// Writes a line of multiple string-columns
		/// </summary>
		/// <param name="columns">the columns objects to write</param>
		public void WriteLine(params string[] columns)
		{
			// A null or empty array writes an empty line through the single-string overload.
			if(columns == null || columns.Length == 0)
			{
				WriteLine("");
				return;
			}
		
			StringBuilder sb = new StringBuilder();
			string csvRow = null;
			foreach(string colval in columns)
			{
				sb.Append(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(colval))).Append(CSV_SEPARATOR);
			}

			csvRow = sb.ToString();
			// Drops the trailing one-character separator, so "a";"b"; becomes "a";"b".
			csvRow = csvRow.Substring(0,csvRow.Length-1);
			Writer.WriteLine(csvRow);
		}//method

		
		/// <summary>
		/// searches thru the HTMLTable in order to extract its TEXT
		/// </summary>
		/// <param name="table">the main table (html) to read from</param>
		public void WriteHtmlTable(HtmlTable table)
		{
			foreach(HtmlTableRow row in table.Rows)
			{
				this.WriteHtmlTableRow(row);
			} // EO foreach HtmlTableRow
		}//method

		/// <summary>
		/// writes a single line from a html-table w/ text from each cell
		/// </summary>
		/// <param name="row">the row in the table</param>
		public void WriteHtmlTableRow(HtmlTableRow row)
		{
			StringBuilder sb = new StringBuilder();
			string csvRow = null;
			int intendation = 0;
			string intendationString = null;
			string cell = null;
			//search for tables
			foreach(HtmlTableCell cell2 in row.Cells)
			{
				try
				{
					try
					{
						// InnerText throws when the cell holds child controls other than literals.
						// The fallback reads the first child container; any other case throws so
						// that the outer catch drops the cell.
						cell = cell2.InnerText;
					}
					catch
					{
						if(cell2.Controls[0] is HtmlContainerControl)
						{
							cell = ((HtmlContainerControl)cell2.Controls[0]).InnerText;
						}
						else
						{
							throw new Exception("forget this cell");
						}
					}
					
					//strip html tags
                    Regex r = new Regex("<[^>]*>");
                    if (r.Matches(cell).Count > 0)
                    {
                        // Text that contained tags gets a leading space before the tags are
                        // removed.
                        cell = " " + cell;
                    }
                    cell = r.Replace(cell, "");

					intendationString = cell2.Style["padding-left"];
					if(intendationString != null)
					{
						// Assumes a two-character unit such as "px". "16px" gives 16 / 8 = 2
						// spaces, placed before the quoted cell and outside the quotes. A value
						// that does not parse drops the whole cell.
						intendationString = intendationString.Substring(0,intendationString.Length-2);
						intendation = int.Parse(intendationString)/8;
						sb.Append(' ',intendation);
					}
					sb.Append(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(cell)));
					sb.Append(CSV_SEPARATOR);
				} 
				catch
				{

				}

			}
			//end of row
			csvRow = sb.ToString();
			// A row whose cells were all dropped still writes an empty line.
			if(csvRow.Length > 0)
			{
				csvRow = csvRow.Substring(0,csvRow.Length-1);
			}
			this.Writer.WriteLine(csvRow);
		}//method

		/// <summary>
		/// Writes a collection of DataTables as CSV to the <seealso cref="Writer"/> StreamWriter Property.
		/// </summary>
		/// <param name="dataTables">List of used DataTables.</param>
		public void WriteDataTables(DataSet dataTables)
		{
			int tableIndex = 0;
			foreach (DataTable dt in dataTables.Tables)
			{
				// Skips "_parameters" in any letter case and every table whose name contains
				// "_style". Only written tables advance the index.
				if (!dt.TableName.ToLower().Equals("_parameters") && dt.TableName.IndexOf("_style") == -1)
				{
					WriteDataTable(dt, tableIndex);
					tableIndex++;
				}
			}
		}//method

		/// <summary>
		/// Writes a DataTable as csv.
		/// </summary>
		/// <param name="dataTable"></param>
		public void WriteDataTable(DataTable dataTable)
		{
			WriteDataTable(dataTable, 0);
		}//method
		/// <summary>
		/// Write the data from the DataTable as CSV row
		/// </summary>
		/// <param name="dataTable">The DataTable to be converted to CSV</param>
		/// <remarks>First writes the column captions,
		/// then 
		/// iterates thru its results and arrange them.	
		/// </remarks>
		public void WriteDataTable(DataTable dataTable, int tableIndex)
		{
			int startRow = 0;
			try
			{
				switch (this.ResultFormat)
				{	
					case Veldabex.BizObjects.BOReports.ResultFormat.Undefined:
					case Veldabex.BizObjects.BOReports.ResultFormat.NoResult:
						this.WriteLine("Report defines that no result is returned!");
						break;
					case Veldabex.BizObjects.BOReports.ResultFormat.KeyValueResult:
						foreach (DataColumn col in dataTable.Columns)
						{
							DataRow firstRow= null;
							if(dataTable.Rows !=null && dataTable.Rows.Count>0)
							{
								firstRow = dataTable.Rows[0];
							}
							string caption = col.Caption == string.Empty ? col.ColumnName : col.Caption;
							if (firstRow != null)
							{
								// Only the first row is used, and further rows are ignored.
								this.WriteKeyValuePair(string.Format("{0}:", caption), firstRow[col.ColumnName].ToString());
							}
							else
							{
								this.WriteKeyValuePair(string.Format("{0}:", caption), "No result returned from DB!");
							}
						}
						break;
					case Veldabex.BizObjects.BOReports.ResultFormat.TableResult:

						//flag for csv
						bool first = true;

						// A table without rows still gets its header line.
						if (dataTable.Rows.Count<1)  //empty Table are not usefull
						{
							//write headlines
							foreach (DataColumn col in dataTable.Columns)
							{
								//put ';' in between
								if (first)
								{
									first = false;
								}
								else
								{
									this.Writer.Write(CSV_SEPARATOR);
								}
								string caption = col.Caption == string.Empty ? col.ColumnName : col.Caption;
								this.Writer.Write(EncloseWithDoubleQuotes(caption));
							}

							//line break, start fresh
							this.Writer.WriteLine();
						}
						else
						{
							foreach (DataRow row in dataTable.Rows)
							{
								//flag for csv
								bool firstheader = true;
								// The header goes before the data row whose zero-based index
								// equals exportColumnNamesPosition, so with 2, two data rows come
								// first. A position at or past the row count writes no header at
								// all. startRow restarts at 0 for each table.
								if (exportColumnNamesPosition == startRow)
								{

									//write headlines
									foreach (DataColumn col in dataTable.Columns)
									{
										//put ';' in between
										if (firstheader)
										{
											firstheader = false;
										}
										else
										{
											this.Writer.Write(CSV_SEPARATOR);
										}
										string caption = col.Caption == string.Empty ? col.ColumnName : col.Caption;
										this.Writer.Write(EncloseWithDoubleQuotes(caption));
									}

									//line break, start fresh
									this.Writer.WriteLine();
								}

								firstheader = true;
								//zellen schreiben
								foreach (DataColumn col in dataTable.Columns)
								{
									//put ';' in between
									if (firstheader)
									{
										firstheader = false;
									}
									else
									{
										this.Writer.Write(CSV_SEPARATOR);
									}

									// DBNull becomes "" and stays unquoted. Table cells are not
									// HTML-decoded, unlike text passed to the WriteLine overloads.
									this.Writer.Write(EncloseWithDoubleQuotes(Convert.ToString(row[col])));
								}

								this.Writer.WriteLine();
								startRow++;

							}
						
						
						}
						break;
				}//switch
			}
			catch (Exception exp)
			{
				// When an exception escapes, the Flush below is skipped, and text buffered for
				// this table stays in the writer.
				throw new Exception("Exception in writing data-table ", exp);
			}
			//since we are using an encoder, we would need to call writer.flush, or it wont be written completely to the stream. 
			this.Writer.Flush();
		}//method

		#endregion //public methods

		#region private methods
		/// <summary>
		/// some text needs to be enclosed w/ double quotes -> escapeChars are applied
		/// <p>"as long as there are double quotes, you have to mask them...."</p>
		/// </summary>
		/// <param name="s">the String to enhance</param>
		/// <returns>dq enclosed string</returns>
		private string EncloseWithDoubleQuotes(string s)
		{
			// Blank or whitespace-only values stay unquoted. Other values get their inner quotes
			// doubled, so say "hi" becomes "say ""hi""". A null value throws.
			if(s.Trim() != "")
			{
				s = "\"" + s.Replace("\"", "\"\"") + "\"";
			}
			return s;
		}//method 
		#endregion //private methods

	}
}
