/*
 * Prints a test, optionally with its answer and evaluation patterns and question documentation, or
 * prints a stored test session's results. RenderObjectToWriter splits the id into a guid and an
 * optional mode. It then loads a test, either directly or through a test session in mode 3, and
 * falls back to the base rendering when nothing is found. RenderTestToWriter sets footer options,
 * picks the session to print and runs each sub-rendering in turn into the shared Root, passing
 * along running page totals. It then writes the combined output and reports progress.
 */
#nullable disable
using System;
using System.IO;

namespace Veldabex.BizObjects.Tas;

public class PrintTestRendering : PrintRendering
{
    private const int MODE_FULL = 0;

    private const int MODE_SIMPLY = 1;

    /// <summary>
    /// Mode value 3 makes RenderObjectToWriter read the id as a test session guid; elsewhere the
    /// code compares against the literal 3 rather than this constant.
    /// </summary>
    public const int MODE_TEST_RESULT_DETAILS = 3;

    /// <summary>
    /// Set from the id suffix in RenderObjectToWriter; 0 adds the answer pattern, evaluation
    /// pattern and question documentation after the exercise booklet.
    /// </summary>
    private int _mode;

    private global::Veldabex.BizObjects.Tas.Tests.TestSession _testSession;

    private PrintExerciseBookletRendering _exerciseBook;

    private PrintAnswerPatternRendering _answerPattern;

    private PrintAnswerPatternRendering _evaluationPattern;

    private PrintQuestionDocumentationRendering _questionDocumentation;

    public global::Veldabex.BizObjects.Tas.DataLayers.DataLayer DataLayer => _dataLayer;

    public int Mode
    {
        get
        {
            return _mode;
        }
        set
        {
            _mode = value;
        }
    }

    public global::Veldabex.BizObjects.Tas.Tests.TestSession testSession
    {
        get
        {
            return _testSession;
        }
        set
        {
            _testSession = value;
        }
    }

    public PrintTestRendering(global::Veldabex.BizObjects.Tas.DataLayers.DataLayer datalayer)
        : base(datalayer)
    {
        // Each sub-rendering gets this instance as its parent; the two pattern renderings differ
        // only in the second argument, 0 for answers and 1 for evaluation.
        _exerciseBook = new PrintExerciseBookletRendering(this);
        _exerciseBook.AutoPageNumbers = true;
        _answerPattern = new PrintAnswerPatternRendering(this, 0);
        _answerPattern.AutoPageNumbers = true;
        _evaluationPattern = new PrintAnswerPatternRendering(this, 1);
        _evaluationPattern.AutoPageNumbers = true;
        _questionDocumentation = new PrintQuestionDocumentationRendering(this);
        _questionDocumentation.AutoPageNumbers = true;
    }

