/*
 * Builds PDF output for reports through the AbcPdf wrapper and delivers it over HTTP or to disk.
 * LoadData walks a DataSet or DataTable and adds text to AbcPdf.PdfDoc, either as key/value lines
 * or as a fixed-width table depending on ResultFormat, which must therefore be set before loading.
 * The MemoryStream passed to LoadData is only stored at that point. The document bytes reach it
 * when RenderStreamToResponse saves PdfDoc into it and sends it with download headers; SaveToFile
 * writes them to a path instead. Both clear the document after saving.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using Veldabex.ConfigurationSections;
using Veldabex.BizObjects;
using BO = Veldabex.BizObjects;
using static Veldabex.BizObjects.BOReports;
using log4net;

namespace Veldabex.Export
{
  public class PDFFileHandler : IFileHandler
  {
    static readonly ILog log = LogManager.GetLogger(typeof(PDFFileHandler));
    private Veldabex.Export.Helper.ExportFormat _exportFormat;
    string _contentType;
    private long _fileSize;
    private MemoryStream _dataStream;
    private Encoding _encoding;
    private string _fileName;
    private ResultFormat _resultFormat;
    /// <summary>
    /// All writing methods add to this instance's PdfDoc, so text accumulates across LoadData,
    /// Write and WriteHTML calls until a save clears it.
    /// </summary>
    private AbcPdf _abcPdf = new AbcPdf();
    internal int exportColumnNamesPosition = 0;
    /// <summary>
    /// Placed between table columns and between a key and its value.
    /// </summary>
    private const string SEPARATOR = " | ";
    #region Properties
    public Veldabex.Export.Helper.ExportFormat ExportFormat
    {
      get
      {
        return _exportFormat;
      }
    }

    public string ContentType
    {
      get
      {
        return _contentType;
      }
    }

    public long FileSize
    {
      get
      {
        return _fileSize;
      }
    }

    public MemoryStream DataStream
    {
      get
      {
        return _dataStream;
      }
    }

    public Encoding Encoding
    {
      get
      {
        return _encoding;
      }
      set
      {
        _encoding = value;
      }
    }
    public bool Landscape
    {
      get
      {
        return AbcPdf.Landscape;
      }
      set
      {
        // Assigns only when the value actually changes.
        if (AbcPdf.Landscape != value)
        {
          AbcPdf.Landscape = value;
        }
      }
    }

    public string FileName
    {
      get
      {
        return _fileName;
      }
      set
      {
        _fileName = value;
      }
    }

    /// <summary>
    /// Always reports false, and assignments are ignored.
    /// </summary>
    public bool MultiPage
    {
      get
      {
        return false;
      }
      set
      { }
    }

    public ResultFormat ResultFormat
    {
      get
      {
        return _resultFormat;
      }
      set
      {
        _resultFormat = value;
      }
    }

    public bool Available
    {
      get
      {
        return AbcPdf.Available;
      }
    }

    public AbcPdf AbcPdf
    {
      get
      {
        return _abcPdf;
      }
    }
    #endregion Properties

    #region constructor
    public PDFFileHandler()
    {
      _exportFormat = Export.Helper.ExportFormat.PDF;
      _contentType = "application/pdf";
      // Each handler gets a new GUID-based name ending in .pdf unless FileName is set.
      _fileName = Guid.NewGuid().ToString() + ".pdf";
      _resultFormat = ResultFormat.TableResult;
      // Read from the same configuration entry the factory uses. In this class it only sets the
      // response's ContentEncoding.
      string encodingString = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
      _encoding = Encoding.GetEncoding(encodingString);
    }
    /// <summary>
    /// Loading in the constructor uses the default TableResult layout. For another layout, use the
    /// parameterless constructor, set ResultFormat, then call LoadData.
    /// </summary>
    public PDFFileHandler(DataSet dataSet)
      : this()
    {
      LoadData(dataSet, new MemoryStream());
    }
    public PDFFileHandler(DataTable dataTable)
      : this()
    {
      LoadData(dataTable, new MemoryStream());
    }
    #endregion constructor

    public void LoadData(DataSet dataSource)
    {
      LoadData(dataSource, new MemoryStream());
    }
    public void LoadData(DataTable dataTable)
    {
      LoadData(dataTable, new MemoryStream());
    }
    public void LoadData(DataSet dataSource, MemoryStream outputStream)
    {

      if (dataSource == null)
      {
        throw new ArgumentNullException("DataSource DataSet is null in LoadData");
      }
      // Kept for RenderStreamToResponse; nothing is written to the stream while loading.
      _dataStream = outputStream;
      WriteDataTables(dataSource);
    }
    public void LoadData(DataTable dataTable, MemoryStream outputStream)
    {
      if (dataTable == null)
      {
        throw new ArgumentNullException("DataSource dataTable is null in LoadData");
      }
      _dataStream = outputStream;
      WriteDataTable(dataTable);
    }

    private void WriteDataTable(DataTable dataTable)
    {
      WriteDataTable(dataTable, 0);
    }

    private void WriteDataTables(DataSet dataTables)
    {
      int i = 0;
      foreach (DataTable dataTable in dataTables.Tables)
      {
        // Skips tables named _parameters in any casing and tables whose name contains _style,
        // matched case-sensitively. The index counts only the tables that are written.
        if (!dataTable.TableName.ToLower().Equals("_parameters") && dataTable.TableName.IndexOf("_style") <= -1)
        {
          WriteDataTable(dataTable, i);
          i++;
        }
      }
    }

    private void WriteDataTable(DataTable dataTable, int tableIndex)
    {
      int count = 0;
      try{
      switch (ResultFormat)
      {
        // Produces a single message line instead of any data.
        case ResultFormat.Undefined:
        case ResultFormat.NoResult:
          {
            Write("Report defines that no result is returned!");
            break;
          }
        case ResultFormat.KeyValueResult:
          {
            // Uses only the first row: each column is written as its caption with a colon, the
            // separator and the value, or a fixed message when the table has no rows. Columns with
            // an empty caption use their column name.
            foreach (DataColumn dtColumn in dataTable.Columns)
            {
              DataRow dtValueRow = null;
              if (dataTable.Rows != null && dataTable.Rows.Count > 0)
              {
                dtValueRow = dataTable.Rows[0];
              }
              string columnCaption = dtColumn.Caption == string.Empty ? dtColumn.ColumnName : dtColumn.Caption;
              if (dtValueRow != null)
              {
                WriteKeyValuePair(string.Format("{0}:", columnCaption), dtValueRow[dtColumn.ColumnName].ToString());
              }
              else
              {
                WriteKeyValuePair(string.Format("{0}:", columnCaption), "No result returned from DB!");
              }
            }
            break;
          }
        case ResultFormat.TableResult:
          {
            // Courier is monospaced, so padding each cell to a fixed character count lines the
            // columns up.
            AbcPdf.PdfDoc.Font = AbcPdf.PdfDoc.AddFont("Courier");

            // collect the length of the values of each column here
            Hashtable maxLength = new Hashtable();
            // Each column's width starts at its caption length and grows to its longest cell text.
            // For example, caption Name (4) with values Al and Bertram gives width 7, so the
            // header is written as Name followed by three spaces.
            for (int i = dataTable.Columns.Count - 1; i >= 0; i--)
            {
              maxLength.Add(i,dataTable.Columns[i].Caption.Length);
            }
            for (int i = dataTable.Columns.Count - 1; i >= 0; i--)
            {
              foreach (DataRow dRow in dataTable.Rows)
              {
                maxLength[i] = Math.Max((int)maxLength[i], dRow[i].ToString().Length);
              }
            }

            bool isFirst = true;
            // writing headers
            foreach (DataColumn dtColumn in dataTable.Columns)
            {
              if (isFirst)
              {
                isFirst = false;
              }
              else
              {
                // The separator goes before every column except the first, so lines never start
                // with it.
                Write(SEPARATOR);
              }
              string columnCaption = dtColumn.Caption == string.Empty ? dtColumn.ColumnName : dtColumn.Caption;
                Write(columnCaption.PadRight((int)maxLength[dataTable.Columns.IndexOf(dtColumn)]));
            }
            WriteLine();
            // writing rows
            foreach (DataRow dDataRow in dataTable.Rows)
            {
              isFirst = true;
              foreach (DataColumn dtColumn in dataTable.Columns)
              {
                if (isFirst)
                {
                  isFirst = false;
                }
                else
                {
                  Write(SEPARATOR);
                }
                Write(Convert.ToString(dDataRow[dtColumn]).PadRight((int)maxLength[dataTable.Columns.IndexOf(dtColumn)]));
              }
              WriteLine();
              count++;
            }
            break;
          }
      }
      }catch (Exception ex)
      {
        // Any failure is rethrown wrapped, with the original exception as InnerException.
        throw new Exception("Exception in writing data-table ",ex);
      }
      // A blank line after each table separates consecutive tables of a DataSet.
      WriteLine();
    }
    public void WriteKeyValuePair(string key, string val)
    {
      AbcPdf.PdfDoc.AddText(key + SEPARATOR + val);
    }
    public void Write(string val)
    {
      // For example, "   " becomes "-  ". This also hits empty cells padded to a width, which
      // appear as a dash followed by spaces. An empty string and text with any non-blank character
      // pass through unchanged.
      if (string.IsNullOrEmpty(val.Trim()) && val.Length > 0)
      {
        val = '-' + val.Substring(1); //ABCpdf couldn't handle this...
      }
      AbcPdf.PdfDoc.AddText(val);
    }
    public void WriteLine(string val)
    {
      Write(val);
      WriteLine();
    }
    public void WriteLine()
    {
      AbcPdf.PdfDoc.AddText(Environment.NewLine);
    }
    public void WriteHTML(string val)
    {
      // HTML is added only when AbcPdf reports itself available; otherwise the call does nothing.
      if (Available)
      {
        AbcPdf.WriteHTML(val);
      }
    }
    public void WriteHTMLUrl(string url, HttpServerUtility server)
    {
      // Server.Execute runs the given URL inside the current request and captures its rendered
      // output, which is then added as HTML.
      StringWriter writer = new StringWriter();
      server.Execute(url, writer);
      WriteHTML(writer.GetStringBuilder().ToString());
      writer.Close();
      writer.Dispose();
    }
    public void RenderStreamToResponse(HttpContext context)
    {
      // A stream is created here when LoadData never ran, so a document built only through Write
      // or WriteHTML can still be rendered.
      if (_dataStream == null)
      {
        _dataStream = new MemoryStream();
      }
      // The document is saved into the stream before any headers, because Content-Length below is
      // taken from the stream length. It is cleared afterwards.
      AbcPdf.PdfDoc.Save(_dataStream);
      AbcPdf.PdfDoc.Clear();
      context.Response.Clear();
      context.Response.ClearContent();
      context.Response.ClearHeaders();
      context.Response.Cookies.Clear();
      context.Response.Cache.SetCacheability(HttpCacheability.Private);
      context.Response.CacheControl = "private";
      context.Response.ContentEncoding = _encoding;
      context.Response.AppendHeader("Content-Length", _dataStream.Length.ToString());
      context.Response.AppendHeader("Pragma", "cache");
      context.Response.AppendHeader("Expires", "60");
      context.Response.ContentType = _contentType;
      context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + _fileName + "\"; size=" + _dataStream.Length.ToString() + "; creation-date=" + DateTime.Now.ToString() + "; ");
      _dataStream.WriteTo(context.Response.OutputStream);
      // Unlike Helper.RenderStreamToResponse, the response is flushed but not ended, so the caller
      // decides whether the request continues.
      context.Response.Flush();
    }
    public string GetFileUrl(HttpContext context, AppUser appUser)
    {
      string requestPath = context.Request.ApplicationPath;
      // ApplicationPath is / at the site root and, for example, /app otherwise. Only the latter
      // gets a trailing slash, giving /app/.
      if (requestPath.Length > 1)
      {
        requestPath += "/";
      }
      return BOFiles.GetFileURL(requestPath, GetFileID(appUser).ToString(), _fileName, false);
    }
    public void Redirect(HttpContext context, Page page, AppUser appUser)
    {
      // The URL is escaped for a JavaScript string literal before being embedded in the
      // single-quoted window.open call.
      string script = "<script language='javascript'>" +
                          "window.open(" + "'" + WELRODOR.Utils.CommonHelper.EscapeJavascriptString(GetFileUrl(context, appUser)) + "'" +
                                      ", 'CustomPopUp', " +
                                      "'menubar=yes, resizable=yes, scrollbars=yes, status=yes, toolbar=yes')" +
                      "</script>";
      // Registered under the key PopupScript for this type, so registering again on the same page
      // adds the script only once.
      page.ClientScript.RegisterStartupScript(GetType(), "PopupScript", script);
    }
    public Nullable<Guid> GetFileID(AppUser appUser)
    {
      return AbcPdf.GetFileId(appUser, _fileName);
    }
    public bool SaveToFile(string fileName)
    {
      // Writes the file only when AbcPdf is available, but returns true either way.
      if (Available)
      {
        AbcPdf.PdfDoc.Save(fileName);
        AbcPdf.PdfDoc.Clear();
      }
      return true;
    }


  }
}
