/*
 * Builds a printable fact sheet for one question and appends its content and answers.
 * RenderQuestion climbs the category tree from the question's learning target to its topic and
 * seminar. It collects the matching flat category names, difficulty, exclusions, answer
 * statistics, distractor percentages, solution, test usage and author, and lays them out as
 * label/value rows on one new page. RenderSubQuestion then adds the question text and answer parts
 * below the table. RenderObjectToWriter sets LanguageId and Options before calling RenderQuestion,
 * because every step reads them. PrintQuestionTreeRendering sets AppUser and Options itself, calls
 * RenderQuestion directly and does its own XML output.
 */
using ABCpdf;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas
{
    public class PrintQuestionRendering : PrintRendering
    {
        public PrintQuestionRendering(DataLayer dataLayer) : base(dataLayer) { }

        /// <summary>
        /// Used by PrintQuestionTreeRendering, which sets AppUser, Options and page numbering on
        /// this child before calling RenderQuestion.
        /// </summary>
        public PrintQuestionRendering(PrintQuestionTreeRendering parent) : base(parent) { }

        /// <summary>
        /// Output order is the paged print markup first, then a "preview" title div, then the plain
        /// HTML rendering of the same question. The id must be a Guid string, otherwise the Guid
        /// constructor throws before anything is written.
        /// </summary>
        public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            // Both must be set before rendering, since RenderQuestion and the part renderers read
            // LanguageId and Options.DateFormat.
            LanguageId = languageId;
            Options = options;
            Question q = _dataLayer.GetQuestion(new Guid(id), new SerializeOptions());
            if (q != null)
            {
                RenderQuestion(q);
            }
            else
            {
                base.RenderObjectToWriter(id, languageId, options, w, feedback);
            }

            // Pages added by RenderQuestion become XML under Root, and then they are written out
            // ahead of the preview block.
            RenderToXML(Root);
            RenderToWriter(w);

            XmlDocument headerXml = new XmlDocument();
            XmlNode titleNode = headerXml.CreateElement("div");
            XmlAttribute titleAttributeClass = headerXml.CreateAttribute(ATTR_CLASS);

            titleAttributeClass.Value = "QuestionPreview";

            titleNode.Attributes.Append(titleAttributeClass);
            titleNode.InnerText = AppUser.ResourceString("AdminTool.General.Preview");

            // The title div is written straight into the same writer, after the print markup
            // already written to it.
            XmlWriter xWriter = new XmlTextWriter(w);

            titleNode.WriteTo(xWriter);

            // The HTML rendering prefers only the requested language.
            LanguagePrefs prefs = new LanguagePrefs();
            prefs.AddPreferredLanguage(languageId);

            RenderOptions renderOptions = new RenderOptions();
            HtmlRendering.RenderToWriter(q, prefs, renderOptions, w, "", AppUser);
        }

        /// <summary>
        /// Adds exactly one page, plus a header if a topic ancestor is found. A fixed sequence of
        /// setting rows fills a table, and the question body follows in the same column. If the
        /// direct parent is not a learning target, all three ancestor lookups stay null and their
        /// rows and the header are omitted.
        /// </summary>
        public void RenderQuestion(Question q)
        {
            //setup parents
            QuestionCategorySeminar topCategoryParent = null;
            QuestionCategoryTopic currentCategoryParent = null;
            QuestionCategoryLearningTarget learnCategoryParent = _dataLayer.GetQuestionParentCategory(q.Id) as QuestionCategoryLearningTarget;

            //get parents
            if (learnCategoryParent != null)
            {
                // Walks ParentId upward, skipping categories of other kinds, until a topic is
                // reached or the chain ends with null.
                QuestionCategory cat = _dataLayer.GetSingleQuestionCategory(learnCategoryParent.ParentId);

                while (cat != null && !(cat is QuestionCategoryTopic))
                {
                    cat = _dataLayer.GetSingleQuestionCategory(cat.ParentId);
                }

                currentCategoryParent = cat as QuestionCategoryTopic;
            }

            if (currentCategoryParent != null)
            {
                // Same upward walk, starting above the topic and stopping at the first seminar.
                QuestionCategory cat = _dataLayer.GetSingleQuestionCategory(currentCategoryParent.ParentId);

                while (cat != null && !(cat is QuestionCategorySeminar))
                {
                    cat = _dataLayer.GetSingleQuestionCategory(cat.ParentId);
                }

                topCategoryParent = cat as QuestionCategorySeminar;
            }

            // hack to find categories
            QuestionCategory flatQuestionCategory = _dataLayer.GetSpecialQuestionCategory(AppUser.MandantId,
                Veldabex.BizObjects.Tas.Categories.QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory,
                AppUser.UserId);
            // Comma-joined names of the direct children of the flat category that contain the
            // question. For example, matching children "Math" and "Algebra" give "Math, Algebra".
            // If nothing matches, the string stays empty and the row shows the "None" resource.
            String categories = "";
            if (flatQuestionCategory != null)
            {
                foreach (QuestionCategory item in flatQuestionCategory.Children)
                {
                    if (item.ContainsQuestionId(q.Id, false) != null)
                    {
                        if (categories != "")
                        {
                            categories += ", ";
                        }
                        categories += item.Name.GetText(LanguageId, HtmlStringTools.EStripType.None, true);
                    }
                }
            }
            // The header holds the topic name as an H2. Without a topic the page has no header.
            DocumentPage newPage = AddPage();
            if (currentCategoryParent != null)
            {
                newPage.Header = "<H2 class='QuestionTitle'>" + (currentCategoryParent.Name != null ? (currentCategoryParent.Name.GetText(LanguageId)) : "") + "</H2>";
                newPage.Header += "<br/>";
            }

            PageColumn pageCol = newPage.AddColumn(4);
            ParagraphTable table = pageCol.AddParagraph("", null).AddTable(null, "0", "1px", "3px");

            if (topCategoryParent != null)
            {
                // Colspan "3" on the value lets it stretch across the width that three cells take
                // in the four-cell rows built by the seven-argument overload.
                RenderSetting(table, "lblSeminar", topCategoryParent.Name != null ? topCategoryParent.Name.GetText(LanguageId) : "", "", "", "3", "QuestionSetting", "QuestionValueBold");
            }
            if (learnCategoryParent != null)
            {
                RenderSetting(table, "capLearningTargetName", learnCategoryParent.Name != null ? learnCategoryParent.Name.GetText(LanguageId) : "", "", "", "3", "QuestionSetting", "QuestionValueBold");
            }
            RenderSetting(table, "PrintQuestionRendering.QuestionName", q.Name != null ? q.Name.GetText(LanguageId) : "", "", "", "3", "QuestionSetting", "QuestionValueBold");
            RenderSetting(table, "PrintQuestionRendering.QuestionNumber", q.NumberSuffix.ToString(), "", "", "3", "QuestionSetting", "QuestionValueBold");
            // All-empty arguments produce a spacer row with non-breaking spaces in both cells.
            RenderSetting(table, "", "", "");
            String difficulty = "";
            // Any difficulty value outside the three cases leaves the string empty, so the row
            // shows a non-breaking space.
            switch (q.Difficulty)
            {
                case Question.QuestionDifficulty.Easy:
                    difficulty = AppUser.ResourceString("AdminQuestionGeneralSettings.DifficultyEasy");
                    break;
                case Question.QuestionDifficulty.Middle:
                    difficulty = AppUser.ResourceString("AdminQuestionGeneralSettings.DifficultyMedium");
                    break;
                case Question.QuestionDifficulty.Hard:
                    difficulty = AppUser.ResourceString("AdminQuestionGeneralSettings.DifficultyHard");
                    break;
                default:
                    break;
            }

            RenderSetting(table, "PrintQuestionRendering.Difficulty", difficulty, "", "PrintQuestionRendering.Ranking", q.RatingCoefficient.ToString(), "");

            // Starts with the "no excluded questions" text only when the list is null or empty.
            // Otherwise the string starts empty and collects the number suffixes of the exclusions
            // that can be loaded, for example "12, 40". Ids that do not load are skipped. If none
            // load, the cell falls back to a non-breaking space.
            String excludedQuestions = q.ExcludingQuestions == null || q.ExcludingQuestions.Count == 0 ? AppUser.ResourceString("PrintQuestionRendering.NoExcludedQuestions") : string.Empty;
            if (q.ExcludingQuestions != null)
            {
                foreach (Guid excludedId in q.ExcludingQuestions)
                {
                    Question excludedQuestion = _dataLayer.GetQuestion(excludedId, SerializeOptions.NoContent);
                    if (excludedQuestion != null)
                    {
                        if (excludedQuestions != string.Empty)
                        {
                            excludedQuestions += ", ";
                        }
                        excludedQuestions += excludedQuestion.NumberSuffix.ToString();
                    }
                }
            }
            RenderSetting(table, "AdminQuestionsSearch.Catgegories", categories, "AdminTestQuestionPreview.None", "PrintQuestionRendering.ExcludedQuestions", excludedQuestions, "");
            RenderSetting(table, "AdminQuestionSpecificSingleChoice.IsPoll", q.PollOnly ? AppUser.ResourceString("txtJa") : AppUser.ResourceString("txtNein"), "", "PrintQuestionRendering.LockedForPrinting", q.LockedForPrinting ? AppUser.ResourceString("txtJa") : AppUser.ResourceString("txtNein"), "");
            RenderSetting(table, "AdminQuestionInfo.Locked", q.Locked ? AppUser.ResourceString("txtJa") : AppUser.ResourceString("txtNein"), "");

            int right = 0, wrong = 0;
            // Negative counts from the statistics call are clamped to 0 before display.
            _dataLayer.GetQuestionStatistics(q.Id, out right, out wrong);
            if (right < 0) right = 0;
            if (wrong < 0) wrong = 0;
            RenderSetting(table, "PrintQuestionRendering.QuestionAnsweredRight", right.ToString(), "0", "PrintQuestionRendering.QuestionAnsweredWrong", wrong.ToString(), "0");

            // Distractor statistics exist only for choice questions. The cast requires the data
            // layer to be a DataLayerDb and throws InvalidCastException otherwise.
            if (q.Type == Question.QuestionType.SingleChoice || q.Type == Question.QuestionType.MultipleChoice)
            {
                DataTable dt = ((DataLayerDb)_dataLayer).GetStatsQuestion(q.Id, null, null);
                string statsOfDistractors = String.Empty;

                // Holds the number of answer specifications of the first QuestionPart. It is
                // decremented per letter, so it limits how many letters are printed.
                int choicePartId = 0;
                foreach (QuestionElement qe in q.QuestionElements)
                {
                    if (qe is QuestionPart)
                    {
                        choicePartId = ((QuestionPart)qe).AnswerSpecifications.Count;
                        break;
                    }
                }
                // only the first part is used since answerX_Count is not part specific

                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    int nbrAnswered = WELRODOR.Utils.CommonHelper.GetInt(row["answered_Count"], 0);
                    if (nbrAnswered > 0)
                    {
                        // Letters A through H, so at most eight entries even if the part has more
                        // specifications. Each entry is 100*|count|/answered using integer
                        // division. For example, 40 answered with answerA_Count 10 gives "A =
                        // 25%". With three specifications only A, B and C appear. If
                        // answered_Count is 0 or missing, the string stays empty.
                        for (char letter = 'A'; letter < 'I'; letter++)
                        {
                            if (choicePartId == 0) break;
                            int answerCnt = WELRODOR.Utils.CommonHelper.GetInt(row["answer" + letter + "_Count"], 0);
                            statsOfDistractors += String.Format("{0} = {1}%&nbsp;&nbsp;&nbsp;", letter, (100 * Math.Abs(answerCnt) / nbrAnswered));
                            choicePartId--;
                        }
                    }
                }

                RenderSetting(table, "PrintQuestionRendering.Distraktorenstatistik", statsOfDistractors, "", "", "3");

            }

            String solution = string.Empty;
            // Concatenates the texts of all solution layout elements in the current language. With
            // no solution, the cell shows a non-breaking space.
            if (q.Solution != null && q.Solution.LayoutableElements.Count > 0)
            {
                solution = MultilingualText.GetAllTexts(q.Solution.LayoutableElements, LanguageId);
            }
            RenderSetting(table, "PrintQuestionRendering.Solution", solution, "", "", "3");

            RenderSetting(table, "PrintQuestionRendering.Description", q.Description != null ? (q.Description.GetText(LanguageId)) : "", "", "", "3");

            // Same DataLayerDb cast as above. With exactly one containing test, the cell shows
            // that test's title. A null or 1 assignmentType appends " (z)", other integers append
            // " (d)", and an unparseable value appends nothing. With zero or several tests, only
            // the row count is shown, for example "3".
            DataTable dtQuestionInTest = ((DataLayerDb)_dataLayer).GetTestTableByQuestion(q.Id);
            string testCount = string.Empty;
            if (dtQuestionInTest.Rows.Count == 1)
            {
                foreach (DataRow dr in dtQuestionInTest.Rows)
                {
                    int assignment = 0;
                    string testTitle = dr["title"].ToString();

                    if (!(string.IsNullOrEmpty(testTitle)))
                    {
                        if (testCount != string.Empty) testCount += ", ";

                        testCount += testTitle;

                        if (dr["assignmentType"] == System.DBNull.Value)
                        {
                            testCount += " (z)";
                        }
                        else if (int.TryParse(dr["assignmentType"].ToString(), out assignment))
                        {
                            testCount += assignment == 1 ? " (z)" : " (d)";
                        }
                    }
                }
            }
            else
            {
                testCount = dtQuestionInTest.Rows.Count.ToString();
            }
            RenderSetting(table, "PrintQuestionRendering.Occurence", testCount, "", "", "3");

            RenderSetting(table, "", "", "");
            // The author is the creator when no modifier id is stored, otherwise the modifier. The
            // date comes from Modified in both cases. An empty name falls back to the
            // anonymized-user resource, and a missing date to the "no date" resource.
            if (!q.ModifiedByUserId.HasValue)
                RenderSetting(table, "AdminQuestionInfo.ModificationAuthor", GetAuthorNameById(q.CreatedByUserId), "AdminTool.DefaultValues.DeletedUserSettings.AnonimiziedUserName", "AdminQuestionInfo.ModificationDate", q.Modified.HasValue ? q.Modified.Value.ToString() : "", "AdminQuestionInfo.NoDate");
            else
                RenderSetting(table, "AdminQuestionInfo.ModificationAuthor", GetAuthorNameById(q.ModifiedByUserId), "AdminTool.DefaultValues.DeletedUserSettings.AnonimiziedUserName", "AdminQuestionInfo.ModificationDate", q.Modified.HasValue ? q.Modified.Value.ToString() : "", "AdminQuestionInfo.NoDate");
            RenderSetting(table, "", "", "");

            // Question text and answers go into the same column, below the settings table.
            RenderSubQuestion(q, pageCol);
        }

        /// <summary>
        /// Two-cell row with default CSS classes and no colspans.
        /// </summary>
        private void RenderSetting(ParagraphTable table, String nameResId, String value, String emptyResId)
        {
            RenderSetting(table, nameResId, value, emptyResId, "", "");
        }
        private void RenderSetting(ParagraphTable table, string nameResId, string value, string emptyResId, string colspanName, string colspanValue)
        {
            RenderSetting(table, nameResId, value, emptyResId, colspanName, colspanValue, "QuestionSetting", "QuestionValue");
        }
        /// <summary>
        /// Builds a label cell and a value cell. An empty nameResId gives a non-breaking space
        /// label. An empty value shows the emptyResId resource, or a non-breaking space if that is
        /// empty too. Colspan strings are passed through unchanged, so "" sets no span.
        /// </summary>
        private void RenderSetting(ParagraphTable table, string nameResId, string value, string emptyResId, string colspanName, string colspanValue, string labelCss, string valueCss)
        {
            TableRow row = table.AddRow("top");

            RowColumn cellName = row.AddColumn("left", "");
            cellName.ColSpan = colspanName;
            cellName.Attributes["valign"] = "top";
            cellName.CssClass = labelCss;
            cellName.AddParagraph("", (nameResId != "" ? AppUser.ResourceString(nameResId) : "&nbsp;"));

            RowColumn cellValue = row.AddColumn("left", "");
            cellValue.ColSpan = colspanValue;
            cellValue.CssClass = valueCss;
            if (value != "")
                cellValue.AddParagraph("", value);
            else
                cellValue.AddParagraph("", (emptyResId != "" ? AppUser.ResourceString(emptyResId) : "&nbsp;"));
        }
        /// <summary>
        /// Four-cell row holding two label/value pairs side by side, with the same empty-value
        /// fallbacks as the two-cell overload. Its CSS classes are fixed and it sets no colspans.
        /// </summary>
        private void RenderSetting(ParagraphTable table, String nameResId1, String value1, String emptyResId1, String nameResId2, String value2, String emptyResId2)
        {
            TableRow row = table.AddRow("top");

            RowColumn nameCell1 = row.AddColumn("left", "");
            nameCell1.Attributes["valign"] = "top";
            nameCell1.CssClass = "QuestionSetting";
            nameCell1.AddParagraph("", (nameResId1 != "" ? AppUser.ResourceString(nameResId1) : "&nbsp;"));

            RowColumn valueCell1 = row.AddColumn("left", "");
            valueCell1.CssClass = "QuestionValue";
            if (value1 != "")
                valueCell1.AddParagraph("", value1);
            else
                valueCell1.AddParagraph("", (emptyResId1 != "" ? AppUser.ResourceString(emptyResId1) : "&nbsp;"));

            RowColumn nameCell2 = row.AddColumn("left", "");
            nameCell2.Attributes["valign"] = "top";
            nameCell2.CssClass = "QuestionSetting";
            nameCell2.AddParagraph("", (nameResId2 != "" ? AppUser.ResourceString(nameResId2) : "&nbsp;"));

            RowColumn valueCell2 = row.AddColumn("left", "");
            valueCell2.CssClass = "QuestionValue";
            if (value2 != "")
                valueCell2.AddParagraph("", value2);
            else
                valueCell2.AddParagraph("", (emptyResId2 != "" ? AppUser.ResourceString(emptyResId2) : "&nbsp;"));
        }

        /// <summary>
        /// Each call adds a type heading and the question text, so nested questions repeat both at
        /// every level. For each non-question element, its text is rendered before the answers,
        /// except in Cloze and ClozePulldown questions. In those, the matching branch places the
        /// element's first layout elements before the answers and its last ones after. Other
        /// combinations show only the answers.
        /// </summary>
        private void RenderSubQuestion(Question q, PageColumn col)
        {
            col.AddParagraph("H4", Question.GetTypeName(q.Type, AppUser)).CssClass = "QuestionType";
            RenderLayoutableElements(q.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");

            foreach (QuestionElement qe in q.QuestionElements)
            {
                if (qe is Question)
                    RenderSubQuestion((Question)qe, col);
                else
                {
                    if (q.Type != Question.QuestionType.Cloze && q.Type != Question.QuestionType.ClozePulldown)
                    {
                        RenderLayoutableElements(qe.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                    }

                    if (qe is QuestionPartChoice)
                    {
                        QuestionPartChoice qpc = (QuestionPartChoice)qe;
                        // True only when exactly one answer is selectable and the question is not
                        // MultipleChoice. It selects round brackets "( )" instead of square
                        // brackets "[ ]".
                        bool singleChoice = qpc.SelectableAnswers == 1 && q.Type != Question.QuestionType.MultipleChoice;

                        if (q.Type == Question.QuestionType.ClozePulldown)
                        {
                            RenderFirstLayoutableElements(qe.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                            col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                            RenderQuestionPartChoice(qpc, singleChoice, col);
                            RenderLastLayoutableElements(qe.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                        }
                        else
                        {
                            col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                            RenderQuestionPartChoice(qpc, singleChoice, col);
                        }
                    }
                    else if (qe is QuestionPartValue)
                    {
                        if (q.Type == Question.QuestionType.Cloze)
                        {
                            RenderFirstLayoutableElements(qe.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                            col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                            RenderQuestionPartValue((QuestionPartValue)qe, col);
                            RenderLastLayoutableElements(qe.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                        }
                        else
                        {
                            col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                            RenderQuestionPartValue((QuestionPartValue)qe, col);
                        }
                    }
                    else if (qe is QuestionPartOpen)
                    {
                        col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                        RenderQuestionPartOpen((QuestionPartOpen)qe, col);
                    }
                }
            }
        }

        /// <summary>
        /// Returns without adding a table when there are no answer parts. Each answer part becomes
        /// a row with a marker cell, a dash cell and the answer text.
        /// </summary>
        private void RenderQuestionPartChoice(QuestionPartChoice qpc, bool singleChoice, PageColumn pageCol)
        {
            if (qpc.AnswerParts.Count <= 0) return;

            ParagraphTable table = pageCol.AddParagraph("", "").AddTable(null, null, null, null);

            foreach (AnswerPartChoice item in qpc.AnswerParts)
            {
                TableRow row = table.AddRow("top");
                bool isCorrect = false;
                // Correctness comes from the first choice specification whose answer points at
                // this answer part. Without a match, the part is shown as not correct.
                foreach (AnswerSpecification aspec in qpc.AnswerSpecifications)
                {
                    if (aspec is AnswerChoiceSpecification)
                    {
                        AnswerChoiceSpecification aChoiceSpec = (AnswerChoiceSpecification)aspec;
                        if (aChoiceSpec.Answer is AnswerChoice)
                        {
                            AnswerChoice ansChoice = (AnswerChoice)aChoiceSpec.Answer;
                            if (ansChoice.AnswerPartId == item.Id)
                            {
                                isCorrect = aChoiceSpec.IsCorrectAnswer(ansChoice);
                                break;
                            }
                        }
                    }
                }

                // Answer nr
                RowColumn cellNr = row.AddColumn("left", null);
                cellNr.CssClass = "ExerciseBookletAnswerNr";
                    // For example, a correct option in a multiple choice question gives "[x]", and
                    // a wrong single-choice option gives "(&nbsp;)".
                    string answerNumString = !singleChoice ? "[" : "(";
                    answerNumString += isCorrect ? "x" : "&nbsp;";
                    answerNumString += !singleChoice ? "]" : ")";

                    cellNr.AddParagraph("", answerNumString);

                    cellNr = row.AddColumn("left", null);
                    cellNr.AddParagraph("", "-");

                RowColumn cellText = row.AddColumn("left", null);
                cellText.CssClass = "ExerciseBookletAnswerText";
                RenderLayoutableElements(item.LayoutableElements, cellText, LanguageId, null);
            }
        }

        /// <summary>
        /// One paragraph per value specification, with different formatting per answer kind.
        /// Specifications of other kinds are skipped.
        /// </summary>
        private void RenderQuestionPartValue(QuestionPartValue qpv, PageColumn col)
        {
            foreach (AnswerSpecification aspec in qpv.AnswerSpecifications)
            {
                if (aspec is AnswerValueSpecification)
                {
                    AnswerValueSpecification aValueSpec = (AnswerValueSpecification)aspec;
                    if (aValueSpec.Answer is AnswerValueText)
                        col.AddParagraph("P", "- " + ((AnswerValueText)aValueSpec.Answer).GetText(LanguageId));
                    else if (aValueSpec.Answer is AnswerValueNumber)
                    {
                        AnswerValueNumber aNum = (AnswerValueNumber)aValueSpec.Answer;

                        // Equal bounds print one number, for example "- 5". Otherwise a range such
                        // as "- 3 ... 5" is printed.
                        if (aNum.LowerBound == aNum.UpperBound)
                            col.AddParagraph("P", "- " + aNum.LowerBound.ToString());
                        else
                            col.AddParagraph("P", "- " + aNum.LowerBound.ToString() + " ... " + aNum.UpperBound);
                    }
                    else if (aValueSpec.Answer is AnswerValueDate)
                    {
                        // Uses Options.DateFormat with every 'y' removed for dates without a year,
                        // so "dd.MM.yyyy" becomes "dd.MM.". Unlike other answers, these lines have
                        // no "- " prefix.
                        col.AddParagraph("P", ((AnswerValueDate)aValueSpec.Answer).LowerBound.ToString(((AnswerValueDate)aValueSpec.Answer).WhithoutYear ? Options.DateFormat.Replace("y", "") : Options.DateFormat));
                    }
                }
            }
        }

        /// <summary>
        /// For each open specification, prints the optional model answer text, the keywords with
        /// their internal separator replaced by commas, and the minimum word count.
        /// </summary>
        private void RenderQuestionPartOpen(QuestionPartOpen qpo, PageColumn col)
        {
            foreach (AnswerSpecification aspec in qpo.AnswerSpecifications)
            {
                if (aspec is AnswerOpenSpecification)
                {
                    AnswerOpenSpecification aOpenSpec = (AnswerOpenSpecification)aspec;
                    if (aOpenSpec.Answer is AnswerValueText)
                        col.AddParagraph("P", "- " + ((AnswerValueText)aOpenSpec.Answer).GetText(LanguageId));
                    
                    col.AddParagraph("P", String.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.KeyWords"), aOpenSpec.KeyWords.GetText(LanguageId).Replace(AnswerOpenSpecification.KeyWordsSeparator, ',')));
                    col.AddParagraph("P", String.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.MinWordCount"), aOpenSpec.MinWordCount));
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the id is null or no user row is found, which makes the
        /// caller show the anonymized-user text. Otherwise returns "firstname lastname".
        /// </summary>
        private String GetAuthorNameById(int? nAuthorIntCnt)
        {
            if (!nAuthorIntCnt.HasValue)
                return "";

            DataRow row = BOUser.SelectByID(nAuthorIntCnt.Value);

            if (row == null)
                return "";

            return row["firstname"] + " " + row["lastname"];
        }

        /// <summary>
        /// Returns the answer specification count of the first QuestionPart, or 0 if the question
        /// has none.
        /// </summary>
        private int GetAnswerPartCount(Question q)
        {
            int partCount = 0;

            foreach (QuestionElement qe in q.QuestionElements)
            {
                if (qe is QuestionPart)
                {
                    return ((QuestionPart)qe).AnswerSpecifications.Count;
                }
            }

            return partCount;
        }
    }
}
