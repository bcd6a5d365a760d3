using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using Veldabex.BizObjects;

namespace Veldabex.Export
{
  // A handler that writes a DataSet or DataTable in one export format to its data stream
  public interface IFileHandler
  {
    Encoding Encoding { get; set; }
    MemoryStream DataStream { get; }
    string FileName { get; set; }
    string ContentType { get; }
    BOReports.ResultFormat ResultFormat { get; set; }
    void LoadData(DataSet DataSource, MemoryStream outputStream);
    void LoadData(DataTable DataSource, MemoryStream outputStream);
    void RenderStreamToResponse(HttpContext context);
  }
}