    public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, global::WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback)
    {
        LanguageId = languageId;
        // The id is either "guid" or "guid,mode"; with "guid,3" the input becomes the guid part
        // and _mode becomes 3. Without a comma, _mode keeps whatever value it already had.
        int num = id.IndexOf(',');
        string input;
        if (num >= 0)
        {
            input = id.Substring(0, num);
            // Convert.ToInt16 throws on a suffix that is not a number, before anything is loaded.
            _mode = Convert.ToInt16(id.Substring(num + 1));
        }
        else
        {
            input = id;
        }

        global::Veldabex.BizObjects.Tas.Tests.Test test = null;
        if (Mode == 3)
        {
            // An empty guid skips loading, so test stays null and the base rendering handles the
            // input.
            Guid guid2 = global::WELRODOR.Utils.CommonHelper.GetGuid(input);
            if (guid2 != Guid.Empty)
            {
                if (feedback != null)
                {
                    feedback(this, false, 1, AppUser.ResourceString("Print.ProgressbarPrepareTestSession"), null);
                }

                testSession = _dataLayer.GetTestSession(guid2, new SerializeOptions());
                if (feedback != null)
                {
                    feedback(this, false, 2, AppUser.ResourceString("Print.ProgressbarPrepareTest"), null);
                }

                if (testSession != null)
                {
                    // The test linked to the session is tried first, then the test looked up by
                    // the session's TestId.
                    test = _dataLayer.GetTest(testSession, new SerializeOptions());
                    if (test == null)
                    {
                        test = _dataLayer.GetTest(testSession.TestId, new SerializeOptions());
                    }
                }
            }
        }
        else
        {
            Guid guid = global::WELRODOR.Utils.CommonHelper.GetGuid(input);
            if (guid != Guid.Empty)
            {
                if (feedback != null)
                {
                    feedback(this, false, 1, AppUser.ResourceString("Print.ProgressbarPrepareTest"), null);
                }

                test = _dataLayer.GetTest(guid, new SerializeOptions());
            }
        }

        if (test != null)
        {
            RenderTestToWriter(test, w, options, feedback);
        }
        else
        {
            // The base class receives the id without its mode suffix.
            base.RenderObjectToWriter(input, languageId, options, w, feedback);
        }

        // Runs on every path, including the fallback, so DataLayer returns null after this call.
        _dataLayer = null;
    }

    public override void Run(global::WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback)
    {
        // Uses the instance's own Id, LanguageId, Options and Writer, then sends a final feedback
        // with true and the rendered HTML.
        RenderObjectToWriter(Id, LanguageId, Options, Writer, feedback);
        if (feedback != null)
        {
            feedback(this, true, 100, null, HtmlCode.ToString());
        }
    }

    public void RenderTestToWriter(global::Veldabex.BizObjects.Tas.Tests.Test t, TextWriter w, PrintOptions options, global::WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback)
    {
        // Running page count, used to start each later section's total page numbering after the
        // pages already rendered.
        int num = 0;
        if (t.PrintFooterLeft != null)
        {
            options.FooterLeft = t.PrintFooterLeft.GetText(AppUser.LanguageId, true);
        }

        if (t.PrintFooterRight != null)
        {
            options.FooterRight = t.PrintFooterRight.GetText(AppUser.LanguageId, true);
        }

        // Options is assigned only after the test's footers and page-number flag have been written
        // into it.
        options.PrintPageNumbers = t.PrintPageNumbers;
        Options = options;
        global::Veldabex.BizObjects.Tas.Tests.TestSession testSession = null;
        try
        {
            // A new session is built from the test even in mode 3 and then replaced by the loaded
            // session. If New throws, mode 3 still uses the loaded session and other modes use the
            // test's FrozenTestSession.
            testSession = global::Veldabex.BizObjects.Tas.Tests.TestSession.New(t, DataLayer, false);
            if (Mode == 3)
            {
                testSession = this.testSession;
            }
        }
        catch
        {
            testSession = (Mode == 3) ? this.testSession : t.FrozenTestSession;
        }

        _exerciseBook.AppUser = AppUser;
        _exerciseBook.Options = options;
        _exerciseBook.DataLayer = _dataLayer;
        // The booklet always renders first and numbers its pages from 1.
        _exerciseBook.FirstReport = true;
        _exerciseBook.FirstPageNr = 1;
        _exerciseBook.TotalPageNr = 1;
        _exerciseBook.RenderTestSession(testSession, t, feedback, options.RenderForLearnerView);
        _exerciseBook.RenderToXML(Root);
        num = _exerciseBook.Pages.Count;
        if (_mode == 0)
        {
            _answerPattern.AppUser = AppUser;
            _answerPattern.Options = options;
            _answerPattern.DataLayer = _dataLayer;
            _answerPattern.FirstPageNr = 1;
            // Example: a 4-page booklet gives the answer pattern 5; if that adds 3 pages, the
            // evaluation pattern gets 8.
            _answerPattern.TotalPageNr = num + 1;
            _answerPattern.RenderTestSession(testSession, t, feedback, options.RenderForLearnerView);
            _answerPattern.RenderToXML(Root);
            num += _answerPattern.Pages.Count;
            _evaluationPattern.AppUser = AppUser;
            _evaluationPattern.Options = options;
            _evaluationPattern.DataLayer = _dataLayer;
            _evaluationPattern.FirstPageNr = 1;
            _evaluationPattern.TotalPageNr = num + 1;
            _evaluationPattern.RenderTestSession(testSession, t, feedback, options.RenderForLearnerView);
            _evaluationPattern.RenderToXML(Root);
            num += _evaluationPattern.Pages.Count;
            // Unlike the other sub-renderings, the question documentation gets no DataLayer
            // assignment and is called without the learner-view flag.
            _questionDocumentation.AppUser = AppUser;
            _questionDocumentation.Options = options;
            _questionDocumentation.FirstPageNr = 1;
            _questionDocumentation.TotalPageNr = num + 1;
            _questionDocumentation.RenderTestSession(testSession, t, feedback);
            _questionDocumentation.RenderToXML(Root);
            num += _questionDocumentation.Pages.Count;
        }

        // Writes everything the sub-renderings appended to Root, in the order they were rendered.
        RenderToWriter(w);
        if (feedback != null)
        {
            feedback(this, false, 100, null, HtmlCode.ToString());
        }
    }

    public global::Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic FindQuestionCategoryTopic(global::Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, global::Veldabex.BizObjects.Tas.Questions.Question q)
    {
        // Uses the data layer passed in rather than this instance's, so it still works after
        // _dataLayer has been cleared.
        return global::Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic.FindByQuestion(dl, q);
    }

    public global::Veldabex.BizObjects.Tas.Categories.QuestionCategoryLearningTarget FindQuestionCategoryLearningTarget(global::Veldabex.BizObjects.Tas.Questions.Question q)
    {
        // The as cast returns null when the parent category is not a learning target.
        return _dataLayer.GetQuestionParentCategory(q.Id) as global::Veldabex.BizObjects.Tas.Categories.QuestionCategoryLearningTarget;
    }
}
