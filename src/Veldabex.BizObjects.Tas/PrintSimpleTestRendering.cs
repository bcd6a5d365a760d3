/*
 * Renders a test as a printable simple test sheet. It loads the test by id, builds or reuses a
 * test session, and lays out the questions of each session part that are not locked for printing:
 * headline, category path, answer options, value and open-answer fields, and solutions.
 * RenderObjectToWriter is the entry point, and Run calls it with the stored settings. It fills the
 * page tree through RenderTestToWriter, RenderTestSession and RenderTestSessionPart, then writes
 * the tree out as XML to the writer. Before placing each question, MeasureQuestion estimates its
 * height, and a new page starts when that height exceeds the space left.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Text;
using System.IO;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Documents;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas
{
    class PrintSimpleTestRendering : PrintRendering
    {
        #region Members

        /// <summary>
        /// Mode number parsed from the part of the id after the first comma; it keeps its previous
        /// value when the id has no comma.
        /// </summary>
        private int _mode;
        /// <summary>
        /// Running question number shown in sub-part labels such as "3.1:". It is reset once per
        /// session, not per part, so numbering continues across parts.
        /// </summary>
        private int _questionNr;
        private TestSession _testSession;
        private Test _test;
        /// <summary>
        /// Topic of the most recently rendered topic heading. MeasureQuestion counts topic height
        /// only when a question's topic differs from this one, and the value carries over from one
        /// part to the next.
        /// </summary>
        private QuestionCategoryTopic _currentQuestionTopic;
        #endregion Members

        #region Constructors
        public PrintSimpleTestRendering(DataLayer datalayer)
            : base(datalayer)
        {
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Test being printed. RenderTestSession does nothing while this is null, and
        /// RenderObjectToWriter sets it before rendering.
        /// </summary>
        public Test test
        {
            get { return _test; }
            set { _test = value; }
        }

        public TestSession testSession
        {
            get { return _testSession; }
            set { _testSession = value; }
        }

        #endregion Properties

        #region Rendering methods

        /// <summary>
        /// Builds the whole print output for one test and writes it to w. The id may be "guid" or
        /// "guid,mode", and Convert.ToInt16 throws if the text after the comma is not a number. If
        /// no test is found, the base rendering is used instead. The page tree is built first and
        /// only then written out, so the output holds every rendered page.
        /// </summary>
        public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {

            LanguageId = languageId;
            int index;
            string testId = id;

            // Only the first comma splits the id, so "guid,2" gives testId "guid" and _mode 2.
            index = id.IndexOf(',');
            if (index >= 0)
            {
                testId = id.Substring(0, index);
                _mode = Convert.ToInt16(id.Substring(index + 1));
            }

            Test t = _dataLayer.GetTest(new Guid(testId), SerializeOptions.Default);
            if (t != null)
            {
                test = t;
                RenderTestToWriter(t, w, options, feedback);
            }
            else
            {
                base.RenderObjectToWriter(testId, languageId, options, w, feedback);
            }

            // The data layer reference is dropped only after all pages have been built, because
            // the rendering steps above still read from it.
            _dataLayer = null;

            RenderToXML(Root);
            RenderToWriter(w);

            if (feedback != null)
            {
                // Progress-style report with the finished HTML; its second argument is false, and
                // Run sends the same HTML again with true.
                feedback(this, false, 100, null, HtmlCode.ToString());
            }
        }

        /// <summary>
        /// Runs the rendering with the Id, LanguageId, Options and Writer already stored on the
        /// instance, then reports completion with the generated HTML.
        /// </summary>
        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            RenderObjectToWriter(Id, LanguageId, Options, Writer, feedback);
            if (feedback != null)
            {
                feedback(this, true, 100, null, HtmlCode.ToString());
            }
        }

        /// <summary>
        /// Copies the test's page-number setting onto the caller's options object, which is changed
        /// in place, and stores it. It then renders a session for the test.
        /// </summary>
        public void RenderTestToWriter(Test t, TextWriter w, PrintOptions options, LongTermOperationFeedbackDelegate feedback)
        {
            options.PrintPageNumbers = t.PrintPageNumbers;
            Options = options;

            TestSession ts = null;

            // Tries to create a fresh session for the test. If that throws for any reason, it
            // falls back to the test's frozen session, which may itself be null; RenderTestSession
            // then returns without output.
            try
            {
                ts = TestSession.New(t, _dataLayer, false);
            }
            catch
            {
                ts = t.FrozenTestSession;
            }
            RenderTestSession(ts, feedback);
        }

        /// <summary>
        /// Adds a first page with a headline and the test title, then renders each part in order.
        /// Before each part it sends a progress message built from resource format strings, such as
        /// part 2 of 3.
        /// </summary>
        public void RenderTestSession(TestSession testSession, LongTermOperationFeedbackDelegate feedback)
        {

            if (testSession == null || test == null)
            {
                return;
            }

            string s = ResourceString("PrintSimpleTest.HeadLine");

            PageColumn column = AddPage().AddColumn(1);
            column.AddParagraph("P", s).CssClass = "SimpleTestHeadline";
            s = ResourceString("PrintSimpleTest.QuestionsForTest") + " \"" + _test.TitleForLearners + "\"";
            column.AddParagraph("P", s).CssClass = "SimpleTestTopic";

            _questionNr = 0;

            int p = 0;
            foreach (TestSessionPart tsp in testSession.Parts)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(this.AppUser.ResourceString("Print.ProgressbarPrepare"));
                sb.AppendFormat(" " + this.AppUser.ResourceString("Print.TestParts"), (p + 1).ToString());
                sb.AppendFormat(" " + this.AppUser.ResourceString("Print.PartNumbers"), testSession.Parts.Count.ToString());

                if (feedback != null)
                {
                    feedback(this, false, 0, sb.ToString(), null);
                }

                // Part numbers are 1, 2, ... only when the session has more than one part, and 0
                // otherwise. The ++p here also advances the counter shown in the next part's
                // progress message.
                RenderTestSessionPart(tsp, ((testSession.Parts.Count > 1) ? (++p) : 0), feedback);
            }

        }

        /// <summary>
        /// Lays out one part's questions with a running available-space estimate. Each unlocked
        /// question is measured, a new page starts if it does not fit, and then it is rendered with
        /// its topic heading and its seminar and learning-target path. Questions locked for
        /// printing are skipped and take no space.
        /// </summary>
        private void RenderTestSessionPart(TestSessionPart part, int partNr, LongTermOperationFeedbackDelegate feedback)
        {

            bool newPageNeeded = true;

            if (part == null)
            {
                return;
            }
            float availableSpace = 0;

            // Forces a single column and fixed page height and render width for every part. These
            // values override the test's and options' own values and are the basis for all
            // measurements below.
            _test.ColumnsPerPrintPage = 1;
            Options.PageContentHeight = 200;
            _renderWidth = 170;

            int count = 0;
            foreach (TestSessionQuestion tsq in part.SessionQuestions)
            {
                count++;

                if (feedback != null)
                {
                    // Integer percentage of questions processed in this part; for example,
                    // question 3 of 8 gives 100*3/8 = 37.
                    feedback(this, false, 100 * count / part.GetSessionQuestionsCount(), null, null);
                }

                Question q = tsq.Question;

                if (_dataLayer != null)
                {
                    // When a data layer is present, the session's question is replaced by the one
                    // it returns for the same id, and that object is measured and rendered.
                    q = _dataLayer.GetQuestion(q.Id, SerializeOptions.Default);
                }

                if (!q.LockedForPrinting)
                {
                    newPageNeeded = false;
                    // Only when the part's very first question is unlocked does the space start at
                    // page height minus 15 (200 - 15 = 185 here). If the first question is locked,
                    // the space stays 0, so the next unlocked question's positive height forces a
                    // new page.
                    if (count == 1)
                    {
                        availableSpace = Options.PageContentHeight - 15;
                    }

                    QuestionCategoryTopic qct = FindQuestionCategoryTopic(_dataLayer, q);

                    // Topic height is included only when this question's topic is known and
                    // differs from the last rendered topic.
                    float measuredHeight = MeasureQuestion(q, (qct != null && qct != _currentQuestionTopic));

                    if (measuredHeight > availableSpace)
                    {
                        newPageNeeded = true;
                    }

                    if (newPageNeeded)
                    {
                        // The new page gets one column, and the full page height becomes
                        // available.
                        AddPage().CssClass = "SimpleTestHeadline";
                        CurrentPage.AddColumn(1);
                        availableSpace = Options.PageContentHeight;
                    }

                    if (qct != null)
                    {
                        _currentQuestionTopic = qct;
                        CurrentPage.CurrentColumn.AddParagraph("P", qct.Name.GetText(LanguageId, true)).CssClass = "SimpleTestTopic";
                    }

                    QuestionCategorySeminar qcs = null;
                    QuestionCategoryTopic qcTopic = null;

                    // Finds the question's parent learning target, then walks up the parent chain
                    // to the nearest topic, and from the topic further up to the nearest seminar.
                    // Each walk stops at a null parent, leaving the result null.
                    QuestionCategoryLearningTarget qcLt = _dataLayer.GetQuestionParentCategory(q.Id) as QuestionCategoryLearningTarget;

                    if (qcLt != null)
                    {
                        QuestionCategory qc = _dataLayer.GetSingleQuestionCategory(qcLt.ParentId);

                        while (qc != null && !(qc is QuestionCategoryTopic))
                        {
                            qc = _dataLayer.GetSingleQuestionCategory(qc.ParentId);
                        }
                        qcTopic = qc as QuestionCategoryTopic;
                    }

                    if (qcTopic != null)
                    {
                        QuestionCategory qc = _dataLayer.GetSingleQuestionCategory(qcTopic.ParentId);

                        while (qc != null && !(qc is QuestionCategorySeminar))
                        {
                            qc = _dataLayer.GetSingleQuestionCategory(qc.ParentId);
                        }
                        qcs = qc as QuestionCategorySeminar;
                    }
                    // Collects, separated by "<br/>", the tag-stripped names of the children of
                    // the user's special flat category that contain this question.
                    QuestionCategory qcFlat = _dataLayer.GetSpecialQuestionCategory(AppUser.MandantId, QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory, AppUser.UserId);
                    string contentQuestionCategoryNames = "";

                    /* search all which is in Content-Flat-Container */
                    if (qcFlat != null)
                    {
                        foreach (QuestionCategory qc in qcFlat.Children)
                        {
                            if (qc.ContainsQuestionId(q.Id, false) != null)
                            {
                                if (contentQuestionCategoryNames != "")
                                {
                                    contentQuestionCategoryNames += "<br/>";
                                }

                                contentQuestionCategoryNames += qc.Name.GetText(LanguageId, HtmlStringTools.EStripType.Tags, true);
                            }
                        }
                    }

                    string path = String.Empty;

                    // The path line is filled only when seminar, topic and learning target were
                    // all found; otherwise an empty path is rendered.
                    if (qcs != null && qcTopic != null && qcLt != null)
                    {
                        path += ResourceStringWithSeparator("lblSeminar") + " \"" + qcs.Name.GetText(LanguageId, true) + "\" + ";
                        path += ResourceString("capLearningTargetName") + " \" " + qcLt.Name.GetText(LanguageId, true) + "\"";
                    }

                    // The shared counter is advanced before rendering, so sub-part labels inside
                    // RenderQuestion use the new number.
                    RenderQuestion(q, ++_questionNr, path);

                    // A question taller than a whole page has just been placed at the start of a
                    // page, so the full height is taken as the base. For example, with a height of
                    // 250, the space becomes 200 - 250 = -50, and the next question starts a new
                    // page.
                    if (measuredHeight > Options.PageContentHeight)
                    {
                        availableSpace = Options.PageContentHeight;
                    }

                    availableSpace -= measuredHeight;
                }
            }
        }

        /// <summary>
        /// Estimates a question's printed height: an optional topic block (two text lines plus
        /// padding twice), the question-number line measured with sample text plus padding twice,
        /// the question's own elements, and its sub-parts.
        /// </summary>
        private float MeasureQuestion(Question q, bool renderTopic)
        {
            float height = 0;
            if (renderTopic)
            {
                height += 2 * Metrics.MeasureHtmlTextHeight("Topic", _renderWidth) + _renderCellPadding + _renderCellPadding; // Topic + TestTitle
            }
            height += Metrics.MeasureHtmlTextHeight("1 2", _renderWidth) + _renderCellPadding + _renderCellPadding; // QuestionNumber                        
            height += MeasureLayoutableElements(q.LayoutableElements, LanguageId, _renderWidth);
            height += MeasureSubQuestion(q);
            return height;
        }

        /// <summary>
        /// Adds, recursively, each element's content height. Choice parts add each answer's height
        /// plus one padding. Value parts add one "_" line plus padding. Nested questions are
        /// measured the same way, and open parts count only their own elements.
        /// </summary>
        private float MeasureSubQuestion(Question q)
        {
            float height = 0;
            foreach (QuestionElement qe in q.QuestionElements)
            {
                height += MeasureLayoutableElements(qe.LayoutableElements, LanguageId, _renderWidth);
                if (qe is Question)
                {
                    height += MeasureSubQuestion((Question)qe);
                }
                else if (qe is QuestionPartChoice)
                {
                    foreach (AnswerPartChoice pc in ((QuestionPartChoice)qe).AnswerParts)
                    {
                        height += MeasureLayoutableElements(pc.LayoutableElements, LanguageId, _renderWidth);
                        height += _renderCellPadding;
                    }
                }
                else if (qe is QuestionPartValue)
                {
                    height += Metrics.MeasureHtmlTextHeight("_", _renderWidth);
                    height += _renderCellPadding;
                }
            }
            return height;
        }

        /// <summary>
        /// Renders one question: a table with the category path row and a row with the
        /// question-number label (taken from q.NumberSuffix). After that come the question text,
        /// its sub-parts with answers and solution, and an empty paragraph with a bottom border
        /// that separates it from the next question.
        /// </summary>
        private void RenderQuestion(Question q, int questionNr, string path)
        {
            ParagraphTable questionTable = CurrentPage.CurrentColumn.AddParagraph("", "").AddTable(null, null, null, null);
            questionTable.CssClass = "ExerciseBookletQuestionText";

            PrintRendering.RowColumn qc = questionTable.AddRow("center").AddColumn("center", "100%");
            qc.CssClass = "SimpleTestPath";

            qc.AddParagraph("", path);

            PrintRendering.RowColumn qc2 = questionTable.AddRow("center").AddColumn("center", "100%");
            qc2.CssClass = "SimpleTestPath";

            qc2.AddParagraph("", ResourceString("AdminTool.Stats.PollQuestionList.QuestionNumber") + ": " + q.NumberSuffix + "&nbsp;");

            RenderLayoutableElements(q.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
            int subQuestionNr = 0;
            // Sub-part numbering starts at 0 for every question and is shared by reference through
            // nested sub-questions.
            RenderSubQuestion(q, ref subQuestionNr);

            CurrentPage.CurrentColumn.AddParagraph("P", "&nbsp;").Attributes.Add(ATTR_STYLE, "border-bottom: black 1px solid;");
        }

        /// <summary>
        /// Renders each element of q according to its kind, then a result table with open-question
        /// keywords and the solution. When q has exactly one element, that element keeps the
        /// current number (0 at top level), so no "n.m:" label appears. Otherwise each element
        /// pre-increments the number, giving 1, 2, and so on.
        /// </summary>
        private void RenderSubQuestion(Question q, ref int subQuestionNr)
        {
            bool singleElement = q.QuestionElements.Count == 1;
            QuestionPartOpen qpo = null;

            foreach (QuestionElement qe in q.QuestionElements)
            {
                #region SubQuestion : QuestionPartChoice - Multiple Choice Question, SingleChoice Question, ChoiceMatching Question, ClozePulldown

                // For cloze types, the element text is instead split around the gap below, so the
                // answer appears between the first and last layoutable elements rather than after
                // the full text.
                if (q.Type != Question.QuestionType.Cloze && q.Type != Question.QuestionType.ClozePulldown)
                {
                    RenderLayoutableElements(qe.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                }

                if (qe is QuestionPartChoice)
                {
                    QuestionPartChoice qpc = (QuestionPartChoice)qe;
                    // Answers are labelled with letters only when exactly one answer is selectable
                    // and the type is not MultipleChoice; otherwise they are labelled with digits.
                    bool singleChoice = ((qpc.SelectableAnswers == 1) && (q.Type != Question.QuestionType.MultipleChoice));

                    if (q.Type == Question.QuestionType.ClozePulldown)
                    {
                        RenderFirstLayoutableElements(qe.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                        RenderQuestionPartChoice(qpc, singleChoice, singleElement ? subQuestionNr : ++subQuestionNr);
                        RenderLastLayoutableElements(qe.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                    }
                    else
                    {
                        RenderQuestionPartChoice(qpc, singleChoice, (singleElement ? subQuestionNr : ++subQuestionNr));
                    }
                }
                #endregion

                #region SubQuestion - QuestionPartValue - ValueQuestion, Cloze

                else if (qe is QuestionPartValue)
                {
                    bool valueQuestion = q.Type == Question.QuestionType.Value;
                    // Only non-Value types are passed false here, so a cloze value answer is
                    // appended to the current paragraph instead of getting its own table.
                    if (q.Type == Question.QuestionType.Cloze)
                    {
                        RenderFirstLayoutableElements(qe.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                        RenderQuestionPartValue((QuestionPartValue)qe, (singleElement ? subQuestionNr : ++subQuestionNr), valueQuestion);
                        RenderLastLayoutableElements(qe.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                    }
                    else
                    {
                        RenderQuestionPartValue((QuestionPartValue)qe, (singleElement ? subQuestionNr : ++subQuestionNr), valueQuestion);
                    }
                }
                #endregion

                #region SubQuestion - QuestionPartOpen - OpenQuestion

                else if (qe is QuestionPartOpen)
                {
                    // Only the last open part seen is kept; its keywords and minimum word count
                    // are printed in the result table below.
                    qpo = qe as QuestionPartOpen;
                    RenderQuestionPartOpen(qpo, (singleElement ? subQuestionNr : ++subQuestionNr));
                }
                #endregion

                #region SubQuestion : Question
                else if (qe is Question)
                {
                    // A nested question takes the next number, and its own elements continue from
                    // it through the shared ref counter.
                    subQuestionNr++;
                    RenderSubQuestion((Question)qe, ref subQuestionNr);
                }
                #endregion
            }
            ParagraphTable resultTable = CurrentPage.CurrentColumn.AddParagraph("", "").AddTable("100%", null, null, null);//Result

            RowColumn qc = resultTable.AddRow("center").AddColumn("left", "100%");
            qc.AddParagraph("P", "&nbsp;");
            if (qpo != null)
            {
                if (qpo.AnswerSpecifications.Count > 0)
                {
                    AnswerOpenSpecification aos = qpo.AnswerSpecifications[0] as AnswerOpenSpecification;
                    // Keyword separators are replaced with commas for display, and the minimum
                    // word count follows on its own line. An extra solution-title-styled row is
                    // added only when the open part has a specification.
                    qc.AddParagraph("P", string.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.KeyWords"),
                        aos.KeyWords.GetText(LanguageId).Replace(AnswerOpenSpecification.KeyWordsSeparator, ','))).CssClass = "AnswerPatternQuestionParagraph";
                    qc.AddParagraph("P", string.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.MinWordCount"), aos.MinWordCount)).CssClass = "AnswerPatternQuestionParagraph";

                    qc = resultTable.AddRow(null).AddColumn(null, null);
                    qc.CssClass = "PrintSimpleTestRenderingSolutionTitle";
                    qc.AddParagraph("P", "&nbsp;");
                }
            }
            string solutionText = string.Empty;
            // Solution text is gathered from all of the solution's elements with tags stripped. It
            // gets its own row only when non-empty, while the "Solution" title row is always
            // added.
            if (q.Solution != null && q.Solution.LayoutableElements.Count > 0)
            {
                solutionText = MultilingualText.GetAllTexts(q.Solution.LayoutableElements, LanguageId, HtmlStringTools.EStripType.Tags);
            }

            qc = resultTable.AddRow("center").AddColumn("left", "100%");
            qc.CssClass = "PrintSimpleTestRenderingSolutionTitle";

            qc.AddParagraph("P", ResourceStringWithSeparator("PrintSimpleTestRendering.Solution"));
            if (solutionText != string.Empty)
            {
                qc = resultTable.AddRow("center").AddColumn("left", "100%");
                qc.CssClass = "QuestionDocumentationColumn";
                qc.AddParagraph("P", solutionText);
            }

        }

        /// <summary>
        /// Renders one table per answer option. The first option is preceded by a "question.sub:"
        /// label when subQuestionNr is above 0. The label of an option marked correct by its choice
        /// specification is wrapped: with single choice, the second option is "b", or "(b)" when
        /// correct; otherwise it is "2", or "[2]" when correct.
        /// </summary>
        private void RenderQuestionPartChoice(QuestionPartChoice qpc, bool singleChoice, int subQuestionNr)
        {
            string qpcChar = "";
            int partCount = 0;
            foreach (AnswerPartChoice apc in qpc.AnswerParts)
            {
                partCount++;
                ParagraphTable partOfQuestionTable = CurrentPage.CurrentColumn.AddParagraph("", "").AddTable("100%", null, null, null);//QuestionPartChoice

                if (subQuestionNr > 0)
                {
                    if (partCount == 1)
                    {

                        RowColumn nrColumn = partOfQuestionTable.AddRow("top").AddColumn("left", "100%");
                        nrColumn.CssClass = "ExerciseBookletAnswerNr";
                        nrColumn.AddParagraph("", string.Format("{0}.{1}:", _questionNr, subQuestionNr));
                    }

                }

                Boolean correct = false;
                // The first choice specification whose answer refers to this option decides
                // correctness, and options with no matching specification count as incorrect.
                foreach (AnswerSpecification answerspecs in qpc.AnswerSpecifications)
                {
                    if (answerspecs is AnswerChoiceSpecification)
                    {
                        AnswerChoiceSpecification answerSpec = (AnswerChoiceSpecification)answerspecs;
                        if (answerSpec.Answer is AnswerChoice)
                        {

                            AnswerChoice answer = (AnswerChoice)answerSpec.Answer;
                            if (answer.AnswerPartId == apc.Id)
                            {
                                correct = answerSpec.IsCorrectAnswer(answer);
                                break;
                            }
                        }
                    }
                }

                RowColumn qc;
                TableRow qtr = partOfQuestionTable.AddRow("center");
                qc = qtr.AddColumn("left", null);
                qc.CssClass = "ExerciseBookletAnswerNr";
                qpcChar = "" + (char)((singleChoice) ? ('a' + partCount - 1) : ('1' + partCount - 1));

                if (correct)
                {
                    if (singleChoice)
                    {
                        qpcChar = "(" + qpcChar + ")";
                    }
                    else
                    {
                        qpcChar = "[" + qpcChar + "]";
                    }
                }
                qc.AddParagraph("P", qpcChar);

                qc = qtr.AddColumn("left", null);
                qc.CssClass = "ExerciseBookletAnswerGap";
                qc.AddParagraph("P", "-");

                qc = qtr.AddColumn("left", null);
                qc.CssClass = "ExerciseBookletAnswerText";
                RenderLayoutableElements(apc.LayoutableElements, "", qc, LanguageId, null);
            }
        }

        /// <summary>
        /// Builds the text "[specified answers] - *recorded answer". Text and single numbers are
        /// listed as given, and ranges as "low - high". For example, specs "cat" and "dog" with
        /// recorded answer "dog" give "[cat; dog] - *dog", and a range 1 to 5 with a recorded 3..7
        /// gives "[1 - 5] - *3 - 7".
        /// </summary>
        private void RenderQuestionPartValue(QuestionPartValue qpv, int subQuestionNr, bool valueQuestion)
        {
            string questionPartValue = "_________________";
            if (subQuestionNr > 0)
            {
                questionPartValue = string.Format("{0}.{1}: ", _questionNr, subQuestionNr) + questionPartValue;
            }
            questionPartValue = "";

            StringBuilder qpvAnswers = new StringBuilder();
            string qpvAnswerTrue = string.Empty;

            foreach (AnswerSpecification answerspecs in qpv.AnswerSpecifications)
            {
                if (answerspecs is AnswerValueSpecification)
                {
                    AnswerValue answer = null;
                    // The recorded answer is the part's first answer, if any. It is cast to the
                    // same value kind as each specification and overwrites qpvAnswerTrue on every
                    // specification visited.
                    if (qpv.Answers.Count > 0)
                    {
                        answer = (AnswerValue)qpv.Answers[0];
                    }
                    AnswerValueSpecification answerSpec = (AnswerValueSpecification)answerspecs;
                    if (answerSpec.Answer is AnswerValueText)
                    {
                        AnswerValueText answerValue = (AnswerValueText)answerSpec.Answer;
                        if (qpvAnswers.Length > 0)
                        {
                            qpvAnswers.Append("; ");
                        }
                        qpvAnswers.Append(answerValue.GetText(LanguageId));
                        if (answer != null)
                        {
                            qpvAnswerTrue = ((AnswerValueText)answer).GetText(LanguageId);
                            if (answerValue.GetText(LanguageId) != qpvAnswerTrue)
                            {
                                continue;
                            }
                        }
                    }
                    else if (answerSpec.Answer is AnswerValueNumber)
                    {
                        AnswerValueNumber answerValue = (AnswerValueNumber)answerSpec.Answer;
                        if (qpvAnswers.Length > 0)
                        {
                            qpvAnswers.Append("; ");
                        }
                        if (answerValue.LowerBound == answerValue.UpperBound)
                        {
                            qpvAnswers.Append(answerValue.LowerBound);
                            if (answer != null)
                            {
                                qpvAnswerTrue = ((AnswerValueNumber)answer).LowerBound.ToString();
                                if (answerValue.LowerBound.ToString() != ((AnswerValueNumber)answer).LowerBound.ToString())
                                {
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            qpvAnswers.Append(answerValue.LowerBound).Append(" - ").Append(answerValue.UpperBound);
                            if (answer != null)
                            {
                                qpvAnswerTrue = ((AnswerValueNumber)answer).LowerBound.ToString() + " - " + ((AnswerValueNumber)answer).UpperBound.ToString();

                                if (!(((AnswerValueNumber)answer).LowerBound >= answerValue.LowerBound && ((AnswerValueNumber)answer).LowerBound <= answerValue.UpperBound))
                                {
                                    continue;
                                }
                            }
                        }
                    }
                    else if (answerSpec.Answer is AnswerValueDate)
                    {
                        AnswerValueDate answerValue = (AnswerValueDate)answerSpec.Answer;
                        if (qpvAnswers.Length > 0)
                        {
                            qpvAnswers.Append("; ");
                        }
                        // Dates are formatted with the print options' date format, and a date
                        // specification is listed only when a recorded answer exists.
                        if (answer != null)
                        {
                            qpvAnswerTrue = ((AnswerValueDate)answer).LowerBound.ToString(Options.DateFormat);
                            qpvAnswers.Append(answerValue.LowerBound.ToString(Options.DateFormat));
                        }
                    }
                }
            }

            // Without a recorded answer, only the bracketed list is shown, such as "[cat; dog]".
            questionPartValue = "[" + qpvAnswers.ToString() + "]";
            if (qpvAnswerTrue != "")
            {
                questionPartValue += " - *" + qpvAnswerTrue;
            }

            if (valueQuestion)
            {

                ParagraphTable parth = CurrentPage.CurrentColumn.AddParagraph("", "").AddTable(null, null, null, null);// qpv
                TableRow qtr = parth.AddRow("top");
                RowColumn qc = qtr.AddColumn("left", null);
                qc.CssClass = "ExerciseBookletAnswerText";
                qc.AddParagraph("", questionPartValue);
            }
            else
            {
                CurrentPage.CurrentColumn.CurrentParagraph.Text += " " + questionPartValue;
            }
        }

        /// <summary>
        /// Renders the model answer of an open part as "[model answer] - *recorded answer". This
        /// happens only when the part has exactly one specification and it is an open
        /// specification; otherwise an empty answer cell is rendered.
        /// </summary>
        private void RenderQuestionPartOpen(QuestionPartOpen qpo, int subQuestionNr)
        {
            String questionPartOpen = "";
            if ((qpo.AnswerSpecifications.Count == 1) && (qpo.AnswerSpecifications[0] is AnswerOpenSpecification))
            {
                AnswerOpenSpecification aos = (AnswerOpenSpecification)qpo.AnswerSpecifications[0];
                String answerOpen = String.Empty;
                String answerTrue = String.Empty;

                if (aos != null)
                {
                    AnswerValueText answer = null;

                    if (qpo.Answers.Count > 0)
                    {
                        answer = (AnswerValueText)qpo.Answers[0];
                    }

                    answerOpen = ((AnswerValueText)aos.Answer).GetText(LanguageId);
                    if (answer != null)
                    {
                        answerTrue = answer.GetText(LanguageId);
                    }
                }
                questionPartOpen = "[" + answerOpen.ToString() + "]";
                if (answerTrue != "")
                {
                    questionPartOpen += " - *" + answerTrue;
                }
            }

            ParagraphTable qpot = CurrentPage.CurrentColumn.AddParagraph("", "").AddTable(null, null, null, null);//QuestionPartOpen
            TableRow qtr = qpot.AddRow("top");
            RowColumn qc = qtr.AddColumn("left", null);
            qc.CssClass = "ExerciseBookletAnswerText";
            qc.AddParagraph("", questionPartOpen);
        }
        #endregion

        #region GetMethods

        /// <summary>
        /// Looks through the question's layoutable elements for choice parts and returns the first
        /// answer option with the given id, or null when none matches.
        /// </summary>
        private AnswerPartChoice GetAnswerPartChoice(Question q, Guid id)
        {
            foreach (LayoutableElement t in q.LayoutableElements)
            {

                if (t is QuestionPartChoice)
                {
                    foreach (AnswerPartChoice apc in ((QuestionPartChoice)t).AnswerParts)
                    {
                        if (apc.Id == id)
                        {
                            return apc;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first direct element of q with the given id, or null; nested sub-questions
        /// are not searched.
        /// </summary>
        private QuestionElement GetQuestionElement(Question q, Guid id)
        {
            foreach (QuestionElement qe in q.QuestionElements)
            {
                if (qe.Id == id)
                {
                    return qe;
                }
            }
            return null;
        }

        public QuestionCategoryTopic FindQuestionCategoryTopic(DataLayer dl, Question q)
        {
            return QuestionCategoryTopic.FindByQuestion(dl, q);
        }

        /// <summary>
        /// Returns the question's parent category when it is a learning target, and null for any
        /// other kind of parent.
        /// </summary>
        public QuestionCategoryLearningTarget FindQuestionCategoryLearningTarget(Question q)
        {
            return _dataLayer.GetQuestionParentCategory(q.Id) as QuestionCategoryLearningTarget;
        }

        #endregion
    }
}
