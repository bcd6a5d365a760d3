/*
 * Holds one ABCpdf document that exports fill with HTML and finally store as a temporary PDF file
 * for a user. When the document can't be created, the failure is logged and Available stays false,
 * so callers check it before using the other members.
 */
using System;
using ABCpdf;
using Veldabex.BizObjects;
using log4net;

namespace Veldabex.Export
{
  // Wraps the ABCpdf document the PDF exports write to
  public class AbcPdf
  {
    static readonly ILog log = LogManager.GetLogger(typeof(AbcPdf));
    private Doc _pdfDoc;
    private bool _available;
    private bool _landscape;

    public AbcPdf()
    {
      try
      {
        _pdfDoc = new Doc();
        _available = true;
      }
      catch (Exception ex)
      {
        log.Error("ABCpdf is not available", ex);
        _available = false;
      }
    }

    public bool Available
    {
      get
      {
        return _available;
      }
    }

    public Doc PdfDoc
    {
      get
      {
        return _pdfDoc;
      }
    }

    public bool Landscape
    {
      get
      {
        return _landscape;
      }
      set
      {
        _landscape = value;
        // The rotation is written to the document's current page, 90 degrees for landscape and 0
        // otherwise.
        _pdfDoc.SetInfo(_pdfDoc.Page, "/Rotate", value ? "90" : "0");
      }
    }

    public void WriteHTML(string html)
    {
      _pdfDoc.AddImageHtml(html);
    }

    public Nullable<Guid> GetFileId(AppUser appUser, string fileName)
    {
      return BOFiles.UploadNewFile(appUser.MandantId, fileName, fileName, "Exported File", "application/pdf",
        BOFiles.FileClasses.Temporary, _pdfDoc.GetData(), null, appUser.UserId);
    }
  }
}
