/*
 * Holds the export format and content disposition enums plus two static helpers. One turns a
 * format name into ExportFormat; the other streams a finished IFileHandler to the HTTP response as
 * a download.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Veldabex.Export
{
  public class Helper
  {
    [Obsolete(@"Because of circular reference issues between Export and BizObjects this enum is copied to Veldabex.Core.Enums.ExportFormat.  Please use that instead, this one will eventually be removed.")]
    public enum ExportFormat
    {
      EXCEL = 0,
      CSV = 1,
      PDF = 2,
      XML = 3,
      EXCEL_PDF = 4
    }
    public enum ContentDisposition
    {
      inline = 0,
      attachment = 1
    }
    public static ExportFormat ParseExportFormat(string exportFormat)
    {
      // Enum.IsDefined with a string matches exact member names only, case-sensitively. "CSV"
      // parses, while "csv" or the numeric text "1" throw.
      if (!Enum.IsDefined(typeof(ExportFormat), exportFormat))
      {
        throw new ArgumentOutOfRangeException(string.Format("{0} is not a valid ExportFormat name", exportFormat));
      }

      return (ExportFormat) Enum.Parse(typeof(ExportFormat), exportFormat);
    }
    public static void RenderStreamToResponse(
      HttpContext context,
      Page page,
      IFileHandler f)
    {
      context.Response.Clear();
      context.Response.ClearContent();
      context.Response.ClearHeaders();
      context.Response.Cookies.Clear();
      context.Response.Cache.SetCacheability(HttpCacheability.Private);
      context.Response.CacheControl = "private";
      context.Response.ContentEncoding = f.Encoding;
      // Content-Length and the size parameter both use the full stream length.
      // MemoryStream.WriteTo writes the whole buffer regardless of Position, so the two agree even
      // after the stream was read.
      context.Response.AppendHeader("Content-Length", f.DataStream.Length.ToString());
      context.Response.AppendHeader("Pragma", "cache");
      context.Response.AppendHeader("Expires", "60");
      context.Response.ContentType = f.ContentType;
      context.Response.AppendHeader("Content-Disposition", "attachment; filename=\""+ f.FileName + "\"; size=" + f.DataStream.Length.ToString() + "; creation-date=" + DateTime.Now.ToString() + "; ");
      f.DataStream.WriteTo(page.Response.OutputStream);
      context.Response.Buffer = false;
      context.Response.Flush();
      // Response.End stops processing of the rest of the request, so nothing the page renders
      // afterwards reaches the download.
      context.Response.End();
    }
  }
}
