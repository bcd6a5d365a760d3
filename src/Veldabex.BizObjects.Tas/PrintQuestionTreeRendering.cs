/*
 * Renders a mixed list of questions and question categories into one combined print document with
 * continuous page numbers. Each id has a two-character prefix. Ids starting with "Q" are questions
 * and all others are categories. For each item, a child renderer is created with this object as
 * parent, configured and rendered. Its first page number continues from the previous items, and
 * its pages are appended to this Root. Only after the loop is everything written to the writer,
 * with progress reported along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using WELRODOR.Utils;


namespace Veldabex.BizObjects.Tas
{
    public class PrintQuestionTreeRendering : PrintRendering
    {
        private PrintQuestionCategoryRendering _questionCategory = null;
        private PrintQuestionRendering _questionRendering = null;

        public PrintQuestionTreeRendering(DataLayer datalayer) : base(datalayer) { }

        public override void RenderObjectToWriter(List<String> ids, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            // Running page total. For example, if the first item has 2 pages, the second starts at
            // page 3.
            int pageCounter = 0;
            if (ids != null)
            {
                if (feedback != null) feedback(this, false, 0, AppUser.ResourceString("Print.ProgressbarPrepare"), null);

                int counter = 0;
                Options = options;
                foreach (string id in ids)
                {
                    counter++;
                    // Skips the two-character prefix; the remainder must parse as a Guid.
                    Guid guid = new Guid(id.Substring(2));
                    if (id.StartsWith("Q"))
                    {
                        Question q = _dataLayer.GetQuestion(guid, new SerializeOptions());

                        _questionRendering = new PrintQuestionRendering(this);
                        _questionRendering.AutoPageNumbers = true;
                        _questionRendering.AppUser = AppUser;
                        _questionRendering.Options = options;
                        _questionRendering.RenderQuestion(q);
                        // Set after rendering but before RenderToXML, once the child's page count
                        // is known.
                        _questionRendering.FirstPageNr = pageCounter + 1;
                        _questionRendering.RenderToXML(Root);
                        pageCounter += _questionRendering.Pages.Count;
                        // Progress is 100*counter/count with integer division; for example, item 1
                        // of 3 reports 33.
                        if (feedback != null) feedback(this, false, 100 * counter / ids.Count, AppUser.ResourceStringWithSeparator("Print.ProgressbarPrepareQuestion") + (q.Name != null ? q.Name.GetText(AppUser.LanguageId) : ""), null);
                    }
                    else
                    {
                        QuestionCategory qc = _dataLayer.GetSingleQuestionCategory(guid);

                        _questionCategory = new PrintQuestionCategoryRendering(this);
                        _questionCategory.AutoPageNumbers = true;
                        _questionCategory.AppUser = AppUser;
                        _questionCategory.Options = options;
                        _questionCategory.RenderQuestionCategory(qc);
                        _questionCategory.FirstPageNr = pageCounter + 1;
                        _questionCategory.RenderToXML(Root);
                        pageCounter += _questionCategory.Pages.Count;
                        if (feedback != null) feedback(this, false, 100 * counter / ids.Count, AppUser.ResourceStringWithSeparator("Print.ProgressbarPrepareQuestionCategory") + (qc.Name != null ? qc.Name.GetText(AppUser.LanguageId) : ""), null);
                    }
                }

                RenderToWriter(w);
                if (feedback != null) feedback(this, false, 100, null, HtmlCode.ToString());
            }
        }

        /// <summary>
        /// Uses the stored Ids, LanguageId, Options and Writer. It then sends a final completion
        /// callback, even when Ids was null and nothing was rendered.
        /// </summary>
        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            RenderObjectToWriter(Ids, LanguageId, Options, Writer, feedback);
            if (feedback != null) feedback(this, true, 100, null, HtmlCode.ToString());
        }
    }
}
