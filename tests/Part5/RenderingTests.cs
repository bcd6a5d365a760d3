/*
 * Checks the HTML question renderer and the render metrics. Learner is a fixed user whose resource
 * strings show their key in brackets, so asserts can tell which key was written.
 * LearnerWhileAnotherRenders starts a complete second render on another thread in the middle of
 * the first one. The test using it checks that the first render's output still names its own
 * question and uses its own user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Rendering;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Xunit;
using static Program.Tests.Part5.QuestionTests;

namespace Program.Tests.Part5;

public class RenderingTests
{
    /// <summary>
    /// Every function check fails, and each read of OrganisationUnits returns a new empty list.
    /// </summary>
    internal class Learner : IAppUser
    {
        public int UserId => 7;
        public int LanguageId => 1031;
        public Guid MandantId => Guid.Empty;
        public string Name => "learner";
        public CultureInfo CultureInfo => CultureInfo.GetCultureInfo("de-DE");
        public List<Guid> OrganisationUnits => new List<Guid>();
        public string ResourceString(string key) => "[" + key + "]";
        public string ResourceStringWithSeparator(string key) => "[" + key + "]:";
        public bool HasFunction(Function function) => false;
    }

    // a learner whose first resource string waits for another request rendering on another thread
    internal class LearnerWhileAnotherRenders : Learner, IAppUser
    {
        private bool _waited;
        /// <summary>
        /// Hides Learner's method. Because the class lists IAppUser again, calls through the
        /// interface reach this version and get the key in parentheses.
        /// </summary>
        public new string ResourceString(string key)
        {
            // Only the first call starts the other render, and Join blocks until it finishes, so
            // the whole second render runs inside this one.
            if (!_waited)
            {
                _waited = true;
                // The other render uses id "q2" and a plain Learner, so state leaking from it
                // would show up as q2 or as bracketed keys in the first output.
                var other = new Thread(() => HtmlRendering.RenderToWriter(NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0)),
                    new LanguagePrefs(), new RenderOptions { OfflineMode = true }, new StringWriter(), "q2", new Learner()));
                other.Start();
                other.Join();
            }
            return "(" + key + ")";
        }
    }

    [Fact]
    public void HtmlRenderingWritesTheQuestionTextAndItsChoices()
    {
        Question q = NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0));
        var langPrefs = new LanguagePrefs();
        langPrefs.AddPreferredLanguage(1031);
        var html = new StringWriter();

        HtmlRendering.RenderToWriter(q, langPrefs, new RenderOptions { OfflineMode = true }, html, "q1", new Learner());

        string s = html.ToString();
        Assert.StartsWith("<div class=\"TasQuestionContent\"", s);
        Assert.Contains("Frage", s);
        Assert.Contains("Antwort 0", s);
        Assert.Contains("Antwort 1", s);
    }

    [Fact]
    public void HtmlRenderingKeepsItsQuestionAndUserWhileAnotherThreadRenders()
    {
        Question q = NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0));
        q.Solution = RichElement.New();
        q.Solution.AddMultilingualText(MultilingualText.New("Lösung", 1031));
        var langPrefs = new LanguagePrefs();
        langPrefs.AddPreferredLanguage(1031);
        var html = new StringWriter();

        HtmlRendering.RenderToWriter(q, langPrefs, new RenderOptions { OfflineMode = true, Feedback = true, ShowSolution = true }, html, "q1", new LearnerWhileAnotherRenders());

        string s = html.ToString();
        // The element id still joins "q1" with this question's Id, and the solution key comes in
        // parentheses from this test's user.
        Assert.Contains("getElementById('q1_" + q.Id + "')", s);
        Assert.Contains("(HtmlRendering.Solution)", s);
    }

    [Fact]
    public void HtmlRenderingShowsAnExpectedTextWithAnAmpersandOrLessThanAsFeedback()
    {
        QuestionPartOpen open = QuestionPartOpen.New();
        open.AnswerElement = AnswerElementOpen.New();
        open.AnswerSpecifications.Add(AnswerOpenSpecification.New(AnswerValueText.New("Salz & Pfeffer", 1031)));
        QuestionPartValue gap = QuestionPartValue.New();
        gap.SubType = QuestionPartValue.ValueSubType.Text;
        gap.AnswerElement = AnswerElementValue.New();
        gap.AnswerSpecifications.Add(AnswerValueTextSpecification.New(AnswerValueText.New("1 < 2", 1031)));
        var langPrefs = new LanguagePrefs();
        langPrefs.AddPreferredLanguage(1031);

        var html = new StringWriter();
        HtmlRendering.RenderToWriter(NewQuestion(Question.QuestionType.Open, open), langPrefs, new RenderOptions { OfflineMode = true, Feedback = true }, html, "q1", new Learner());
        // The expected answer is HTML-escaped in the feedback: & becomes &amp; for the open
        // question and < becomes &lt; for the cloze gap. The key's separator form supplies the
        // "]:" before the answer.
        Assert.Contains("[HtmlRendering.CorrectAnswerIs]: Salz &amp; Pfeffer", html.ToString());

        html = new StringWriter();
        HtmlRendering.RenderToWriter(NewQuestion(Question.QuestionType.Cloze, gap), langPrefs, new RenderOptions { OfflineMode = true, Feedback = true }, html, "q1", new Learner());
        Assert.Contains("[HtmlRendering.CorrectAnswerIs]: 1 &lt; 2", html.ToString());
    }

    /// <summary>
    /// Makes the page unit of the protected graphics context readable from the test.
    /// </summary>
    private class Metrics : RenderMetrics
    {
        public Metrics() : base(true) { }
        public GraphicsUnit PageUnit => RenderContextGraphics.PageUnit;
    }

    [Fact]
    public void PrinterMetricsKeepMillimetresAfterTheWidthChanges()
    {
        var metrics = new Metrics();
        // The bitmap follows the new width of 400, and the graphics must still measure in
        // millimetres afterwards.
        metrics.RenderContextWidth = 400;
        Assert.Equal(400, metrics.RenderContextBitmap.Width);
        Assert.Equal(GraphicsUnit.Millimeter, metrics.PageUnit);
    }
}
