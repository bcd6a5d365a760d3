/*
 * Lays out a question documentation print for a test session: a title page for each part, then one
 * block of rows per question arranged in several columns per page. The fields _columnIndex, _lines
 * and _currentTable track the current column. RenderQuestion estimates how many lines a block
 * takes, and NextColumn starts a new column or page when the block would not fit. A topic headline
 * is inserted whenever a question's topic differs from the previous question's. RenderTestSession
 * is the entry point; it sets _test, which the other methods use, and clears it at the end.
 */
using System.Text;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas
{
    public class PrintQuestionDocumentationRendering : PrintRendering
    {
        private PrintTestRendering _parent;
        private Test _test;
        private string _partTitle;
        /// <summary>
        /// _lines is the estimated number of lines already used in the current column. _columnIndex
        /// is the 1-based column on the current page, and 0 means no column has been opened yet.
        /// </summary>
        private int _lines;
        private int _columnIndex;
        /// <summary>
        /// _questionNr is a running number across all parts of a session, reset at the start of
        /// each session.
        /// </summary>
        private int _questionNr;
        private ParagraphTable _currentTable;
        /// <summary>
        /// _currentQuestionTopic is not reset between parts, so a part that continues the previous
        /// part's topic gets no new headline.
        /// </summary>
        private QuestionCategoryTopic _currentQuestionTopic;

        /// <summary >
        /// Gets language id from root node.
        /// </summary >
        private int LanguageId
        {
            get
            {
                return _parent.LanguageId;
            }
        }

        public PrintQuestionDocumentationRendering(PrintTestRendering parent) : base(parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// A null session or test renders nothing. With one part, partNr 0 is passed and the part
        /// title becomes RenderingTitle. With three parts, the parts get numbers 1, 2 and 3 through
        /// the pre-increment, and the progress messages show the same numbers because they use
        /// partNr + 1 before the increment.
        /// </summary>
        public void RenderTestSession(TestSession testSession, Test test, LongTermOperationFeedbackDelegate feedback)
        {
            if (testSession == null || test == null)
            {
                return;
            }

            _test = test;
            RenderingTitle = ResourceString("PrintQuestionDocumentation.Title");

            int partNr = 0;
            _questionNr = 0;

            foreach (TestSessionPart sPart in testSession.Parts)
            {
                StringBuilder oStringBuilder = new StringBuilder();

                oStringBuilder.Append(AppUser.ResourceString("Print.ProgressbarPrepare"));
                oStringBuilder.AppendFormat(" " + AppUser.ResourceString("PrintQuestionDocumentation.PartTitle"), (partNr + 1).ToString());
                oStringBuilder.AppendFormat(" " + AppUser.ResourceString("Print.PartNumbers"), testSession.Parts.Count.ToString());

                if (feedback != null)
                    feedback(this, false, 0, oStringBuilder.ToString(), null);

                RenderTestSessionPart(sPart, testSession.Parts.Count > 1 ? ++partNr : 0, feedback);
            }

            _test = null;
        }

        private void RenderTestSessionPart(TestSessionPart part, int partNr, LongTermOperationFeedbackDelegate feedback)
        {
            if (part == null)
            {
                return;
            }

            // The test title and part title go on a page of their own. Because _columnIndex is
            // reset to 0, the first printed question opens a new page through NextColumn.
            PageColumn p = AddPage().AddColumn(1);
            p.AddParagraph("H2", _test.TitleForLearners).CssClass = "QuestionDocumentationTitle";
            // _partTitle is kept in a field because NextColumn sets it as the header of every page
            // it starts.
            _partTitle = partNr > 0 ? string.Format(ResourceString("PrintQuestionDocumentation.PartTitle"), partNr) : RenderingTitle;
            p.AddParagraph("H3", _partTitle).CssClass = "QuestionDocumentationPartTitle";
            _columnIndex = 0;

            int progress = 0;

            foreach (TestSessionQuestion tsq in part.SessionQuestions)
            {
                // Questions locked for printing get no number and no rows, but they still count
                // toward progress. With 3 of 8 questions done, integer division reports 37.
                if (!tsq.Question.LockedForPrinting)
                {
                    RenderQuestion(tsq.Question, ++this._questionNr);
                }

                progress++;

                if (feedback != null)
                    feedback(this, false, 100 * progress / part.GetSessionQuestionsCount(), null, null);
            }

            // Blank rows fill the remaining columns of the last page. If nothing was printed,
            // _columnIndex is 0 and this loop starts a new page and fills every column of it.
            while (_columnIndex < _test.ColumnsPerPrintPage)
            {
                NextColumn();
                _currentTable.AddRow(null).AddColumn(null, null).AddParagraph("P", "&nbsp;");
            }
        }

        private void RenderQuestion(Question q, int questionNr)
        {
            bool topicChanged = false;

            if (q == null)
            {
                return;
            }

            Question question = _dataLayer.GetQuestion(q.Id, SerializeOptions.Default);

            QuestionCategoryTopic currentQuestionTopic = _parent.FindQuestionCategoryTopic(_dataLayer, question);

            if (currentQuestionTopic != null)
            {
                if (this._currentQuestionTopic == null || this._currentQuestionTopic.Id != currentQuestionTopic.Id)
                {
                    this._currentQuestionTopic = currentQuestionTopic;
                    topicChanged = true;
                }
            }

            QuestionCategoryLearningTarget questionLearningTarget = _parent.FindQuestionCategoryLearningTarget(question);

            string learningObjective = "";
            if (questionLearningTarget != null)
            {
                if (questionLearningTarget.Name != null)
                {
                    learningObjective = questionLearningTarget.Name.GetText(LanguageId);
                }
                else if (questionLearningTarget.ShortDescription != null)
                {
                    learningObjective = questionLearningTarget.ShortDescription.GetText(LanguageId);
                }
            }

            string solution = string.Empty;
            if (question.Solution != null && question.Solution.LayoutableElements.Count > 0)
            {
                solution = MultilingualText.GetAllTexts(question.Solution.LayoutableElements, LanguageId);
            }

            // The line estimate is length divided by LettersPerLine plus one. With 40 letters per
            // line, a 90-character objective gives 3 lines and an empty solution 0, so lines = 0 +
            // 1 + 3 + 2 = 6. A topic change adds 3 more.
            int linesLearningObjective = learningObjective.Length / PrintOptions.LettersPerLine + 1;
            int linesSolution = solution.Length / PrintOptions.LettersPerLine + (solution.Length == 0 ? 0 : 1);
            int lines = linesSolution + 1 + linesLearningObjective + 2;
            if (topicChanged)
            {
                lines += 3;
            }

            if (_columnIndex == 0 || lines > Options.MaxLinesInDocumentationColumn - _lines && lines <= Options.MaxLinesInDocumentationColumn)
            {
                NextColumn();
            }
            else if (topicChanged)
            {
                TableRow tr = _currentTable.AddRow("center");
                tr.CssClass = "QuestionDocumentationEmptyRow";
                RowColumn rc = tr.AddColumn(null, null);
                rc.CssClass = "QuestionDocumentationEmptyColumn";
                rc.AddParagraph("P", "&nbsp;");
                _lines++;
            }

            // The headline cell spans 3 to match the three-cell question row, and the 2 lines
            // added here plus the spacer row above make up the 3 extra lines reserved for a topic
            // change.
            if (topicChanged)
            {
                TableRow tr = _currentTable.AddRow("center");
                tr.CssClass = "QuestionDocumentationTopicRow";
                RowColumn rc = tr.AddColumn("left", null);
                rc.CssClass = "QuestionDocumentationTopicColumn";
                rc.ColSpan = "3";
                rc.AddParagraph("P", _currentQuestionTopic.Name.GetText(LanguageId)).CssClass = "QuestionDocumentationTopicHeadline";

                tr = _currentTable.AddRow(null);
                tr.CssClass = "QuestionDocumentationEmptyRow";
                rc = tr.AddColumn(null, null);
                rc.CssClass = "QuestionDocumentationEmptyColumn";
                rc.AddParagraph("P", "&nbsp;");

                _lines += 2;
            }

            RenderQuestionDocumentation(question, questionNr, learningObjective, solution);
            // Only the base block lines are added here; the topic rows were already counted as
            // they were added.
            _lines += linesSolution + 1 + linesLearningObjective + 2;

            if (_lines > Options.MaxLinesInDocumentationColumn)
            {
                NextColumn();
            }
        }

        /// <summary>
        /// Adds a three-cell row with the question number, number suffix and difficulty, then
        /// full-width rows for the learning objective and the solution caption. The solution row is
        /// added only when the text is non-empty, and a blank row closes the block. The difficulty
        /// text is looked up under the resource key plus the enum name.
        /// </summary>
        private void RenderQuestionDocumentation(Question q, int questionNr, string learningObjective, string solution)
        {
            TableRow tr = _currentTable.AddRow("center");

            RowColumn rc = tr.AddColumn("left", "30%");
            rc.CssClass = "QuestionDocumentationColumn";
            rc.AddParagraph("P", string.Format(ResourceString("PrintQuestionDocumentation.Question"), questionNr));

            rc = tr.AddColumn("left", "30%");
            rc.CssClass = "QuestionDocumentationColumn";
            rc.AddParagraph("P", q.NumberSuffix.ToString());

            rc = tr.AddColumn("left", "40%");
            rc.CssClass = "QuestionDocumentationColumn";
            rc.AddParagraph("P", ResourceString("PrintQuestionDocumentation.Difficulty." + q.Difficulty.ToString()));

            rc = _currentTable.AddRow("center").AddColumn("left", "100%");
            rc.CssClass = "QuestionDocumentationColumn";
            rc.ColSpan = "3";
            rc.AddParagraph("P", learningObjective);

            rc = _currentTable.AddRow("center").AddColumn("left", "100%");
            rc.CssClass = "QuestionDocumentationColumn";
            rc.ColSpan = "3";
            rc.AddParagraph("P", ResourceStringWithSeparator("PrintQuestionDocumentation.Solution"));

            if (solution != string.Empty)
            {
                rc = _currentTable.AddRow("center").AddColumn("left", "100%");
                rc.CssClass = "QuestionDocumentationColumn";
                rc.ColSpan = "3";
                rc.AddParagraph("P", solution);
            }

            rc = _currentTable.AddRow(null).AddColumn(null, null);
            rc.CssClass = "QuestionDocumentationColumn";
            rc.AddParagraph("P", "&nbsp;");
        }

        private void NextColumn()
        {
            // With 2 columns per page, index 0 opens a page and becomes 1, the next call stays on
            // that page at 2, and the call after that opens a new page at 1. Each new page gets
            // _partTitle as its header.
            if (_columnIndex <= 0 || _columnIndex >= _test.ColumnsPerPrintPage)
            {
                var page = AddPage();
				page.Header = _partTitle;

                _columnIndex = 0;
            }

            _columnIndex++;
            // Each new column starts with no lines used and gets a fresh full-width table, so
            // later rows go to the new column.
            _lines = 0;

            ColumnParagraph column = CurrentPage.AddColumn(_test.ColumnsPerPrintPage).AddParagraph("", "");

            _currentTable = column.AddTable("100%", "0", "0", "0");
            _currentTable.CssClass = "QuestionDocumentationTable";
        }
    }
}
