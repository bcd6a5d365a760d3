/*
 * Builds a printable exercise booklet from a test session as pages of columns and paragraphs in
 * the base print model. RenderTestSession walks the session parts and hands each one to
 * RenderTestSessionPart. That method measures every printable question to decide column and page
 * breaks, then calls RenderQuestion, which recurses through RenderSubQuestion into the choice,
 * value and open-answer renderers. The parent's Mode selects the variant: solutions and markings,
 * a leading results page, or a title page per part. The methods share state through _test,
 * _columnIndex, _questionNr, _currentQuestionTopic and _renderWidth, so _test must be set by
 * RenderTestSession before any part is rendered.
 */
namespace Veldabex.BizObjects.Tas
{
    using System;
    using System.IO;
    using System.Text;
    using System.Web;

    using Veldabex.BizObjects.Tas.Categories;
    using Veldabex.BizObjects.Tas.DataLayers;
    using Veldabex.BizObjects.Tas.Questions;
    using Veldabex.BizObjects.Tas.Tests;

    using WELRODOR.Utils;

    /// <summary>
    /// Klasse für Druckansicht
    /// </summary>
    public class PrintExerciseBookletRendering : PrintRendering
    {
        /// <summary>
        /// These values are compared with the parent's Mode. Mode 1 marks correct answers and
        /// prints category information per question. Mode 3 also puts a results page first, reloads
        /// each question with its stored answers and flags the answers given. Any other mode gives
        /// each part a title page and leaves blank answer lines.
        /// </summary>
        private const int MODE_EXERCISE_BOOKING_SESSION = 1;
        private const int MODE_TEST_MANAGER = 3;

        /// <summary>
        /// Owner rendering that supplies Mode, LanguageId and the topic lookup; the same object is
        /// also handed to the base constructor.
        /// </summary>
        private PrintTestRendering _parent;
        /// <summary>
        /// Set for the duration of RenderTestSession and cleared at its end. The part renderer and
        /// the layout helpers read its column count and title, so they only work while it is set.
        /// </summary>
        private Test _test;
        private int LanguageId { get { return _parent.LanguageId; } }
        private string _partTitle;
        /// <summary>
        /// Number of columns opened on the current page, from 1 up to ColumnsPerPrintPage. A value
        /// of 0 at the start of a part forces the first question onto a new page.
        /// </summary>
        private int _columnIndex;
        /// <summary>
        /// Running question number, reset once per session rather than per part, so numbering
        /// continues across parts. It also supplies the first figure of sub-answer labels such as
        /// 4.2.
        /// </summary>
        private int _questionNr;
        /// <summary>
        /// Topic whose heading was emitted last. It is not reset between parts, so a heading is
        /// printed again only when the topic actually changes.
        /// </summary>
        private QuestionCategoryTopic _currentQuestionTopic = null;

