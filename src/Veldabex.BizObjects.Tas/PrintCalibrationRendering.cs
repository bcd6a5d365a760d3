/*
 * Builds a fixed calibration document of three pages, with one, two and three columns, in that
 * order. Every column gets the same sample table: a topic heading, a one-line text, a longer text
 * containing a BR tag, and a filler cell. Once all pages exist, the tree under Root is converted
 * by RenderToXML and then written to the writer. Run calls the same rendering with the instance's
 * own properties and then reports completion through the feedback delegate.
 */
#region Using Directives

using System.IO;

using Veldabex.BizObjects;
using Veldabex.BizObjects.Tas.DataLayers;

using WELRODOR.Utils;

#endregion

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Temp class to test all html rendering features
    /// </summary>
    public class PrintCalibrationRendering : PrintRendering
    {
        public PrintCalibrationRendering(DataLayer dataLayer) : base(dataLayer) { }

        /// <summary>
        /// The id, languageId, options and feedback arguments are not read, so the output depends
        /// only on the fixed sample content. All pages must be added before RenderToXML runs, and
        /// RenderToWriter comes last.
        /// </summary>
        public override void RenderObjectToWriter(
          string id, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            // TEST RENDER WITH ONE COLUMN
            this.RenderColumnsPage(1);
            // TEST RENDER WITH TWO COLUMNS
            this.RenderColumnsPage(2);
            // TEST RENDER WITH THREE COLUMNS
            this.RenderColumnsPage(3);

            RenderToXML(this.Root);

            RenderToWriter(w);
        }

        /// <summary>
        /// Method for ASPDOX, to be able to call the background rendering process
        /// asynchronously.
        /// </summary>
        /// <param name="feedback"></param>
        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            // Uses the instance's stored Id, LanguageId, Options and Writer instead of taking them
            // as parameters.
            this.RenderObjectToWriter(this.Id, this.LanguageId, this.Options, this.Writer, feedback);

            // Feedback may be null; when it is set, completion is reported as true at 100 percent,
            // along with the HtmlCode text.
            if (feedback != null)
            {
                feedback(this, true, 100, null, this.HtmlCode.ToString());
            }
        }

        protected void RenderColumnsPage(int columns)
        {
            DocumentPage page;

            page = this.AddPage();
            page.CssClass = "PrintDebug";
            // For example, columns = 2 gives "_____ 2 COLUMN PAGE HEADER _____".
            page.Header = "_____ " + columns.ToString() + " COLUMN PAGE HEADER _____";
            for (int i = 1; i <= columns; i++)
            {
                // Each column is created with the page's total column count, so a three-column
                // page calls AddColumn(3) three times, with i running from 1 to 3.
                this.RenderContext(page.AddColumn(columns), i);
            }
            page.Footer = "_____ " + columns.ToString() + " COLUMN PAGE FOOTER _____";
        }

        /// <summary>
        /// Just test some stuff.
        /// </summary>
        protected void RenderContext(PageColumn column, int columnNr)
        {
            ParagraphTable tableOuter;

            ColumnParagraph par;
            TableRow trow;
            RowColumn col;

            par = column.AddParagraph("", null);
            tableOuter = par.AddTable("100%", "1", "0", "0");
            // The height attribute is set separately because AddTable takes no height argument.
            tableOuter.Attributes["height"] = "100%";

            trow = tableOuter.AddRow("top");
            col = trow.AddColumn("left", "100%");
            col.AddParagraph("H4", "Topic").CssClass = "ExerciseBookletQuestionTopic";

            trow = tableOuter.AddRow("top");
            col = trow.AddColumn("left", "100%");
            col.AddParagraph("P", "This is some 1-line question text");

            trow = tableOuter.AddRow("top");
            col = trow.AddColumn("left", "100%");
            col.AddParagraph("P", "This is some ordinary question-text which requires somewhat more space so that it does not fit into one line.<br/>Furthermore it also contains some HTML-tags like BR.");

            // The last row passes null alignment and width and holds only a non-breaking space.
            trow = tableOuter.AddRow(null);
            col = trow.AddColumn(null, null);
            col.AddParagraph("", "&nbsp;");
        }
    }
}
