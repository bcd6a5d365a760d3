/*
 * Renders a print template, chosen by its code name, with an IDD print model into HTML. That HTML
 * is converted to a portrait PDF through PDFFileHandler. The PDF bytes are then uploaded as a
 * temporary file, and the new file id is returned.
 */
using System;
using System.Data;

using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


using Veldabex.BizObjects;
using Veldabex.ConfigurationSections;
using WELRODOR.Utils;

using WELRODOR.Data;
using log4net;
using System.Net.Mime;
using Veldabex;
using Veldabex.BizObjects.Model;
using Veldabex.BizObjects.Model.PrintModels;
using static Veldabex.BizObjects.BOPrintTemplates;
using static Veldabex.BizObjects.BOFiles;

namespace Veldabex.Export   
{
    public class GermanIddPdfExporter
    {
        //======================================================================//
        // CTORS                                                                //
        //======================================================================//

        public GermanIddPdfExporter()
        {
        }
        #region Public methods

        /// <summary>
        /// Saves the idd-Printmodel as a PDF-File, uploads it and returns its fileid
        /// </summary>
        /// <param name="savingUser"></param>
        /// <param name="iddPrintModelList"></param>
        /// <param name="templateCodeName"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public Guid SaveIddDocumentationToDbFile(AppUser savingUser, GermanIddPrintModel iddPrintModelList, string templateCodeName, string fileName )
        {
            PDFFileHandler pdfExport = new PDFFileHandler();
            // Portrait orientation has to be set before the HTML is written.
            pdfExport.Landscape=false;
            pdfExport.FileName = fileName;

            pdfExport.WriteHTML(BOPrintTemplates.RenderTemplate(savingUser, templateCodeName, iddPrintModelList));
            // The mandant id and the user id both come from savingUser. The file name is used for
            // both name arguments, and no description is given.
            Guid retVal = BOFiles.UploadNewFile(
                savingUser.MandantId, 
                fileName, fileName,
               null,
                pdfExport.ContentType,
                BOFiles.FileClasses.Temporary,
                pdfExport.AbcPdf.PdfDoc.GetData(),
               "", 
               savingUser.UserId);
            return retVal;
        }
        #endregion
    }
}