        /// <summary>
        /// Gets or sets the DataLayer to get SysValues
        /// </summary>
        public DataLayer DataLayer
        {
            get { return _dataLayer; }
            set { _dataLayer = value; }
        }
        public PrintExerciseBookletRendering(PrintTestRendering parent) : base(parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Renders the exercise booklet of a test session.
        /// </summary>
        /// <param name="testSession">Source test with showed test questions</param>
        /// <param name="test">Test definition</param>
        /// <param name="feedback">Delegate to handle feedback</param>
        /// <param name="isInLearnerView">Not used</param>
        public void RenderTestSession(TestSession testSession, Test test, LongTermOperationFeedbackDelegate feedback, bool isInLearnerView)
        {
            // Abbruch wenn nichts vorhanden
            if (testSession == null || test == null)
                return;

            // Stored for the part renderer and cleared again once all parts are done.
            this._test = test;
            RenderingTitle = ResourceString("PrintExerciseBooklet.Title");

            // Parts are numbered only when there are several. With one part nPart stays 0, so the
            // part is rendered untitled, while the progress message still shows part 1.
            int nPart = 0;

            // Seitentitel definieren und Header hinzufügen
            if (_parent.Mode == MODE_TEST_MANAGER)
            {
                // In mode 3 the session results are rendered to HTML through a string writer and
                // placed on a one-column page ahead of all question pages.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                System.IO.StringWriter w = new System.IO.StringWriter(sb);
                TestResultsRendering r = new TestResultsRendering(_dataLayer);

                r.RenderResults(testSession, w, Options, AppUser, true, false, false, false, false);

                AddPage().AddColumn(1).AddParagraph("", sb.ToString());
            }

            // Fragenzähler zurücksetzen
            _questionNr = 0;

            // Teile aufbereitet ausdrucken
            foreach (TestSessionPart part in testSession.Parts)
            {
                // Progress text for each part: the prepare text, then the part-title format filled
                // with nPart + 1, then the part-count format filled with the total. For the second
                // of three parts this gives 2 and 3. It is sent with 0 percent before the part
                // renders.
                StringBuilder sb = new StringBuilder();
                sb.Append(AppUser.ResourceString("Print.ProgressbarPrepare"));
                sb.AppendFormat(" " + AppUser.ResourceString("PrintExerciseBooklet.PartTitle"), (nPart + 1).ToString());
                sb.AppendFormat(" " + AppUser.ResourceString("Print.PartNumbers"), testSession.Parts.Count.ToString());
                if (feedback != null)
                    feedback(this, false, 0, sb.ToString(), null);

                // The pre-increment numbers three parts 1, 2 and 3. A lone part gets 0, which
                // makes the booklet title stand in for the part title.
                RenderTestSessionPart(part, testSession.Parts.Count > 1 ? (++nPart) : 0, feedback);
            }

            // Testgeneratorreferenz auflösen
            this._test = null;
        }

        /// <summary>
        /// Render a part of the prepared session.
        /// </summary>
        /// <param name="part">Test session part that should be rendered.</param>
        /// <param name="partNr"> &gt; 0: Title wird dargestellt, 0 = kein Titel erzeugen.</param>
        /// <param name="feedback">Delegate to handle feedback</param>
        private void RenderTestSessionPart(TestSessionPart part, int partNr, LongTermOperationFeedbackDelegate feedback)
        {
            // Both flags are recomputed for each printable question below.
            bool preferToOpenNewPage = true;
            bool openNewPage = true;
            if (part == null)
                return;

            // Seitentitel definieren und Header hinzufügen
            if (_parent == null || (_parent.Mode != MODE_EXERCISE_BOOKING_SESSION && _parent.Mode != MODE_TEST_MANAGER))
            {
                // Outside modes 1 and 3, each part starts with its own one-column title page. Page
                // numbering is switched off and restarted at 1. The page shows the test title, the
                // part title and the part notes. The part title is the formatted part number, or
                // the booklet title when partNr is 0.
                AutoPageNumbers = false;
                PageNumber = 0;
                FirstPageNr = 1;
                var col = AddPage().AddColumn(1);
                col.AddParagraph("H2", _test.TitleForLearners).CssClass = "ExerciseBookletTitle";
                _partTitle = partNr > 0 ? string.Format(ResourceString("PrintExerciseBooklet.PartTitle"), partNr) : RenderingTitle;
                col.AddParagraph("H3", _partTitle).CssClass = "ExerciseBookletPartTitle";
                col.AddParagraph("P", ResourceString("PrintExerciseBooklet.PartNotes")).CssClass = "ExerciseBookletPartNotes";
            }

            // Resetting the column index makes the first printable question open a fresh page. A
            // part therefore never shares a page with questions of the previous part.
            _columnIndex = 0;
            float currentPageRemainingHeight = 0;

            // Mode 1 forces a single column before the column width is derived. The width is the
            // print row width minus 10 per gap between columns, split evenly; for example, width
            // 700 with 2 columns gives (700 - 10) / 2 = 345.
            if (_parent.Mode == MODE_EXERCISE_BOOKING_SESSION)
                _test.ColumnsPerPrintPage = 1;

            // Fragen einzeln ausdrucken            
            _renderWidth = (PrintOptions.PrintPageRowWidth - (_test.ColumnsPerPrintPage - 1) * 10) / _test.ColumnsPerPrintPage;
            // i counts every session question, locked ones included. It drives the progress
            // percentage and the first-question check.
            int i = 0;
            foreach (TestSessionQuestion sq in part.SessionQuestions)
            {
                i++;
                Question q = sq.Question;

                // Questions locked for printing take no space and no number, but they still
                // advance the progress count.
                if (!q.LockedForPrinting)
                {
                    // A column index of 0 (start of a part) or one beyond the column count starts
                    // a new page with a full column height. Otherwise the question stays on the
                    // current page.
                    if (_columnIndex <= 0 || _columnIndex > _test.ColumnsPerPrintPage)
                    {
                        preferToOpenNewPage = true;
                        openNewPage = true;
                        currentPageRemainingHeight = Options.PageContentHeight;
                    }
                    else
                    {
                        preferToOpenNewPage = false;
                        openNewPage = false;
                    }

                    QuestionCategoryTopic topic = _parent.FindQuestionCategoryTopic(_dataLayer, q);
                    // The topic heading's height is included only when a topic was found and it is
                    // not the current topic object.
                    float qHeight = MeasureQuestion(q, topic != null && topic != _currentQuestionTopic);
                    // Because this is set for every question, the height compared below is always
                    // one full page content height. Each printable question also opens a column of
                    // its own.
                    preferToOpenNewPage = true;
                    // Worked example with 2 columns and page height 1000: one column is used and
                    // the question is 1200 high. Since 1200 < 2000 and no new page is pending, it
                    // is compared with 1000. It does not fit, so the remaining column is padded
                    // blank and a new page is started. A question 2000 or higher skips this check.
                    if (qHeight < Options.PageContentHeight * _test.ColumnsPerPrintPage && openNewPage == false)
                    {

                        float height = preferToOpenNewPage ? Options.PageContentHeight : (currentPageRemainingHeight + Options.PageContentHeight * (_test.ColumnsPerPrintPage - CurrentPage.CurrentColumn.ColumnNr));
                        if (qHeight > height) // genügend Platz für diese Aufgabe in aktueller Spalte?
                        {
                            FillCurrentPageWithMissingColumns();
                            openNewPage = true;
                        }
                    }

                    // A new page is added when one is required or when all columns are used. With
                    // 2 columns, the third question after a page break lands on a new page.
                    if (openNewPage || (preferToOpenNewPage && _columnIndex >= _test.ColumnsPerPrintPage))
                    {
                        AddPage().CssClass = "ExerciseBookletPage";
                        _columnIndex = 0;
                        preferToOpenNewPage = true;

                    }
                    // The column index advances before the column is added. After the second
                    // question on a two-column page it equals 2, so the next question takes the
                    // new-page branch.
                    if (preferToOpenNewPage)
                    {
                        _columnIndex++;
                        CurrentPage.AddColumn(_test.ColumnsPerPrintPage);
                        currentPageRemainingHeight = Options.PageContentHeight;
                    }
                    // In mode 1 the test title heads the part. Since i also counts locked
                    // questions, the heading appears only when the part's first session question
                    // is printable.
                    if (i == 1 && _parent != null && _parent.Mode == MODE_EXERCISE_BOOKING_SESSION)
                        CurrentPage.CurrentColumn.AddParagraph("H4", _test.TitleForLearners).CssClass = "ExerciseBookletQuestionTopic";

                    if (topic != null)
                    {
                        // The heading is emitted only when the topic Id differs from the last one
                        // printed.
                        if (_currentQuestionTopic == null || _currentQuestionTopic.Id != topic.Id)
                        {
                            _currentQuestionTopic = topic;
                            CurrentPage.CurrentColumn.AddParagraph("H4", topic.Name.GetText(LanguageId)).CssClass = "ExerciseBookletQuestionTopic";
                        }
                    }

                    // Information zur Frage anzeigen
                    if (_parent != null && (_parent.Mode == MODE_EXERCISE_BOOKING_SESSION))
                    {
                        QuestionCategorySeminar seminar = null;
                        QuestionCategoryTopic topic2 = null;
                        // The question's parent category must be a learning target; otherwise no
                        // seminar information is built.
                        QuestionCategoryLearningTarget learningTarget = _dataLayer.GetQuestionParentCategory(q.Id) as QuestionCategoryLearningTarget;
                        if (learningTarget != null)
                        {
                            QuestionCategory topicTemp = _dataLayer.GetSingleQuestionCategory(learningTarget.ParentId);
                            // The loop climbs by ParentId until it reaches a topic or a lookup
                            // returns null. The seminar search below works the same way, starting
                            // from the topic.
                            while (topicTemp != null && !(topicTemp is QuestionCategoryTopic))
                            {
                                topicTemp = _dataLayer.GetSingleQuestionCategory(topicTemp.ParentId);
                            }
                            topic2 = topicTemp as QuestionCategoryTopic;
                        }
                        if (topic2 != null)
                        {
                            QuestionCategory seminarTemp = _dataLayer.GetSingleQuestionCategory(topic2.ParentId);
                            while (seminarTemp != null && !(seminarTemp is QuestionCategorySeminar))
                            {
                                seminarTemp = _dataLayer.GetSingleQuestionCategory(seminarTemp.ParentId);
                            }
                            seminar = seminarTemp as QuestionCategorySeminar;
                        }

                        // Informationen aus der flachen Kategorie zur Frage anzeigen.
                        QuestionCategory rootFlatSpecial = _dataLayer.GetSpecialQuestionCategory(AppUser.MandantId, QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory, AppUser.UserId);

                        // Names of flat categories containing the question are joined with <br/>.
                        // A question in flat children A and C gives "A<br/>C".
                        string qcFlat = "";
                        if (rootFlatSpecial != null)
                        {
                            foreach (QuestionCategory child in rootFlatSpecial.Children)
                            {
                                if (child.ContainsQuestionId(q.Id, false) != null)
                                {
                                    if (qcFlat != "")
                                    {
                                        qcFlat += "<br/>";
                                    }
                                    qcFlat += child.Name.GetText(LanguageId, HtmlStringTools.EStripType.Tags, true);
                                }
                            }
                        }

                        {
                            string input = string.Empty;
                            // The seminar and learning-target text is written only when all three
                            // categories were found. Otherwise the row holds just a space followed
                            // by the flat category names.
                            if (seminar != null && topic2 != null && learningTarget != null)
                            {
                                input +=
                                    ResourceStringWithSeparator("lblSeminar") + " " + seminar.Name.GetText(LanguageId, true) + " + " +
                                    ResourceString("capLearningTargetName") + ": " + learningTarget.Name.GetText(LanguageId, true);
                            }

                            CurrentPage.CurrentColumn.AddParagraph("", (input) + " " + qcFlat).CssClass = "ExerciseBookletInformationRow";
                        }


                    }

                    // Frage rendern
                    RenderQuestion(q, ++_questionNr);

                    // Remaining-height bookkeeping: a question taller than a page is counted from
                    // a full page. With page height 1000, a 1200 question leaves -200.
                    if (qHeight > Options.PageContentHeight)
                        currentPageRemainingHeight = Options.PageContentHeight;
                    currentPageRemainingHeight -= qHeight;
                }

                // Integer percentage over all session questions, locked ones included; question 3
                // of 8 reports 37.
                if (feedback != null)
                    feedback(this, false, 100 * i / part.GetSessionQuestionsCount(), null, null);
            }

            // Falls letzte Seite noch nicht voll: auffüllen
            FillCurrentPageWithMissingColumns();
        }

        /// <summary>
        /// Pads the current page with blank columns until it has ColumnsPerPrintPage of them; with
        /// 3 columns and 1 used, two blank ones are added. It runs before a page break for a tall
        /// question and at the end of each part. If a part printed nothing, the index is 0 and a
        /// full set of blank columns goes onto whatever page is current.
        /// </summary>
        private void FillCurrentPageWithMissingColumns()
        {
            while (_columnIndex < _test.ColumnsPerPrintPage)
            {
                _columnIndex++;
                CurrentPage.AddColumn(_test.ColumnsPerPrintPage).AddParagraph("P", "&nbsp;");
            }
        }

        /// <summary>
        /// Calculates the height used to render the given question on a print page and column.
        /// </summary>
        /// <param name="q">Question to calculate</param>
        /// <param name="renderTopic">Sollte an dieser Stelle ein Topic Heading erzeugt werden? Wird für die Berechnung der
        /// insgesamt benötigten Gesamthöhe der Frage (mit allen Würfelräumen o.ä.) benötigt.
        /// Pagebreaks werden anhand der Berechnungen erzeugt → somit müssen diese Informationen der Berechnungen ausreichen
        /// um immer Seitenumbrüche an den logisch richtigen Stellen zu erzeugen!</param>
        /// <returns>Height of the rendered question</returns>
        private float MeasureQuestion(Question q, bool renderTopic)
        {
            // In mode 3 the reloaded question is measured, so the estimate covers the same content
            // that RenderQuestion prints.
            if (_parent != null && _parent.Mode == MODE_TEST_MANAGER)
                q = _dataLayer.GetQuestion(q.Id, new SerializeOptions()); // Original-Frage laden damit die Antwort enthalten ist


            float height = 0;

            // A topic heading is estimated as two lines of text plus cell padding above and below.
            if (renderTopic)
                height += Metrics.MeasureHtmlTextHeight("Topic", _renderWidth) * 2 + _renderCellPadding + _renderCellPadding;
            // Height of the question-number header row, one text line plus padding on both sides.
            height += Metrics.MeasureHtmlTextHeight("1 2", _renderWidth) + _renderCellPadding + _renderCellPadding;
            height += MeasureLayoutableElements(q.LayoutableElements, LanguageId, _renderWidth);
            height += MeasureSubQuestion(q);

            return height;
        }

        /// <summary>
        /// Adds up the heights of the element texts, recursing into nested questions. Each choice
        /// answer is measured at 80% of the width plus one padding, and each value part as one line
        /// plus padding. Open parts count only their texts. For example, four answers add their
        /// four heights and four paddings.
        /// </summary>
        private float MeasureSubQuestion(Question q)
        {
            float height = 0;
            foreach (QuestionElement element in q.QuestionElements)
            {
                height += MeasureLayoutableElements(element.LayoutableElements, LanguageId, _renderWidth);

                if (element is Question)
                    height += MeasureSubQuestion((Question)element);
                else
                    if (element is QuestionPartChoice)
                {
                    QuestionPartChoice qpc = (QuestionPartChoice)element;
                    foreach (AnswerPartChoice child in qpc.AnswerParts)
                    {
                        height += MeasureLayoutableElements(child.LayoutableElements, LanguageId, (float)(_renderWidth * 0.8));
                        height += _renderCellPadding;
                    }
                }
                else
                        if (element is QuestionPartValue)
                {
                    height += Metrics.MeasureHtmlTextHeight("_", _renderWidth);
                    height += _renderCellPadding;
                }
            }

            return height;
        }
        private void RenderQuestion(Question q, int questionNr)
        {
            // Each question starts with a two-cell header table: the running number on the left
            // half and the question's NumberSuffix on the right half.
            var columnParagraph = CurrentPage.CurrentColumn.AddParagraph("", "");
            ParagraphTable pt = columnParagraph.AddTable(null, null, null, null);
            pt.CssClass = "ExerciseBookletQuestionNrCell";

            TableRow tr = pt.AddRow("center");
            RowColumn rc;

            rc = tr.AddColumn("left", "50%");
            rc.CssClass = "ExerciseBookletQuestionNr";
            rc.AddParagraph("", "&nbsp;" + questionNr.ToString());

            rc = tr.AddColumn("right", "50%");
            rc.CssClass = "ExerciseBookletQuestionID";
            rc.AddParagraph("", q.NumberSuffix + "&nbsp;");

            // In mode 3 the question text comes from the reloaded copy, which includes the stored
            // answers.
            Question tmpQuestion = null;
            if (_parent != null && _parent.Mode == MODE_TEST_MANAGER)
                tmpQuestion = _dataLayer.GetQuestion(q.Id, new SerializeOptions()); // Original-Frage laden damit die Antwort enthalten ist
            this.RenderLayoutableElements(tmpQuestion != null ? tmpQuestion.LayoutableElements : q.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");

            int cnt = 0;
            // The sub-answer counter starts at 0 and is shared by reference through all recursion
            // levels.
            RenderSubQuestion(q, q, 0, ref cnt);
            CurrentPage.CurrentColumn.AddParagraph("P", "&nbsp;").CssClass = "ExerciseBookletSpacing";
        }

        private void RenderSubQuestion(Question q, Question parent, int subQ, ref int subQuestionNr)
        {
            // A question with exactly one element gets no sub-numbering, so a single value part
            // prints without a label. With three parts the labels run n.1, n.2 and n.3.
            bool single = (q.QuestionElements.Count == 1);
            Question tmpQuestion = null;
            if (_parent != null && _parent.Mode == MODE_TEST_MANAGER)
                tmpQuestion = _dataLayer.GetQuestion(q.Id, new SerializeOptions()); // Original-Frage laden damit die Antwort enthalten ist
            // Nested questions (subQ > 0) take their matching element from the parent copy,
            // replacing any copy loaded just above.
            if (subQ > 0)
                tmpQuestion = (Question)GetQuestionElement(parent, q.Id);

            foreach (QuestionElement element in q.QuestionElements)
            {
                // Element text comes from the copy when one exists, matched by Id. Choice and
                // value data still come from the session element.
                QuestionElement tmpElement = tmpQuestion != null ? GetQuestionElement(tmpQuestion, element.Id) : element;
                // Cloze types skip the full element text here. Their text is rendered in two calls
                // around the answer below.
                if (q.Type != Question.QuestionType.Cloze && q.Type != Question.QuestionType.ClozePulldown)
                    this.RenderLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");

                if (element is QuestionPartChoice)
                {
                    QuestionPartChoice qpc = (QuestionPartChoice)element;
                    // One selectable answer in a question that is not MultipleChoice counts as
                    // single choice. Single choice gets letter symbols and round brackets;
                    // otherwise digits and square brackets are used.
                    bool singleChoice = (qpc.SelectableAnswers == 1 && q.Type != Question.QuestionType.MultipleChoice);
                    if (q.Type == Question.QuestionType.ClozePulldown)
                    {
                        RenderFirstLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                        RenderQuestionPartChoice(qpc, tmpQuestion != null ? tmpQuestion : q, singleChoice, single ? subQuestionNr : ++subQuestionNr);
                        RenderLastLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                    }
                    else
                    {
                        RenderQuestionPartChoice(qpc, tmpQuestion != null ? tmpQuestion : q, singleChoice, single ? subQuestionNr : ++subQuestionNr);
                    }
                }
                else if (element is QuestionPartValue)
                {
                    bool valueQuestion = (q.Type == Question.QuestionType.Value);
                    if (q.Type == Question.QuestionType.Cloze)
                    {
                        RenderFirstLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                        RenderQuestionPartValue((QuestionPartValue)element, single ? subQuestionNr : ++subQuestionNr, valueQuestion);
                        RenderLastLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                    }
                    else
                    {
                        RenderQuestionPartValue((QuestionPartValue)element, single ? subQuestionNr : ++subQuestionNr, valueQuestion);
                    }
                }
                else if (element is QuestionPartOpen)
                {
                    RenderQuestionPartOpen((QuestionPartOpen)element, single ? subQuestionNr : ++subQuestionNr);
                }
                else if (element is Question)
                {
                    // A nested question uses up a sub number itself, and its parts continue the
                    // same count. If question 5 has a value part and then a nested question with
                    // two parts, the labels are 5.1, then 5.3 and 5.4.
                    ++subQ;
                    ++subQuestionNr;
                    RenderSubQuestion((Question)element, tmpQuestion != null ? tmpQuestion : q, subQ, ref subQuestionNr);
                }
            }
        }

        /// <summary>
        /// Renders each answer part in its own full-width table. In modes 1 and 3 it marks correct
        /// answers, and in mode 3 the answers given.
        /// </summary>
        private void RenderQuestionPartChoice(QuestionPartChoice qpc, Question tmpQuestion, bool singleChoice, int subQuestionNr)
        {
            string symbol = "";
            int i = 0;
            foreach (AnswerPartChoice acp in qpc.AnswerParts)
            {
                ++i;

                ParagraphTable pt = CurrentPage.CurrentColumn.AddParagraph("", "").AddTable("100%");

                // Only the first answer carries the label row; question 4, sub-answer 2 gives
                // "4.2:".
                if (subQuestionNr > 0 && i == 1)
                {
                    RowColumn rc = pt.AddRow("top").AddColumn("left", "100%");
                    rc.CssClass = "ExerciseBookletAnswerNr";
                    rc.AddParagraph("", string.Format("{0}.{1}:", _questionNr, subQuestionNr));
                }

                // Durchsichtsgemäss?
                bool correctAnswer = false;
                bool givenAnswer = false;
                if (_parent != null)
                {
                    if (_parent.Mode == MODE_EXERCISE_BOOKING_SESSION || _parent.Mode == MODE_TEST_MANAGER)
                    {
                        // The answer is correct if the first choice specification whose answer
                        // refers to this answer part says so.
                        foreach (AnswerSpecification spec in qpc.AnswerSpecifications)
                        {
                            if (spec is AnswerChoiceSpecification)
                            {
                                AnswerChoiceSpecification acs = (AnswerChoiceSpecification)spec;
                                if (acs.Answer is AnswerChoice)
                                {
                                    AnswerChoice ac = (AnswerChoice)acs.Answer;
                                    if (ac.AnswerPartId == acp.Id)
                                    {
                                        correctAnswer = acs.IsCorrectAnswer(ac);
                                        break;
                                    }
                                }
                            }
                        }
                        if (_parent.Mode == MODE_TEST_MANAGER)
                        {
                            // In mode 3 an answer counts as given when any stored session answer
                            // points at this answer part.
                            foreach (Answer a in qpc.Answers)
                            {
                                if (a is AnswerChoice)
                                    if (((AnswerChoice)a).AnswerPartId == acp.Id)
                                    {
                                        givenAnswer = true;
                                        break;
                                    }
                            }
                        }
                    }
                }

                TableRow tr = pt.AddRow("center");
                {
                    RowColumn rc = tr.AddColumn("left");
                    rc.CssClass = "ExerciseBookletAnswerNr";
                    // Symbols count up from 'a' or '1' by position, so the third answer is 'c' or
                    // '3'. A tenth answer in digit mode gets ':', the character after '9'.
                    symbol = ((char)((singleChoice ? 97 : 49) + (i - 1))).ToString();
                    // The given marker is added before the brackets are applied. A correct, given
                    // second answer shows "(b*)" for single choice or "[2*]" otherwise.
                    if ((_parent != null && _parent.Mode == MODE_TEST_MANAGER) && givenAnswer)
                    {
                        symbol += "*";
                    }
                    if (correctAnswer)
                    {
                        if (singleChoice)
                            symbol = "(" + symbol + ")";
                        else
                            symbol = "[" + symbol + "]";
                    }

                    rc.AddParagraph("P", symbol);

                    rc = tr.AddColumn("left");
                    rc.CssClass = "ExerciseBookletAnswerGap";
                    rc.AddParagraph("P", "-");

                    rc = tr.AddColumn("left");
                    rc.CssClass = "ExerciseBookletAnswerText";
                    // Answer text comes from the copy's matching answer part and falls back to the
                    // session part when no match exists.
                    if (tmpQuestion == null)
                        RenderLayoutableElements(acp.LayoutableElements, "", rc, LanguageId);
                    else
                    {
                        AnswerPartChoice tmpAcp = GetAnswerPartChoice(tmpQuestion, acp.Id);
                        if (tmpAcp == null)
                            RenderLayoutableElements(acp.LayoutableElements, "", rc, LanguageId);
                        else
                            RenderLayoutableElements(tmpAcp.LayoutableElements, "", rc, LanguageId);
                    }
                }
            }
        }

        private void RenderQuestionPartValue(QuestionPartValue qpv, int subQuestionNr, bool valueQuestion)
        {
            // The default is a blank fill-in line. It is prefixed with a label such as "3.1: "
            // when the part is numbered.
            string displayText = "_________________";
            if (subQuestionNr > 0)
                displayText = string.Format("{0}.{1}: ", _questionNr, subQuestionNr) + displayText;

            if (_parent != null)
            {
                if (_parent.Mode == MODE_EXERCISE_BOOKING_SESSION || _parent.Mode == MODE_TEST_MANAGER)
                {
                    // In modes 1 and 3 the blank line and its label are replaced by the expected
                    // answers.
                    displayText = "";
                    StringBuilder result = new StringBuilder();
                    string givenAnswer = string.Empty;
                    foreach (AnswerSpecification spec in qpv.AnswerSpecifications)
                    {
                        if (spec is AnswerValueSpecification)
                        {
                            AnswerValue a = null;
                            // The given answer is taken from the first stored answer and read
                            // according to each specification's type. When there are several
                            // specifications, the last one sets it.
                            if (qpv.Answers.Count > 0)
                                a = (AnswerValue)qpv.Answers[0];
                            AnswerValueSpecification avs = (AnswerValueSpecification)spec;
                            if (avs.Answer is AnswerValueText)
                            {
                                AnswerValueText avt = (AnswerValueText)avs.Answer;
                                if (result.Length > 0)
                                    result.Append("; ");
                                result.Append(avt.GetText(LanguageId));
                                if (a != null)
                                {
                                    givenAnswer = ((AnswerValueText)a).GetText(LanguageId);
                                }
                            }
                            else if (avs.Answer is AnswerValueNumber)
                            {
                                AnswerValueNumber avn = (AnswerValueNumber)avs.Answer;
                                if (result.Length > 0)
                                    result.Append("; ");
                                // A range whose bounds are equal prints as one value, so 5 to 5
                                // gives "5" and 3 to 7 gives "3 - 7".
                                if (avn.LowerBound == avn.UpperBound)
                                {
                                    result.Append(avn.LowerBound);
                                    if (a != null)
                                    {
                                        givenAnswer = ((AnswerValueNumber)a).LowerBound.ToString();
                                    }
                                }
                                else
                                {
                                    result.Append(avn.LowerBound).Append(" - ").Append(avn.UpperBound);
                                    if (a != null)
                                    {
                                        givenAnswer = ((AnswerValueNumber)a).LowerBound + " - " + ((AnswerValueNumber)a).UpperBound;
                                    }
                                }
                            }
                            else if (avs.Answer is AnswerValueDate)
                            {
                                AnswerValueDate avd = (AnswerValueDate)avs.Answer;
                                if (result.Length > 0)
                                    result.Append("; ");
                                if (a != null)
                                {
                                    givenAnswer = ((AnswerValueDate)a).LowerBound.ToString(Options.DateFormat);
                                }
                                result.Append(avd.LowerBound.ToString(Options.DateFormat));
                            }
                        }
                    }

                    // Specifications 5 and 3 to 7 with a given answer of 4 to 4 give "[5; 3 - 7] -
                    // *4 - 4", the given answer being formatted for the last specification.
                    displayText = "[" + result.ToString() + "]";
                    if (givenAnswer != string.Empty)
                        displayText = displayText + " - *" + givenAnswer;
                }
            }

            // A Value question gets its own table row. Otherwise the text is appended, after a
            // space, to the column's current paragraph.
            if (valueQuestion)
            {
                RowColumn column = CurrentPage.CurrentColumn.AddParagraph("", "").AddTable(null, null, null, null).AddRow("top").AddColumn("left");
                column.CssClass = "ExerciseBookletAnswerText";
                column.AddParagraph("", displayText);
            }
            else
                CurrentPage.CurrentColumn.CurrentParagraph.Text += " " + displayText;
        }

        private void RenderQuestionPartOpen(QuestionPartOpen qpo, int subQuestionNr)
        {
            string displayText = "_________________";
            AnswerOpenSpecification spec = null;
            // With exactly one open specification, the single blank line becomes three writing
            // lines.
            if (qpo.AnswerSpecifications.Count == 1 && qpo.AnswerSpecifications[0] is AnswerOpenSpecification)
            {
                displayText = string.Empty;
                spec = (AnswerOpenSpecification)qpo.AnswerSpecifications[0];
                // Each line has LettersPerLine underscores and ends with a line break; with 40
                // letters this gives three rows of 40.
                int lineCount = 3;
                for (; lineCount > 0; lineCount--)
                {
                    displayText = displayText + string.Empty.PadRight(PrintOptions.LettersPerLine, '_') + "\r\n";
                }
            }
            if (subQuestionNr > 0)
                displayText = string.Format("{0}.{1}: ", _questionNr, subQuestionNr) + displayText;

            if (_parent != null)
            {
                if (_parent.Mode == MODE_EXERCISE_BOOKING_SESSION || _parent.Mode == MODE_TEST_MANAGER)
                {
                    // In modes 1 and 3 the writing lines and label are dropped, and only a
                    // non-empty given answer is shown.
                    displayText = "";
                    AnswerValueText tmpAnswer = null;


                    if (qpo.Answers.Count > 0)
                        tmpAnswer = (AnswerValueText)qpo.Answers[0];
                    if (tmpAnswer != null)
                    {
                        string givenAnswer = tmpAnswer.GetText(LanguageId);
                        if (givenAnswer != "")
                        {
                            const string formatCorrect = "[{0}]\r\n";
                            const string formatIncorrect = "{0}\r\n";
                            // Brackets mark the given answer when the owning question as a whole,
                            // reached through the part, counts as answered correctly.
                            string format = qpo.Question.IsAnsweredCorrectly() ? formatCorrect : formatIncorrect;
                            displayText += string.Format(format, givenAnswer);
                        }
                    }
                }
            }
            {
                ParagraphTable pt = CurrentPage.CurrentColumn.AddParagraph("", "").AddTable();
                RowColumn column = pt.AddRow("top").AddColumn("left");
                column.CssClass = "ExerciseBookletAnswerText";
                column.AddParagraph("", displayText);

                if (_parent != null)
                {
                    // In modes 1 and 3 a non-empty model solution adds a label row and a solution
                    // row below the answer.
                    if (_parent.Mode == MODE_EXERCISE_BOOKING_SESSION || _parent.Mode == MODE_TEST_MANAGER)
                    {
                        if (spec != null)
                        {
                            string solution = ((AnswerValueText)spec.Answer).GetText(LanguageId);
                            if (solution != string.Empty)
                            {
                                RowColumn column2 = pt.AddRow("top").AddColumn("left");
                                column2.CssClass = "ExerciseBookletAnswerText";
                                column2.AddParagraph("", ResourceStringWithSeparator("PrintExerciseBooklet.Solution"));

                                RowColumn column3 = pt.AddRow("top").AddColumn("left");
                                column3.CssClass = "ExerciseBookletAnswerText";
                                column3.AddParagraph("", solution);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Searches the choice parts among the question's layoutable elements for an answer part
        /// with this Id. It returns the first match, or null so callers can fall back.
        /// </summary>
        private AnswerPartChoice GetAnswerPartChoice(Question q, Guid id)
        {
            foreach (LayoutableElement le in q.LayoutableElements)
            {
                if (le is QuestionPartChoice)
                {
                    foreach (AnswerPartChoice acp in ((QuestionPartChoice)le).AnswerParts)
                    {
                        if (acp.Id == id)
                            return acp;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks only at the question's direct elements and returns the first with this Id, or
        /// null.
        /// </summary>
        private QuestionElement GetQuestionElement(Question q, Guid id)
        {
            foreach (QuestionElement e in q.QuestionElements)
            {
                if (e.Id == id)
                    return e;
            }
            return null;
        }
    }
}
