/*
 * Builds aggregated views of feedback answers for a test. For each question a test would present,
 * it collects that question as answered in every feedback session of the test and renders one
 * table per question: choice questions get a count per option, and value, cloze and open questions
 * get one row per given answer. Results go either into an ASP.NET control tree or into a list of
 * CategoryQuestionResult objects. After rendering into a container, a two-pass width calculation
 * gives choice tables with identical option labels the same text-column width. The static helpers
 * cover labels, multiline text, Roman numerals, DataTable editing and distinct user counts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using static Veldabex.Export.Helper;

namespace Veldabex.BizObjects.Tas.Export
{
    /// <summary>
    /// Instance members read LanguageId and resource strings through the user set in the
    /// constructor, so an instance built with the parameterless constructor has no user for them.
    /// Its IExportable entry point is not supported.
    /// </summary>
    public class FeedbackEvaluation : global::Export.IExportable
    {
        /// <summary>
        /// Result for one test question in the data-returning RenderTestAgregated overload: an
        /// optional topic heading plus that question as stored in each matching feedback session.
        /// </summary>
        public class CategoryQuestionResult
        {
            public CategoryQuestionResult()
            {
                QuestionList = new List<Question>();
            }

            /// <summary>
            /// Roman numeral followed by a period, such as "III." for the third distinct topic. It
            /// stays null when the question's topic was already numbered earlier or could not be
            /// loaded.
            /// </summary>
            public string TopicLabelIndex { get; set; }

            public string TopicLabelText { get; set; }

            /// <summary>
            /// Created in the constructor and only appended to, so callers never see null, though
            /// it may be empty when no session holds the question.
            /// </summary>
            public List<Question> QuestionList { get; private set; }
        }

        private AppUser _appuser;

        private AppUser User
        {
            get { return _appuser; }
            set { _appuser = value; }
        }

        private int LanguageId { get { return User.LanguageId; } }

        private string ResourceString(string key) { return User.ResourceString(key); }

        public FeedbackEvaluation()
        {
        }

        public FeedbackEvaluation(AppUser user)
        {
            this.User = user;
        }

        /// <summary>
        /// Walks the test's parts, blocks and session questions in order. It adds a Roman-numbered
        /// topic heading the first time each topic appears, then adds an aggregated result table
        /// and a line break for every question, and finally aligns column widths across everything
        /// added to the container.
        /// </summary>
        public void RenderTestAgregated(Test t, DataTable feedbackSessions, Control container, DataLayerDb dl, bool hideValueAnswers)
        {
            // The Guid is quoted inside the DataTable filter expression, so only session rows
            // whose test_id equals this test are aggregated.
            DataRow[] sessions = feedbackSessions.Select(string.Format("test_id='{0}'", t.Id));
            List<Guid> topicsAlreadyRendered = new List<Guid>();
            // The list stays null unless the test considers excluded questions. Otherwise one list
            // instance is passed to every block's GetSessionQuestions call, so anything recorded
            // in it by one block is seen by later blocks.
            List<Guid> excludedQuestionsForTest = null;
            if (t.ConsiderExcludingQuestions)
                excludedQuestionsForTest = new List<Guid>();

            foreach (TestPart tp in t.TestParts)
                foreach (QuestionBlock qb in tp.QuestionBlocks)
                    foreach (TestSessionQuestion tsq in qb.GetSessionQuestions(excludedQuestionsForTest, dl, true, User.Mandator.Id, (TestSession.TestSessionMode)t.Mode, t.QuestionOrdering))
                    {
                        QuestionCategory topic = dl.GetQuestionCategory(tsq.TopicId, SerializeOptions.Default);
                        // A question whose topic is missing still gets its table but no heading.
                        // Numbering counts only distinct topics, so the third new topic is
                        // labelled "III. ".
                        if (topic != null && !topicsAlreadyRendered.Contains(topic.Id))
                        {
                            topicsAlreadyRendered.Add(topic.Id);
                            Label topicLabel = CreateLabel(NumberToRoman(topicsAlreadyRendered.Count) + ". ", true);
                            topicLabel.Text += topic.Name.GetText(LanguageId);
                            container.Controls.Add(topicLabel);
                        }
                        List<Question> questions = new List<Question>();
                        // Sessions that have no copy of this question, or whose copy has no
                        // Question, are skipped, so the list can be shorter than the session
                        // count.
                        foreach (DataRow sess in sessions)
                        {
                            Guid sessionId = CommonHelper.GetGuid(sess["id"]);
                            TestSessionQuestion ltsq = dl.GetTestSessionQuestion(sessionId, tsq.Question.Id, SerializeOptions.Default);
                            if (ltsq != null && ltsq.Question != null)
                                questions.Add(ltsq.Question);
                        }
                        // The test's own question defines the layout and the session copies supply
                        // the answers. Counts are always shown here.
                        container.Controls.Add(RenderQuestionResult(tsq.Question, questions, true, hideValueAnswers));
                        container.Controls.Add(new LiteralControl("<br>"));
                    }

            // Must run only after all tables are in the container, because widths are grouped
            // across the whole tree.
            CalculateColumnWidth(container);
        }

        /// <summary>
        /// Same traversal and session lookup as the control-based overload, but it returns one
        /// CategoryQuestionResult per question instead of building controls. The Roman index has no
        /// trailing space, and no width alignment is done.
        /// </summary>
        public List<CategoryQuestionResult> RenderTestAgregated(Test t, DataTable feedbackSessions, DataLayerDb dl, bool hideValueAnswers)
        {
            var results = new List<CategoryQuestionResult>();

            DataRow[] sessions = feedbackSessions.Select(string.Format("test_id='{0}'", t.Id));
            List<Guid> topicsAlreadyRendered = new List<Guid>();
            List<Guid> excludedQuestionsForTest = null;
            if (t.ConsiderExcludingQuestions)
                excludedQuestionsForTest = new List<Guid>();

            foreach (TestPart tp in t.TestParts)
            {
                foreach (QuestionBlock qb in tp.QuestionBlocks)
                {
                    foreach (TestSessionQuestion tsq in qb.GetSessionQuestions(excludedQuestionsForTest, dl, true, User.Mandator.Id,
                            (TestSession.TestSessionMode)t.Mode, t.QuestionOrdering))
                    {
                        CategoryQuestionResult categoryQuestionResult = new CategoryQuestionResult();
                        QuestionCategory topic = dl.GetQuestionCategory(tsq.TopicId, SerializeOptions.Default);
                        if (topic != null && !topicsAlreadyRendered.Contains(topic.Id))
                        {
                            topicsAlreadyRendered.Add(topic.Id);

                            categoryQuestionResult.TopicLabelIndex = NumberToRoman(topicsAlreadyRendered.Count) + ".";
                            categoryQuestionResult.TopicLabelText = topic.Name.GetText(LanguageId);
                        }
                        foreach (DataRow sess in sessions)
                        {
                            var sessionId = CommonHelper.GetGuid(sess["id"]);
                            var ltsq = dl.GetTestSessionQuestion(sessionId, tsq.Question.Id, SerializeOptions.Default);
                            if (ltsq != null && ltsq.Question != null)
                                categoryQuestionResult.QuestionList.Add(ltsq.Question);
                        }
                        results.Add(categoryQuestionResult);
                    }
                }
            }


            return results;
        }

        /// <summary>
        /// Builds one table per question. A combined question gets one row per sub-question, each
        /// holding a recursive table built from the matching sub-question of every collected
        /// answer. Those nested calls use the default name, text and CSS settings. Other types
        /// render each QuestionPart with the choice or value layout.
        /// </summary>
        public WebControl RenderQuestionResult(Question referenceQuestion, List<Question> questionList,
                        bool displayCount, bool hideValueAnswers, bool displayQuestionName = true, bool displayQuestionText = true,
                        string cssClass = "FeedbackQuestionResult")
        {
            Table t = new Table();
            t.CssClass = cssClass;

            TableCell labelCell = null;
            if (displayQuestionName)
                labelCell = RenderQuestionName(t, referenceQuestion);

            // The combined table never gets the "question" type attribute, so the width
            // calculation descends into it and reaches the nested sub-question tables, which carry
            // the attribute.
            if (referenceQuestion.Type == Question.QuestionType.Combined)
            {
                foreach (QuestionElement qe in referenceQuestion.QuestionElements)
                    if (qe is Question)
                    {
                        TableRow tr = new TableRow();
                        TableCell newCell = new TableCell();
                        tr.Cells.Add(newCell);
                        t.Rows.Add(tr);
                        List<Question> subQuestionList = new List<Question>();
                        foreach (Question q in questionList)
                        {
                            Question sub = q.GetSubQuestion(qe.Id);
                            if (sub != null)
                                subQuestionList.Add(sub);
                        }
                        newCell.Controls.Add(RenderQuestionResult((Question)qe, subQuestionList, displayCount, hideValueAnswers));
                    }

                return t;
            }
            else
            {
                // Each rendered part overwrites this with its own column count and applies it to
                // the name cell. The value that stays set is therefore the last part's count. It
                // remains 100 if no part is rendered before the name cell is updated.
                int colspan = 100;
                foreach (QuestionElement qe in referenceQuestion.QuestionElements)
                    if (qe != null && qe is QuestionPart)
                    {
                        QuestionPart referencePart = (QuestionPart)qe;
                        List<QuestionPart> partList = new List<QuestionPart>();
                        foreach (Question q in questionList)
                        {
                            // Each collected answer is matched to the reference part by element
                            // id; answers lacking that part are left out of the aggregation.
                            QuestionPart qp = (QuestionPart)q.GetChildElement(referencePart.Id);
                            if (qp != null)
                                partList.Add(qp);
                        }

                        // Question types not listed here render nothing for the part, and the
                        // colspan keeps its previous value.
                        switch (referenceQuestion.Type)
                        {
                            case Question.QuestionType.SingleChoice:
                            case Question.QuestionType.MultipleChoice:
                            case Question.QuestionType.ClozePulldown:
                                colspan = RenderQuestionPartChoice(t, referencePart, partList, displayCount, displayQuestionText);
                                break;
                            case Question.QuestionType.Cloze:
                            case Question.QuestionType.Value:
                            case Question.QuestionType.Open:
                                colspan = RenderQuestionPartValue(t, referencePart, partList, hideValueAnswers);
                                break;
                        }
                        if (labelCell != null)
                            labelCell.Attributes.Add("colspan", colspan.ToString());
                    }

                // This attribute is what CalculateColumnWidth looks for to treat the table as one
                // question.
                t.Attributes.Add("type", "question");
                return t;
            }

        }

        /// <summary>
        /// Returns null when there is no question or name, which also means no colspan is ever set.
        /// The question number is preferred over the localized name.
        /// </summary>
        private TableCell RenderQuestionName(Table t, Question q)
        {
            if (q == null || q.Name == null)
                return null;
            string questionName = User.ResourceStringWithSeparator("AdminTool.Stats.AdminFeedbackTrainingUser.Question") + " ";
            if (!string.IsNullOrEmpty(q.Number))
                questionName += q.Number;
            else
                questionName += q.Name.GetText(LanguageId, true);
            TableRow row1 = new TableRow();
            TableCell cell1 = new TableCell();
            cell1.Controls.Add(CreateLabel(questionName, false, "10px", true));
            row1.Cells.Add(cell1);
            t.Rows.Add(row1);
            return cell1;
        }

        /// <summary>
        /// Adds two rows: row1 holds option names and row2 holds a count per option, with an
        /// optional leading column for the part text. It returns the number of options plus one.
        /// For example, if two of three sessions chose option A, A's cell shows "2", or "X" when
        /// counts are hidden.
        /// </summary>
        private int RenderQuestionPartChoice(Table t, QuestionPart referencePart, List<QuestionPart> partList, bool displayCount, bool displayQuestionText = true)
        {
            int colspan = 1;
            int labelLength = 0;

            TableRow row1 = new TableRow();
            TableRow row2 = new TableRow();
            t.Rows.Add(row1);
            t.Rows.Add(row2);

            // Created even when text is hidden, but only attached and given a width when
            // displayQuestionText is true. That first-cell width is what the width calculation
            // groups on.
            TableCell partTextCell = new TableCell();
            string partText = string.Empty;
            if (displayQuestionText)
            {
                row1.Cells.Add(partTextCell);
                TableCell firstCell = new TableCell();
                row2.Cells.Add(firstCell);
                partText = MultilingualText.GetAllTexts(referencePart.LayoutableElements, LanguageId, HtmlStringTools.EStripType.TagsAndText);
                firstCell.Controls.Add(CreateLabel(partText, false, "10px", true));
            }
            foreach (LayoutableElement le in referencePart.LayoutableElements)
                if (le is AnswerPartChoice)
                {
                    AnswerPartChoice choice = (AnswerPartChoice)le;
                    TableCell nameCell = new TableCell();
                    row1.Cells.Add(nameCell);
                    nameCell.Style.Add(HtmlTextWriterStyle.TextAlign, "center");
                    // Carriage returns are removed before the name length is added to labelLength,
                    // which drives the text-column width.
                    string name = MultilingualText.GetFirstText(choice.LayoutableElements, LanguageId, HtmlStringTools.EStripType.TagsAndText).Replace("\r", "");
                    labelLength += name.Length;
                    nameCell.Controls.Add(CreateLabel(name, true));

                    TableCell dataCell = new TableCell();
                    dataCell.Style.Add(HtmlTextWriterStyle.TextAlign, "center");
                    row2.Cells.Add(dataCell);

                    int count = 0;
                    // Counts every AnswerChoice across all collected parts whose AnswerPartId is
                    // this option's element id. A session with several answers pointing at the
                    // option adds each of them.
                    foreach (QuestionPart localPart in partList)
                        foreach (Answer a in localPart.Answers)
                            if (a is AnswerChoice && ((AnswerChoice)a).AnswerPartId == le.Id)
                                count++;
                    if (displayCount)
                        dataCell.Controls.Add(CreateLabel(count.ToString(), true));
                    else if (count > 0)
                        dataCell.Controls.Add(CreateLabel("X", true));
                    colspan++;
                }
            if (displayQuestionText)
            {
                // Text share of the total label length. For example, 30 text characters and 70
                // option characters give 30*100/100 = 30%. Math.Max keeps the divisor at least 1
                // when both are empty.
                int firstCellSizePercent = (partText.Length * 100) / Math.Max(1, labelLength + partText.Length);
                partTextCell.Style.Add(HtmlTextWriterStyle.Width, firstCellSizePercent.ToString() + "%");
            }
            return colspan;
        }

        /// <summary>
        /// Adds a header row with the part text, then one row per AnswerValue in every collected
        /// part. It returns 1 because this layout is a single column. Hiding values still adds one
        /// "..." row per answer, so the number of responses stays visible.
        /// </summary>
        private int RenderQuestionPartValue(Table t, QuestionPart referencePart, List<QuestionPart> partList, bool hideValueAnswers)
        {
            //for Question Header
            TableRow rHeader = new TableRow();
            t.Rows.Add(rHeader);
            TableCell cHeader = new TableCell();
            rHeader.Cells.Add(cHeader);
            cHeader.Controls.Add(CreateLabel(MultilingualText.GetAllTexts(referencePart.LayoutableElements, LanguageId, HtmlStringTools.EStripType.None), false, "10px", true));

            //for Answers
            foreach (QuestionPart localPart in partList)
                foreach (Answer a in localPart.Answers)
                    if (a is AnswerValue)
                    {
                        TableRow r = new TableRow();
                        t.Rows.Add(r);
                        TableCell c = new TableCell();
                        r.Cells.Add(c);
                        if (hideValueAnswers)
                            c.Controls.Add(CreateLabel("...", false, "10px", false));
                        else if (a is AnswerValueText)
                        {
                            AnswerValueText avt = (AnswerValueText)a;
                            // Text answers are HTML-encoded before being split on CRLF into one
                            // row per non-empty line.
                            c.Controls.Add(MultilineText(System.Web.HttpUtility.HtmlEncode(avt.GetText(LanguageId)), false, "10px", false));
                        }
                        else if (a is AnswerValueNumber)
                        {
                            AnswerValueNumber avn = (AnswerValueNumber)a;
                            // A number whose bounds differ is shown as a range, such as "3 - 5".
                            // Integer-only values are formatted directly with the user's culture;
                            // other values go through DoubleFormat.
                            if (avn.IntOnly)
                            {
                                string label = avn.LowerBound.ToString(CultureInfo);
                                if (avn.LowerBound != avn.UpperBound)
                                    label += " - " + avn.UpperBound.ToString(CultureInfo);
                                c.Controls.Add(CreateLabel(label, false, "10px", false));
                            }
                            else
                            {
                                string label = DoubleFormat(avn.LowerBound);
                                if (avn.LowerBound != avn.UpperBound)
                                    label += " - " + DoubleFormat(avn.UpperBound);
                                c.Controls.Add(CreateLabel(label, false, "10px", false));
                            }
                        }
                        else if (a is AnswerValueDate)
                        {
                            AnswerValueDate avd = (AnswerValueDate)a;
                            // ToShortDateString uses the current thread culture, not the user's
                            // LanguageId culture used for numbers.
                            string label = avd.LowerBound.ToShortDateString();
                            if (avd.LowerBound != avd.UpperBound)
                                label += " - " + avd.UpperBound.ToShortDateString();
                            c.Controls.Add(CreateLabel(label, false, "10px", false));
                        }
                    }
            return 1;
        }

        public static Label CreateLabel(string text, bool bold)
        {
            return CreateLabel(text, bold, null, false);
        }

        /// <summary>
        /// Literal "&lt;p&gt;" and "&lt;/p&gt;" tags are removed first. With removeHTMLtags, the
        /// label text is then replaced by the stripped result of that text. A null or empty
        /// paddingLeft adds no padding.
        /// </summary>
        public static Label CreateLabel(string text, bool bold, string paddingLeft, bool removeHTMLtags)
        {
            Label l = new Label();
            text = text.Replace("<p>", "").Replace("</p>", "");
            l.Text = text;
            l.Font.Bold = bold;
            if (!string.IsNullOrEmpty(paddingLeft))
                l.Style.Add(HtmlTextWriterStyle.PaddingLeft, paddingLeft);
            if (removeHTMLtags)
                l.Text = HtmlStringTools.StripHTML(text, HtmlStringTools.EStripType.Text);
            return l;
        }

        /// <summary>
        /// Splits only on "\r\n" and drops empty entries, so blank lines vanish and a lone "\n"
        /// stays inside one line. Empty text yields a table with no rows.
        /// </summary>
        public static Control MultilineText(string text, bool bold, string paddingLeft, bool removeHTMLtags)
        {
            Table t = new Table();
            t.CssClass = "FeedbackQuestionResultValueText";
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                TableRow row = new TableRow();
                t.Rows.Add(row);
                TableCell cell = new TableCell();
                row.Cells.Add(cell);
                cell.Controls.Add(CreateLabel(line, bold, paddingLeft, removeHTMLtags));
            }
            return t;
        }

        /// <summary>
        /// Greedy conversion: each value from largest to smallest is subtracted as often as it
        /// fits, appending its numeral. For example, 14 takes X (leaving 4) and then IV, giving
        /// "XIV".
        /// </summary>
        public static string NumberToRoman(int number)
        {
            //Gilt für Werte 0 - 3999
            if ((number < 0) || (number > 3999))
                throw new ArgumentException("Value must be in the range 0 - 3,999.");
            // Zero has no Roman numeral, so "N" is returned for it.
            if (number == 0)
                return "N";
            int[] values = new int[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] numerals = new string[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < 13; i++)
                while (number >= values[i])
                {
                    number -= values[i];
                    sb.Append(numerals[i]);
                }
            return sb.ToString();
        }

        /// <summary>
        /// Select returns an array, so the loop iterates that snapshot while removing rows from the
        /// table itself.
        /// </summary>
        public static void RemoveRowsByFilter(DataTable dt, string filter)
        {
            foreach (DataRow r in dt.Select(filter))
                dt.Rows.Remove(r);
        }

        /// <summary>
        /// Does nothing if the column already exists. Otherwise each row gets string.Format(mask,
        /// values), with DateTime values as short dates and others via ToString, so DBNull becomes
        /// empty. For example, mask "{0} - {1}" with values "A" and 7 gives "A - 7". fArgs is
        /// reused, since every slot is overwritten for each row.
        /// </summary>
        public static void AddColumAsCombination(DataTable dt, string newColumn, string mask, string[] usedColumns)
        {
            if (!dt.Columns.Contains(newColumn))
            {
                dt.Columns.Add(newColumn);
                string[] fArgs = new string[usedColumns.Length];
                foreach (DataRow r in dt.Rows)
                {
                    for (int i = 0; i < usedColumns.Length; i++)
                        if (r[usedColumns[i]] is DateTime)
                            fArgs[i] = ((DateTime)r[usedColumns[i]]).ToShortDateString();
                        else
                            fArgs[i] = r[usedColumns[i]].ToString();
                    r[newColumn] = string.Format(mask, fArgs);
                }
            }
        }

        /// <summary>
        /// A new CultureInfo is built from LanguageId as a culture identifier on every access.
        /// </summary>
        private CultureInfo CultureInfo { get { return new CultureInfo(LanguageId); } }

        /// <summary>
        /// Any exception while formatting, including one from creating the culture, yields an empty
        /// string instead of propagating.
        /// </summary>
        private string DoubleFormat(double dbl)
        {
            try
            {
                return dbl.ToString(CultureInfo);
            }
            catch
            {
                return "";
            }
        }

        #region IExportable Members

        /// <summary>
        /// Always throws, so this class is used only through its render and helper members.
        /// </summary>
        public void Export(Mandator mandator, AppUser user, ExportFormat format, List<object> parameters, System.IO.MemoryStream outputStream, out string mimeType)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Counts distinct user_id values greater than zero; values GetInt cannot read default to 0
        /// and are ignored. Iterating backwards does not affect the count.
        /// </summary>
        public static int DistinctUserCount(DataTable dtFeedbackSessions)
        {
            var users = new List<int>();
            for (int i = dtFeedbackSessions.Rows.Count - 1; i >= 0; i--)
            {
                int udi = CommonHelper.GetInt(dtFeedbackSessions.Rows[i]["user_id"], 0);
                if (udi > 0 && !users.Contains(udi))
                    users.Add(udi);
            }
            return users.Count;
        }

        /// <summary>
        /// The first pass records the widest text column per group of matching option rows; the
        /// second writes that width back to every row in the group. Swapping or merging the passes
        /// would apply widths before all rows were seen.
        /// </summary>
        public void CalculateColumnWidth(Control c)
        {
            var questionWidths = new Dictionary<TableRow, int>();
            CalculateColumnWidth(c, questionWidths, false);
            CalculateColumnWidth(c, questionWidths, true);
        }

        /// <summary>
        /// Recurses through the control tree but stops at tables marked as questions, handing each
        /// to CalculateQuestionTable instead.
        /// </summary>
        private void CalculateColumnWidth(Control c, Dictionary<TableRow, int> rowWidths, bool setWidth)
        {
            //Set width for all questions
            foreach (Control ch in c.Controls)
            {
                if (ch is Table && ((Table)ch).Attributes["type"] == "question")
                {
                    CalculateQuestionTable((ch as Table), rowWidths, setWidth);
                    continue;  //no recursion for Sub-Question-controls
                }

                CalculateColumnWidth(ch, rowWidths, setWidth);
            }
        }

        /// <summary>
        /// Only rows whose first cell has a width, which are the choice header rows, take part. A
        /// row joins the first stored row with the same cell count and equal cells from index 1 on,
        /// meaning the same option labels. The first row of a group is stored with its own width
        /// uncapped; later rows raise it to the larger value, capped at 80. For example, 30% then
        /// 45% gives 45, and a later 90% gives 80. In the second pass every such row finds its
        /// group and takes the stored width.
        /// </summary>
        private void CalculateQuestionTable(Table t, Dictionary<TableRow, int> rowWidths, bool setWidth)
        {
            foreach (TableRow r in t.Rows)
            {
                if (r.Cells.Count > 0 && r.Cells[0].Style[HtmlTextWriterStyle.Width] != null)
                {
                    // "45%" becomes 45; a value GetInt cannot read counts as 0.
                    int localcellsize = CommonHelper.GetInt(r.Cells[0].Style[HtmlTextWriterStyle.Width].Replace("%", ""), 0);
                    TableRow similarRow = null;
                    foreach (TableRow tr in rowWidths.Keys)
                    {
                        if (tr.Cells.Count == r.Cells.Count)
                        {
                            int i = 1;
                            for (; i < r.Cells.Count; i++)
                            {
                                if (!ControlsAreEqual(r.Cells[i], tr.Cells[i]))
                                    break;
                            }
                            if (i == r.Cells.Count)
                            {
                                similarRow = tr;
                                break;
                            }
                        }
                    }
                    if (similarRow != null)
                    {
                        if (setWidth)
                            r.Cells[0].Style[HtmlTextWriterStyle.Width] = rowWidths[similarRow].ToString() + "%";
                        else
                            rowWidths[similarRow] = Math.Min(Math.Max(rowWidths[similarRow], localcellsize), 80);
                    }
                    else
                        rowWidths.Add(r, localcellsize);
                }
            }
        }

        /// <summary>
        /// Controls match when they have the same number of children, each child pair matches
        /// recursively, their types are equal, and labels have equal text. All other properties are
        /// ignored.
        /// </summary>
        private bool ControlsAreEqual(Control c1, Control c2)
        {
            if (c1.Controls.Count != c2.Controls.Count)
                return false;
            for (int i = 0; i < c1.Controls.Count; i++)
                if (!ControlsAreEqual(c1.Controls[i] as WebControl, c2.Controls[i] as WebControl))
                    return false;
            if (c1.GetType() != c2.GetType())
                return false;

            if (c1 is Label && ((Label)c1).Text != ((Label)c2).Text)
                return false;

            return true;
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(FeedbackEvaluation));
    }
}
