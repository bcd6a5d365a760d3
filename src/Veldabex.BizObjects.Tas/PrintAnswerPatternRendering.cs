/*
 * Prints a test session as an answer sheet, an evaluation sheet or a results page, picked by a
 * mode number. RenderObjectToWriter reads a session id with an optional ",mode" suffix and loads
 * the session and its test. Mode 4 hands the session to TestResultsRendering. The other modes
 * build pages through RenderTestSession, then one part at a time, then each question and its
 * sub-parts, before the page tree is written out. The fields _test, _columnIndex, _lines,
 * _currentTable, _currentQuestionTopic and _questionNr hold the layout state between these calls.
 * NextColumn opens a new page when the current one is full, and it reads _test, so _test must be
 * set before any part is rendered.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Users;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.DataLayers;

namespace Veldabex.BizObjects.Tas
{
	/// <summary>
	/// Each question becomes a row with its number followed by choice letters, a value cell or an
	/// open-answer cell. Rows fill fixed-width columns, and the columns fill pages. The mode
	/// decides whether blank boxes are printed or the correct answers are shown.
	/// </summary>
	public class PrintAnswerPatternRendering : PrintRendering
	{
		/// <summary>
		/// The Mode setter accepts only values from 0 to MODE_MAX, and MODE_MAX equals the highest
		/// mode, so any new mode also needs MODE_MAX raised.
		/// </summary>
		public const int MODE_ANSWER_PATTERN = 0;
		public const int MODE_EVALUATION_PATTERN = 1;
		public const int MODE_TEST_RESULTS = 2;
		public const int MODE_TEST_RESULT_DETAILS = 3;
		public const int MODE_TEST_RESULT_ONLY = 4;
		public const int MODE_MAX = 4;

		#region Private Members

		/// <summary>
		/// Only the second constructor sets this field. When it is set, it supplies the language
		/// and the topic lookup; the cast throws InvalidCastException if the parent is not a
		/// PrintTestRendering.
		/// </summary>
		private PrintTestRendering _parent = null;
		/// <summary>
		/// The constructor writes this field directly, so a mode passed there skips the range check
		/// in the Mode setter.
		/// </summary>
		private int _mode = MODE_ANSWER_PATTERN;
		private Test _test = null;
		private string _partTitle = null;
		private TestSession _testSession = null;
		private TestSessionQuestion _testSessionQuestion = null;
		/// <summary>
		/// Counts the rows already placed in the current column and is compared with
		/// Options.MaxLinesInAnswersColumn to decide column breaks; NextColumn resets it to 0.
		/// </summary>
		private int _lines = 0;
		/// <summary>
		/// Running question number across all parts of a session. It is reset only at the start of
		/// RenderTestSession, so numbering continues from one part into the next.
		/// </summary>
		private int _questionNr = 0;
		/// <summary>
		/// One-based index of the current column on the current page. A value of 0 means no column
		/// is open yet for this part, which forces the next question to start a fresh page.
		/// </summary>
		private int _columnIndex = 0;
		/// <summary>
		/// The table that question rows are appended to. NextColumn replaces it each time it opens
		/// a column.
		/// </summary>
		private ParagraphTable _currentTable = null;
		/// <summary>
		/// The topic whose headline was printed last. It is not cleared between parts, so a part
		/// that begins with the same topic as the previous part's last question gets no new
		/// headline.
		/// </summary>
		private QuestionCategoryTopic _currentQuestionTopic = null;

		#endregion

		#region Constructors

		public PrintAnswerPatternRendering(DataLayer dataLayer)
			: base(dataLayer)
		{
		}

		/// <summary>
		/// Used when this renderer is nested inside a test rendering; the mode is stored as given,
		/// without validation.
		/// </summary>
		public PrintAnswerPatternRendering(PrintRendering parent, int mode)
			: base(parent)
		{
			this._parent = (PrintTestRendering) parent;
			this._mode = mode;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Values outside 0..MODE_MAX throw; for example, 5 raises ArgumentOutOfRangeException and
		/// leaves the current mode unchanged.
		/// </summary>
		public int Mode
		{
			get { return this._mode; }
			set
			{
				if (value >= MODE_ANSWER_PATTERN && value <= MODE_MAX)
				{
					this._mode = value;
				}
				else
				{
					throw new ArgumentOutOfRangeException("Invalid mode number: " + value.ToString());
				}
			}
		}

		public DataLayer DataLayer
		{
			get { return _dataLayer; }
			set { this._dataLayer = value; }
		}

		/// <summary>
		/// Hides the base property inside this class. When nested, it reads the parent's language,
		/// otherwise the base value; the setter always writes the base.
		/// </summary>
		private int LanguageId
		{
			get
			{
				if (this._parent == null)
				{
					return base.LanguageId;
				}
				else
				{
					return this._parent.LanguageId;
				}
			}
			set { base.LanguageId = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// The id is either "guid" or "guid,mode"; for example, a suffix of ",1" selects the
		/// evaluation pattern. A non-numeric suffix makes Convert.ToInt16 throw FormatException,
		/// and an out-of-range number throws in the Mode setter. An empty id or Guid.Empty produces
		/// no output.
		/// </summary>
		public override void RenderObjectToWriter(string id, int languageId, PrintOptions options,
			TextWriter w, LongTermOperationFeedbackDelegate feedback)
		{
			this.LanguageId = languageId;
			this.Options = options;
			// This default title applies to the evaluation and result modes; RenderTestSession
			// replaces it in answer-pattern mode.
			this.RenderingTitle = this.ResourceString("PrintEvaluationPattern.Title");
			int pos = id.IndexOf(',');
			string fieldName;
			if (pos >= 0)
			{
				fieldName = id.Substring(0, pos);
				this.Mode = Convert.ToInt16(id.Substring(pos + 1));
			}
			else
			{
				fieldName = id;
			}
			if (!String.IsNullOrEmpty(fieldName) && fieldName != Guid.Empty.ToString())
			{
				TestSession session = this._dataLayer.GetTestSession(new Guid(fieldName), new SerializeOptions());
				Test test = this._dataLayer.GetTest(session, SerializeOptions.Default);
				// If no session is found, the id without its mode suffix goes to the base
				// rendering instead.
				if (session != null)
				{
					// Mode 4 writes the results straight to w through TestResultsRendering. The
					// page tree is still converted and written afterwards.
					if (this.Mode == PrintAnswerPatternRendering.MODE_TEST_RESULT_ONLY)
					{
						RenderTestResults(session, w, options.RenderForLearnerView);
					}
					else
					{
						RenderTestSession(session, test, feedback, options.RenderForLearnerView);
					}
					// The page tree built under Root is converted to XML first, and only then
					// written to w.
					RenderToXML(Root);
					RenderToWriter(w);
				}
				else
				{
					base.RenderObjectToWriter(fieldName, languageId, options, w, feedback);
				}
			}
		}

		/// <summary>
		/// Renders with the stored id, language, options and writer, then sends a final feedback
		/// call at 100 percent carrying the generated HTML.
		/// </summary>
		public override void Run(LongTermOperationFeedbackDelegate feedback)
		{
			RenderObjectToWriter(this.Id, this.LanguageId, this.Options, this.Writer, feedback);

			if (feedback != null)
				feedback(this, true, 100, null, this.HtmlCode.ToString());
		}

		/// <summary>
		/// Returns without output if the session or the test is null. _test is set for the layout
		/// methods and cleared at the end, so part rendering relies on being called from here.
		/// </summary>
		public void RenderTestSession(TestSession testSession, Test test, LongTermOperationFeedbackDelegate feedback, bool isInLearnerView)
		{
			if (testSession == null || test == null)
			{
				return;
			}
			_test = test;
			_testSession = testSession;
			// Only the answer pattern gets a leading title page, with fields for the participant's
			// data and a results table per topic.
			if (this._mode == MODE_ANSWER_PATTERN)
			{
				this.RenderingTitle = ResourceString("PrintAnswerPattern.Title");
				RenderAnswerPatternTitlePage(testSession, feedback, isInLearnerView);
			}
			this._questionNr = 0;
			int count = 0;
			// For each part, this builds a progress message and a denominator: the part's question
			// count in the pattern modes, or 1 in the result modes.
			foreach (TestSessionPart part in testSession.Parts)
			{
				int max = 0;
				StringBuilder msg = new StringBuilder();
				msg.Append(AppUser.ResourceString("Print.ProgressbarPrepare"));
				if (this._mode == MODE_ANSWER_PATTERN)
				{
					msg.AppendFormat(" " + AppUser.ResourceString("PrintAnswerPattern.ResultPartTitle"), (count + 1).ToString());
					max = part.GetSessionQuestionsCount();
				}
				else if (_mode == MODE_EVALUATION_PATTERN)
				{
					msg.AppendFormat(" " + AppUser.ResourceString("PrintEvaluationPattern.PartTitle"), (count + 1).ToString());
					max = part.GetSessionQuestionsCount();
				}
				else
				{
					msg.AppendFormat(" " + AppUser.ResourceString("PrintAnswerPattern.ResultPartTitle"), (count + 1).ToString());
					max = 1;
				}
				msg.AppendFormat(" " + AppUser.ResourceString("Print.PartNumbers"), testSession.Parts.Count.ToString());
				if (feedback != null)
				{
					feedback(this, false, 0, msg.ToString(), null);
				}
				// With several parts, count is incremented first, so parts receive 1, 2, 3 and so
				// on. A single part receives 0, which makes its title page show RenderingTitle
				// instead of a numbered part title.
				RenderTestSessionPart(part, testSession.Parts.Count > 1 ? ++count : 0, feedback, max);
			}
			_test = null;
		}

		/// <summary>
		/// Adds a title page for the part, finds the widest choice list in the part, renders every
		/// question into columns, and then pads the last page with empty columns.
		/// </summary>
		private void RenderTestSessionPart(TestSessionPart part, int partNr, LongTermOperationFeedbackDelegate feedback, int max)
		{
			if (part == null)
			{
				return;
			}
			// MODE_TEST_RESULT_ONLY falls to the default branch and throws here;
			// RenderObjectToWriter sends that mode to RenderTestResults instead.
			switch (this._mode)
			{
				case MODE_ANSWER_PATTERN:
					this.RenderingTitle = ResourceString("PrintAnswerPattern.Title");
					RenderAnswerPatternTitlePage(partNr);
					break;
				case MODE_EVALUATION_PATTERN:
				case MODE_TEST_RESULTS:
				case MODE_TEST_RESULT_DETAILS:
					this.RenderingTitle = ResourceString("PrintEvaluationPattern.Title");
					RenderEvaluationPatternTitlePage(partNr);
					break;
				default:
					throw new Exception("Unhandled mode for PrintAnswerPatternRenderig! Mode=" + this._mode.ToString());
			}
			// Resetting to 0 makes the first RenderQuestion call open a new page, so no part
			// continues on the previous part's page.
			this._columnIndex = 0;
			int answersMax = 0;
			// First pass over the part: the largest answer count sets a single column grid for
			// every choice row in the part.
			foreach (TestSessionQuestion sessionQuestion in part.SessionQuestions)
			{
				this.GetAnswerCount(sessionQuestion.Question, ref answersMax);
			}
			int count = 0;
			foreach (TestSessionQuestion sessionQuestion in part.SessionQuestions)
			{
				this._testSessionQuestion = sessionQuestion;
				// Locked questions get no row and use up no question number, because _questionNr
				// is incremented only inside the call. They still count toward progress.
				if (!sessionQuestion.Question.LockedForPrinting)
				{
					RenderQuestion(sessionQuestion.Question, ++_questionNr, answersMax);
				}
				if (feedback != null)
				{
					// Progress percentage; for example, after 3 of 12 questions it reports 25.
					feedback(this, false, 100 * (++count) / max, null, null);
				}
			}
			_testSessionQuestion = null;

			// Pads the page to its full column count. For example, with 3 columns per page and
			// _columnIndex at 1, two more columns are added, each holding one blank row.
			while (_columnIndex < _test.ColumnsPerPrintPage)
			{
				this.NextColumn();
				this._currentTable.AddRow(null).AddColumn(null, null).AddParagraph("P", "&nbsp;");
			}
		}

		/// <summary>
		/// Places a question. It estimates how many rows the question needs, opens a new column
		/// when it would not fit, and prints a topic headline whenever the question's topic differs
		/// from the last one.
		/// </summary>
		private void RenderQuestion(Question q, int questionNr, int answersCount)
		{
			bool renderNewTopic = false;
			if (q == null)
			{
				return;
			}
			// The topic comes from the parent's lookup when nested, otherwise from the static
			// lookup on QuestionCategoryTopic.
			QuestionCategoryTopic pathTopic = null;
			if (this._parent != null)
			{
				pathTopic = _parent.FindQuestionCategoryTopic(this._dataLayer, q);
			}
			else
			{
				pathTopic = QuestionCategoryTopic.FindByQuestion(this._dataLayer, q);
			}
			if (pathTopic != null)
			{
				if (this._currentQuestionTopic == null || this._currentQuestionTopic.Id != pathTopic.Id)
				{
					this._currentQuestionTopic = pathTopic;
					renderNewTopic = true;
				}
			}
			// The estimate is one row per top-level element, plus 3 for a new topic (spacer,
			// headline and blank row). A nested sub-question counts as one element here.
			int questionLines = q.QuestionElements.Count;
			if (renderNewTopic)
			{
				questionLines += 3;

			}
			// A new column opens if none is open yet, or if the question does not fit in the
			// remaining space but would fit in an empty column. For example, with a maximum of 20,
			// 18 rows used and 4 needed, 4 > 2 and 4 ≤ 20, so it breaks. A question needing more
			// than the maximum stays in the current column.
			if (this._columnIndex == 0 ||
				(questionLines > Options.MaxLinesInAnswersColumn - this._lines && questionLines <= Options.MaxLinesInAnswersColumn))
			{
				this.NextColumn();
			}
			else
			{
				// The spacer row is added only when the headline continues an existing column; a
				// fresh column starts with the headline itself.
				if (renderNewTopic)
				{
					TableRow row = this._currentTable.AddRow("center");
					row.CssClass = "AnswerPatternQuestionRow";
					RowColumn tColumn = row.AddColumn(null, null);
					tColumn.CssClass = "AnswerPatternQuestionColumn";
					tColumn.ColSpan = "12";
					ColumnParagraph tCParagraph = tColumn.AddParagraph("P", "&nbsp;");
					this._lines += 1;
				}
			}
			// The headline and its blank row count as 2 rows; together with the spacer this
			// matches the 3 added to the estimate.
			if (renderNewTopic)
			{
				TableRow row = this._currentTable.AddRow("center");
				row.CssClass = "AnswerPatternQuestionRow";
				RowColumn tColumn = row.AddColumn("left", null);
				tColumn.CssClass = "AnswerPatternQuestionColumn";
				tColumn.ColSpan = "12";
				ColumnParagraph tCParagraph = tColumn.AddParagraph("P", this._currentQuestionTopic.Name.GetText(this.LanguageId));
				tCParagraph.CssClass = "AnswerPatternTopicHeadline";
				TableRow row2 = this._currentTable.AddRow(null);
				row2.CssClass = "AnswerPatternQuestionRow";
				RowColumn tColumn2 = row2.AddColumn(null, null);
				tColumn2.CssClass = "AnswerPatternQuestionColumn";
				tColumn2.ColSpan = "12";
				tColumn2.AddParagraph("P", "&nbsp;");
				this._lines += 2;
			}

			int subQuestionNr = 0;
			this.RenderSubQuestion(q, questionNr, ref subQuestionNr, answersCount);
			// Once a question pushes past the limit, the next question starts in a new column.
			if (this._lines > Options.MaxLinesInAnswersColumn)
			{
				this.NextColumn();
			}
		}

		/// <summary>
		/// Walks a question's elements and emits one row per part. subQuestionNr is shared by ref
		/// across the whole nested tree, so numbering is flat. A question with a single element
		/// keeps sub-number 0 and prints as "007". A nested Question element increments the counter
		/// before recursing, and its own parts continue counting from there.
		/// </summary>
		private void RenderSubQuestion(Question q, int questionNr, ref int subQuestionNr, int answersCount)
		{
			bool oneElement = (q.QuestionElements.Count == 1);
			foreach (QuestionElement element in q.QuestionElements)
			{
				if (element is Question)
				{
					subQuestionNr++;
					this.RenderSubQuestion((Question) element, questionNr, ref subQuestionNr, answersCount);
				}
				else if (element is QuestionPartChoice)
				{
					QuestionPartChoice qpc = (QuestionPartChoice) element;
					// Single choice means exactly one selectable answer on a question that is not
					// MultipleChoice. It selects letters a, b, c in parentheses; otherwise digits
					// 1, 2, 3 in square brackets.
					bool isSinglechoiceQuestionPart = (qpc.SelectableAnswers == 1 &&
					                                   q.Type != Question.QuestionType.MultipleChoice);

					this.RenderQuestionPartChoice(qpc, questionNr, oneElement ? subQuestionNr : ++subQuestionNr, answersCount,
					                              isSinglechoiceQuestionPart);
				}
				else if (element is QuestionPartValue)
				{
					QuestionPartValue qpv = (QuestionPartValue) element;

					this.RenderQuestionPartValue(qpv, questionNr, oneElement ? subQuestionNr : ++subQuestionNr);
				}
				else if (element is QuestionPartOpen)
				{
					QuestionPartOpen qpo = (QuestionPartOpen) element;

					this.RenderQuestionPartOpen(qpo, questionNr, oneElement ? subQuestionNr : ++subQuestionNr);
				}
				else
				{
					TableRow row;
					RowColumn column;

					this.RenderQuestionPartBase(questionNr, oneElement ? subQuestionNr : ++subQuestionNr,
					                            out row, out column);
				}
			}
		}

		/// <summary>
		/// Starts a row with a 10 percent number cell and returns the row so the caller can add
		/// answer cells. The number is zero-padded to three digits; for example, 7 with sub-number
		/// 2 gives "007.2".
		/// </summary>
		private void RenderQuestionPartBase(int questionNr, int subQuestionNr,
		                                    out TableRow row, out RowColumn column)
		{
			row = this._currentTable.AddRow("center");
			row.CssClass = "AnswerPatternQuestionRow";
			column = row.AddColumn("left", "10%");
			string questionNumber = questionNr.ToString("000");
			if (subQuestionNr > 0)
			{
				questionNumber += "." + subQuestionNr.ToString();
			}
			ColumnParagraph p = column.AddParagraph("P", questionNumber);
			p.CssClass = "AnswerPatternQuestionNumber";
		}

		/// <summary>
		/// columnsCount is the largest answer count in the part. Up to 6 answers give 6 cells at 14
		/// percent, and more give 12 at 7 percent; both total 94 percent next to the 10 percent
		/// number cell. Choices beyond the cell count get no cell, and unused cells stay empty so
		/// rows align.
		/// </summary>
		private void RenderQuestionPartChoice(QuestionPartChoice qpc,
		                                      int questionNr, int subQuestionNr, int columnsCount, bool singleChoice)
		{
			List<string> answers = new List<string>();
			TableRow row;
			RowColumn column;

			this.RenderQuestionPartBase(questionNr, subQuestionNr, out row, out column);
			// if the question has less than 7 choices, additional empty columns are added
			int totalColumns;
			string columnWidth;
			if (columnsCount <= 6)
			{
				totalColumns = 6;
				columnWidth = "14%";
			}
			else
			{
				totalColumns = 12;
				columnWidth = "7%";
			}
			for (int i = 0; i < totalColumns; i++)
			{
				column = row.AddColumn("center", columnWidth);
				column.CssClass = "AnswerPatternQuestionColumn";

				if (totalColumns == 5)
				{
					column.ColSpan = "2";
				}

				if (i < qpc.AnswerParts.Count)
				{
					// The letter is an offset from 'a' or '1'; for example, i = 2 gives 'c' or
					// '3'.
					char letter = (char) ((singleChoice ? 'a' : '1') + i);
					string letterWithBrackets;
					// The single & on two bools gives the same result as && here; both operands
					// are plain reads.
					if (this._mode == PrintAnswerPatternRendering.MODE_ANSWER_PATTERN & singleChoice)
					{
						letterWithBrackets = "(" + letter.ToString() + ")";
					}
					else if (this._mode == PrintAnswerPatternRendering.MODE_ANSWER_PATTERN)
					{
						letterWithBrackets = "[" + letter.ToString() + "]";
					}
					else
					{
						// answer and result pattern, add brackets around letter when correct answer
						bool correctAnswer = false;
						// Outside the answer pattern, the first choice specification whose
						// AnswerPartId matches this answer part decides correctness. Correct
						// letters keep their brackets, and all others are printed bare.
						AnswerPartChoice partChoice = qpc.AnswerParts[i];
						foreach (AnswerSpecification spec in qpc.AnswerSpecifications)
						{
							if (spec is AnswerChoiceSpecification)
							{
								AnswerChoiceSpecification acs = (AnswerChoiceSpecification) spec;
								if (acs.Answer is AnswerChoice)
								{
									AnswerChoice choice = (AnswerChoice) acs.Answer;
									if (choice.AnswerPartId == partChoice.Id)
									{
										correctAnswer = acs.IsCorrectAnswer(choice);
										break;
									}
								}
							}
						}
						if (correctAnswer)
						{
							if (singleChoice)
							{
								letterWithBrackets = "(" + letter.ToString() + ")";
							}
							else
							{
								letterWithBrackets = "[" + letter.ToString() + "]";
							}
							answers.Add(letterWithBrackets);
						}
						else
						{
							letterWithBrackets = letter.ToString();
						}
					}
					ColumnParagraph paragraph = column.AddParagraph("P", letterWithBrackets);
					paragraph.CssClass = "AnswerPatternQuestionParagraph";
				}
				else
				{
					column.AddParagraph("P", "");
				}
			}
			// A choice part counts as one row, however many cells it has.
			this._lines += 1;
		}

		/// <summary>
		/// In answer-pattern mode this prints an empty box. Otherwise it joins every answer
		/// specification with "; ": text in the current language, a number or a range such as "5 -
		/// 10" when the bounds differ, or a date's lower bound in Options.DateFormat. Unlike choice
		/// parts, it does not add to _lines.
		/// </summary>
		private void RenderQuestionPartValue(QuestionPartValue qpv, int questionNr, int subQuestionNr)
		{
			List<string> answers = new List<string>();
			TableRow row;
			RowColumn column;
			this.RenderQuestionPartBase(questionNr, subQuestionNr, out row, out column);
			column = row.AddColumn(null, "40%");
			column.ColSpan = "10";

			// create box for answer pattern
			if (this._mode == MODE_ANSWER_PATTERN)
			{
				column.CssClass = "AnswerPatternValueQuestionBox";
				column.AddParagraph("P", "&nbsp;");
				return;
			}

			// display answer for evaluation pattern
			StringBuilder valueQuestionAnswerBuilder = new StringBuilder();
			foreach (AnswerSpecification spec in qpv.AnswerSpecifications)
			{
				if (spec is AnswerValueSpecification)
				{
					AnswerValueSpecification avs = (AnswerValueSpecification) spec;

					if (avs.Answer is AnswerValueText)
					{
						AnswerValueText avt = (AnswerValueText) avs.Answer;

						if (valueQuestionAnswerBuilder.Length > 0)
						{
							valueQuestionAnswerBuilder.Append("; ");
						}
						valueQuestionAnswerBuilder.Append(avt.GetText(LanguageId));
						answers.Add(avt.GetText(LanguageId));
					}
					else if (avs.Answer is AnswerValueNumber)
					{
						AnswerValueNumber avn = (AnswerValueNumber) avs.Answer;

						if (valueQuestionAnswerBuilder.Length > 0)
						{
							valueQuestionAnswerBuilder.Append("; ");
						}
						if (avn.LowerBound == avn.UpperBound)
						{
							valueQuestionAnswerBuilder.Append(avn.LowerBound);
						}
						else
						{
							valueQuestionAnswerBuilder.Append(avn.LowerBound).Append(" - ").Append(avn.UpperBound);
						}
					}
					else if (avs.Answer is AnswerValueDate)
					{
						AnswerValueDate avd = (AnswerValueDate) avs.Answer;

						if (valueQuestionAnswerBuilder.Length > 0)
						{
							valueQuestionAnswerBuilder.Append("; ");
						}
						valueQuestionAnswerBuilder.Append(avd.LowerBound.ToString(Options.DateFormat));
						answers.Add(avd.LowerBound.ToString(Options.DateFormat));
					}
				}
			}
			ColumnParagraph valueQuestionAnswerParagraph = column.AddParagraph("P", valueQuestionAnswerBuilder.ToString());
			column.CssClass = "AnswerPatternQuestionColumn";
			valueQuestionAnswerParagraph.CssClass = "AnswerPatternQuestionParagraph";
		}

		/// <summary>
		/// In answer-pattern mode this prints an empty box. Otherwise only the first specification
		/// is read, and only if it is an open-answer specification; in that case it prints the
		/// answer text, the keywords with their separator replaced by commas, and the minimum word
		/// count. Its answer is cast to AnswerValueText, which throws for other types. It does not
		/// add to _lines.
		/// </summary>
		private void RenderQuestionPartOpen(QuestionPartOpen qpo, int questionNr, int subQuestionNr)
		{
			TableRow row;
			RowColumn column;
			this.RenderQuestionPartBase(questionNr, subQuestionNr, out row, out column);
			column = row.AddColumn(null, "40%");
			column.ColSpan = "10";

			// create box for answer pattern
			if (this._mode == MODE_ANSWER_PATTERN)
			{
				column.CssClass = "AnswerPatternOpenQuestionBox";
				column.AddParagraph("P", "&nbsp;");
				return;
			}

			// display answer for evaluation pattern
			string answerText = string.Empty;
			if (qpo.AnswerSpecifications.Count > 0 && qpo.AnswerSpecifications[0] is AnswerOpenSpecification)
			{
				AnswerOpenSpecification answerSpec = (AnswerOpenSpecification) qpo.AnswerSpecifications[0];
				answerText = ((AnswerValueText) answerSpec.Answer).GetText(this.LanguageId);
				ColumnParagraph valueQuestionAnswerParagraph =
					column.AddParagraph("P",
					                    String.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.AnswerText"),
					                                  answerText));
				valueQuestionAnswerParagraph.CssClass = "AnswerPatternQuestionParagraph";

				column.CssClass = "AnswerPatternQuestionColumn";
				ColumnParagraph colP = column.AddParagraph("P",
				                                           String.Format("{0} {1}",
				                                                         AppUser.ResourceStringWithSeparator(
				                                                         	"PrintQuestionRendering.KeyWords"),
				                                                         answerSpec.KeyWords.GetText(this.LanguageId).Replace(
				                                                         	AnswerOpenSpecification.KeyWordsSeparator, ',')));
				colP.CssClass = "AnswerPatternQuestionParagraph";
				colP = column.AddParagraph("P",
				                           String.Format("{0} {1}",
				                                         AppUser.ResourceStringWithSeparator(
				                                         	"PrintQuestionRendering.MinWordCount"),
				                                         answerSpec.MinWordCount));
				colP.CssClass = "AnswerPatternQuestionParagraph";
			}
		}

		/// <summary>
		/// Builds the answer-pattern cover page with blank name, division and miscellaneous fields,
		/// and a results table listing each topic's question count beside an empty percent cell.
		/// The table layout follows the session's calculation mode; for any other mode only the
		/// closing spacer row is added.
		/// </summary>
		private void RenderAnswerPatternTitlePage(TestSession session, LongTermOperationFeedbackDelegate feedback, bool isInLearnerView)
		{
			DocumentPage page = this.AddPage();
			page.CssClass = "AnswerPatternTitlePage";
			PageColumn pageColumn = page.AddColumn(1);
			pageColumn.CssClass = "AnswerPatternTitlePageColumn";
			pageColumn.AddParagraph("H2", this._test.TitleForLearners).CssClass = "AnswerPatternTitle";
			ColumnParagraph p = pageColumn.AddParagraph("P", "");
			p.CssClass = "AnswerPatternUserData";
			ParagraphTable table = p.AddTable("100%", "", "2mm", "2mm");
			table.CssClass = "AnswerPatternUserDataTable";

			TableRow nameRow = table.AddRow("center");
			RowColumn nameTextColumn = nameRow.AddColumn("left", null);
			nameTextColumn.CssClass = "AnswerPatternUserDataTableNameText";
			nameTextColumn.AddParagraph("P", this.ResourceStringWithSeparator("PrintAnswerPattern.TitlePageName"));
			RowColumn nameFieldColumn = nameRow.AddColumn("left", null);
			nameFieldColumn.CssClass = "AnswerPatternUserDataTableNameField";
			nameFieldColumn.ColSpan = "3";
			nameFieldColumn.AddParagraph("P", "&nbsp;");

			RowColumn nameSpaceColumn = table.AddRow("center").AddColumn("center", null);
			nameSpaceColumn.ColSpan = "4";
			nameSpaceColumn.AddParagraph("", "&nbsp;");

			TableRow departmentRow = table.AddRow("center");
			RowColumn departmentTextColumn = departmentRow.AddColumn("left", null);
			departmentTextColumn.CssClass = "AnswerPatternUserDataTableDepText";
			departmentTextColumn.AddParagraph("P",
			                                  this.ResourceStringWithSeparator("AdminTool.General.Caption.Division"));
			RowColumn departmentFieldColumn = departmentRow.AddColumn("left", null);
			departmentFieldColumn.CssClass = "AnswerPatternUserDataTableDepField";
			departmentFieldColumn.AddParagraph("P", "&nbsp;");
			RowColumn otherTextColumn = departmentRow.AddColumn("left", null);
			otherTextColumn.CssClass = "AnswerPatternUserDataTableOtherText";
			otherTextColumn.AddParagraph("P", this.ResourceStringWithSeparator("PrintAnswerPattern.TitlePageMisc"));
			RowColumn otherFieldColumn = departmentRow.AddColumn("left", null);
			otherFieldColumn.CssClass = "AnswerPatternUserDataTableOtherField";
			otherFieldColumn.AddParagraph("P", "&nbsp;");
			ColumnParagraph resultsCP = pageColumn.AddParagraph("P", "");
			resultsCP.CssClass = "AnswerPatternResults";
			table = resultsCP.AddTable(null, null, null, null);
			table.CssClass = "AnswerPatternResultsTable";

			if (session.ResultCalculationMode == TestSession.TestResultCalulcationMode.SimpleSum)
			{
				// SimpleSum gives one row per topic, in dictionary key order, and reports progress
				// after each topic.
				Dictionary<Guid, int> topicQuestionsCount = session.GetTopicsQuestionCount();
				Dictionary<Guid, int> topicCorrectQuestionCount = session.GetTopicsCorrectQuestionCount();
				int cnt = 0;
				int max = topicQuestionsCount.Count;
				foreach (Guid topicId in topicQuestionsCount.Keys)
				{
					QuestionCategory topic = this.DataLayer.GetQuestionCategory(topicId, new SerializeOptions());
					string topicValue = String.Empty;
					if (topic != null)
					{
						topicValue = topic.Name.GetText(this.LanguageId);
					}
					TableRow resultRow = table.AddRow("center");
					resultRow.CssClass = "AnswerPatternResultRow";
					RowColumn topicColumn = resultRow.AddColumn("left", "65%");
					topicColumn.CssClass = "AnswerPatternTopicColumn";
					topicColumn.AddParagraph("P", topicValue);
					RowColumn questionsColumn = resultRow.AddColumn("right", "25%");
					questionsColumn.CssClass = "AnswerPatternQuestionsColumn";
					questionsColumn.AddParagraph("P",
					                             String.Format(ResourceString("PrintAnswerPattern.Questions"), "", topicQuestionsCount[topicId]));
					RowColumn percentageColumn = resultRow.AddColumn("right", "10%");
					percentageColumn.CssClass = "AnswerPatternPercentageColumn";
					percentageColumn.AddParagraph("P", "%");
					cnt++;
					if (feedback != null)
						feedback(this, false, 100*cnt/max, null, null);
				}
			}
			else if (session.ResultCalculationMode == TestSession.TestResultCalulcationMode.BySubjectGroup)
			{
				// BySubjectGroup gives, per group, a header row, the rows of the topics in that
				// group, a sum row and a spacer. Progress is reported per group.
				List<Guid> topicGroups = session.GetSubjectGroups();
				Dictionary<Guid, Guid> topicSubjectGroup = session.GetTopicsSubjectGroups();
				Dictionary<Guid, int> topicQuestionsCount = session.GetTopicsQuestionCount();
				Dictionary<Guid, int> topicCorrectQuestionCount = session.GetTopicsCorrectQuestionCount();
				int cnt = 0;
				int max = topicGroups.Count;
				foreach (Guid topicGroupId in topicGroups)
				{
					int groupQuestionCount = 0;
					QuestionCategory topicGroupCat = this.DataLayer.GetQuestionCategory(topicGroupId, new SerializeOptions());
					string topicGroupValue = String.Empty;
					if (topicGroupCat != null)
					{
						topicGroupValue = topicGroupCat.Name.GetText(this.LanguageId);
					}
					TableRow resultRow = table.AddRow("center");
					resultRow.CssClass = "AnswerPatternResultRow";
					RowColumn topicGroupColumn = resultRow.AddColumn("left", "65%");
					topicGroupColumn.CssClass = "AnswerPatternTopicColumn";
					topicGroupColumn.AddParagraph("P",
					                              ResourceString(isInLearnerView ? "Learner.Test.TopicGroup" : "AdminTool.Test.TopicGroup") + " " + topicGroupValue + ":");
					foreach (Guid topicId in topicQuestionsCount.Keys)
					{
						// Every topic in the count dictionary must also be a key in the
						// topic-to-group map; otherwise the Dictionary indexer throws
						// KeyNotFoundException.
						if (topicSubjectGroup[topicId] == topicGroupId)
						{
							// The group total is the sum of its topics' counts; for example,
							// topics with 4 and 6 questions give a sum row of 10.
							groupQuestionCount += topicQuestionsCount[topicId];
							QuestionCategory topicCategory = this.DataLayer.GetQuestionCategory(topicId, new SerializeOptions());
							string topicValue = String.Empty;
							if (topicCategory != null)
							{
								topicValue = topicCategory.Name.GetText(this.LanguageId);
							}
							resultRow = table.AddRow("center");
							resultRow.CssClass = "AnswerPatternResultRow";
							RowColumn topicColumn = resultRow.AddColumn("left", "65%");
							topicColumn.CssClass = "AnswerPatternTopicColumn";
							topicColumn.AddParagraph("P", topicValue);
							RowColumn questionsColumn = resultRow.AddColumn("right", "25%");
							questionsColumn.CssClass = "AnswerPatternQuestionsColumn";
							questionsColumn.AddParagraph("P",
							                             String.Format(ResourceString("PrintAnswerPattern.Questions"),
							                                           "", topicQuestionsCount[topicId]));
							RowColumn percentageColumn = resultRow.AddColumn("right", "10%");
							percentageColumn.CssClass = "AnswerPatternPercentageColumn";
							percentageColumn.AddParagraph("P", "%");
						}
					}
					resultRow = table.AddRow("center");
					resultRow.CssClass = "AnswerPatternResultRow";
					RowColumn totalColumn = resultRow.AddColumn("left", "65%");
					totalColumn.CssClass = "AnswerPatternTopicColumn";
					totalColumn.AddParagraph("P",
					                         ResourceString(isInLearnerView ? "Learner.Test.Sum" : "AdminTool.Test.Sum") + ":");
					RowColumn groupQuestionsColumn = resultRow.AddColumn("right", "25%");
					groupQuestionsColumn.CssClass = "AnswerPatternQuestionsColumn";
					groupQuestionsColumn.AddParagraph("P",
					                                  String.Format(ResourceString("PrintAnswerPattern.Questions"),
					                                                "", groupQuestionCount));
					RowColumn groupPercentageColumn = resultRow.AddColumn("right", "10%");
					groupPercentageColumn.CssClass = "AnswerPatternPercentageColumn";
					groupPercentageColumn.AddParagraph("P", "%");
					RowColumn spaceColumn = table.AddRow("center").AddColumn("center", null);
					spaceColumn.ColSpan = "4";
					spaceColumn.AddParagraph("", "&nbsp;");
					cnt++;
					if (feedback != null)
						feedback(this, false, 100*cnt/max, null, null);
				}
			}
			RowColumn bottumSpaceColumn = table.AddRow("center").AddColumn("center", null);
			bottumSpaceColumn.ColSpan = "3";
			bottumSpaceColumn.AddParagraph("P", "&nbsp;");
		}

		/// <summary>
		/// Delegates the result page to TestResultsRendering, which writes to w with fixed flag
		/// values.
		/// </summary>
		private void RenderTestResults(TestSession session, TextWriter w, bool isInLearnerView)
		{
			TestResultsRendering renderer = new TestResultsRendering(this._dataLayer);
			renderer.RenderResults(session, w, this.Options, this.AppUser, true, false, false, false, false);
		}

		/// <summary>
		/// Opens a page headed by the test title. A positive part number gives a formatted part
		/// title; 0 falls back to the current RenderingTitle. _partTitle is reused as the header of
		/// every page NextColumn adds.
		/// </summary>
		private void RenderEvaluationPatternTitlePage(int partNr)
		{
			PageColumn column = this.AddPage().AddColumn(1);
			column.AddParagraph("H2", _test.TitleForLearners).CssClass = "EvaluationPatternTitle";
			if (partNr > 0)
			{
				this._partTitle = String.Format(this.ResourceString("PrintEvaluationPattern.PartTitle"), partNr);
			}
			else
			{
				this._partTitle = this.RenderingTitle;
			}
			column.AddParagraph("H3", this._partTitle).CssClass = "EvaluationPatternPartTitle";
		}

		/// <summary>
		/// Same layout as the evaluation title page, but the numbered title comes from the
		/// answer-pattern resource.
		/// </summary>
		private void RenderAnswerPatternTitlePage(int partNr)
		{
			PageColumn column = this.AddPage().AddColumn(1);
			column.AddParagraph("H2", _test.TitleForLearners).CssClass = "EvaluationPatternTitle";
			if (partNr > 0)
			{
				this._partTitle = String.Format(this.ResourceString("PrintAnswerPattern.PartTitle"), partNr);
			}
			else
			{
				this._partTitle = this.RenderingTitle;
			}
			column.AddParagraph("H3", this._partTitle).CssClass = "EvaluationPatternPartTitle";
		}

		/// <summary>
		/// Starts a new page when no column is open or the page is full. For example, with 3
		/// columns per page, index 3 triggers a new page and the index becomes 1. The new column
		/// gets a fresh table and _lines returns to 0.
		/// </summary>
		private void NextColumn()
		{
			if (this._columnIndex <= 0 || this._columnIndex >= this._test.ColumnsPerPrintPage)
			{
				this.AddPage().Header = this._partTitle;
				this._columnIndex = 0;
			}
			this._columnIndex++;
			this._lines = 0;
			ColumnParagraph colP = this.CurrentPage.AddColumn(this._test.ColumnsPerPrintPage).AddParagraph("", "");
			this._currentTable = colP.AddTable("100%", "0", "0", "2");
			this._currentTable.CssClass = "AnswerPatternTable";
		}

		/// <summary>
		/// Raises answerCount to the largest number of answer parts in any choice element,
		/// recursing into nested questions; it never lowers the value. For example, a choice with 4
		/// answers next to a nested question whose choice has 7 gives 7.
		/// </summary>
		private void GetAnswerCount(Question q, ref int answerCount)
		{
			int subQuestionCount = 0;
			foreach (QuestionElement element in q.QuestionElements)
			{
				int answerQuestionCount = 0;
				if (element is QuestionPartChoice)
				{
					foreach (AnswerPartChoice ap in ((QuestionPartChoice) element).AnswerParts)
					{
						answerQuestionCount++;
					}
				}
				if (element is Question)
				{
					GetAnswerCount((Question) element, ref subQuestionCount);
				}
				if (subQuestionCount < answerQuestionCount)
				{
					subQuestionCount = answerQuestionCount;
				}
			}
			if (answerCount < subQuestionCount)
			{
				answerCount = subQuestionCount;
			}
		}

		#endregion

	} // class
} // namespace
