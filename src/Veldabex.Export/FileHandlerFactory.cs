/*
 * Creates an IFileHandler for an export format, choosing the Excel, CSV or PDF handler and, in
 * most overloads, loading a DataSet or DataTable into it straight away. The overloads differ in
 * where the result format, multi-page flag and encoding come from: the caller, configuration, or
 * each handler's own defaults. XML and EXCEL_PDF have no case in any overload and yield null, so
 * callers must check the result.
 */
using System;
using System.Data;
using System.Text;
using System.IO;
using System.Web;
using Veldabex.BizObjects;
using static Veldabex.BizObjects.BOReports;
using FlexCel.XlsAdapter;
using System.Data.OleDb;
using FlexCel.Core;
using FlexCel.Report;

using Veldabex.ConfigurationSections;

namespace Veldabex.Export
{
  public class FileHandlerFactory
  {
    /// <summary>
    /// Encoding and ResultFormat are set before LoadData because loading writes the content
    /// immediately; the PDF handler, for example, picks its layout from ResultFormat while loading.
    /// Excel gets the result format and multi-page flag through its constructor but is not given
    /// the encoding.
    /// </summary>
    public static IFileHandler GetObject(
      Helper.ExportFormat format,
      DataSet dataSetSource,
      ResultFormat resultFormat,
      bool multiPage,
      Encoding encoding)
    {
      IFileHandler f = null;
      switch (format)
      {
        case Helper.ExportFormat.EXCEL:
          {
            f = new ExcelFileHandler(dataSetSource, resultFormat, multiPage);
            break;
          }
        case Helper.ExportFormat.CSV:
          {
            f = new CSVFileHandler();
            f.Encoding = encoding;
            f.ResultFormat = resultFormat;
            // Each handler gets its own fresh MemoryStream as output.
            f.LoadData(dataSetSource, new MemoryStream());
            break;
          }
        case Helper.ExportFormat.PDF:
          {
            f = new PDFFileHandler();
            f.Encoding = encoding;
            f.ResultFormat = resultFormat;
            f.LoadData(dataSetSource, new MemoryStream());
            break;
          }
      }
      return f;
    }
    public static IFileHandler GetObject(
      Helper.ExportFormat format,
      DataSet dataSetSource,
      ResultFormat resultFormat,
      bool multiPage)
    {
      // Uses the configured statistics export encoding name. An unknown name makes
      // Encoding.GetEncoding throw before any handler is created.
      Encoding encoding = Encoding.GetEncoding(VeldabexConfiguration.ImportExport.StatsExportEncoding.String);
      return GetObject(format, dataSetSource, resultFormat, multiPage, encoding);
    }
    /// <summary>
    /// Loads through the handler constructors, so each handler keeps its own default encoding and
    /// result format; for PDF these are the configured encoding and TableResult.
    /// </summary>
    public static IFileHandler GetObject(
      Helper.ExportFormat format,
      DataSet dataSetSource)
    {
      IFileHandler f = null;
      switch (format)
      {
        case Helper.ExportFormat.EXCEL:
          {
            f = new ExcelFileHandler(dataSetSource);
            break;
          }
        case Helper.ExportFormat.CSV:
          {
            f = new CSVFileHandler(dataSetSource);
            break;
          }
        case Helper.ExportFormat.PDF:
          {
            f = new PDFFileHandler(dataSetSource);
            break;
          }
      }
      return f;
    }
    public static IFileHandler GetObject(
      Helper.ExportFormat format,
      DataTable dataTableSource)
    {
      IFileHandler f = null;
      switch (format)
      {
        case Helper.ExportFormat.EXCEL:
          {
            f = new ExcelFileHandler(dataTableSource);
            break;
          }
        case Helper.ExportFormat.CSV:
          {
            f = new CSVFileHandler(dataTableSource);
            break;
          }
        case Helper.ExportFormat.PDF:
          {
            f = new PDFFileHandler(dataTableSource);
            break;
          }
      }
      return f;
    }
    public static IFileHandler GetObject(
      Helper.ExportFormat format,
      DataTable dataTableSource,
      Encoding encoding)
    {
      IFileHandler f = null;
      switch (format)
      {
        case Helper.ExportFormat.EXCEL:
          {
            f = new ExcelFileHandler();
            break;
          }
        case Helper.ExportFormat.CSV:
          {
            f = new CSVFileHandler();
            break;
          }
        case Helper.ExportFormat.PDF:
          {
            f = new PDFFileHandler();
            break;
          }
      }

      // Skips loading when the format produced no handler. Unlike the DataSet overload, the Excel
      // handler here is also loaded through LoadData after its encoding is set.
      if (f != null) {
        f.Encoding = encoding;
        f.LoadData(dataTableSource, new MemoryStream());
      }
      return f;
    }
    /// <summary>
    /// Returns an unloaded handler; the caller must set its options and call LoadData before
    /// rendering.
    /// </summary>
    public static IFileHandler GetObject(
      Helper.ExportFormat format)
    {
      IFileHandler f = null;
      switch (format)
      {
        case Helper.ExportFormat.EXCEL:
          {
            f = new ExcelFileHandler();
            break;
          }
        case Helper.ExportFormat.CSV:
          {
            f = new CSVFileHandler();
            break;
          }
        case Helper.ExportFormat.PDF:
          {
            f = new PDFFileHandler();
            break;
          }
      }
      return f;
    }
  }
}
