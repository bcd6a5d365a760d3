using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Xunit;
using static Program.Tests.Part5.QuestionTests;

namespace Program.Tests.Part5;

public class RenderingTests
{
    /// <summary>
    /// A fixed user with no functions granted. Resource strings echo their key in brackets so tests
    /// can find them in output.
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

    [Fact]
    public void HtmlRenderingWritesTheQuestionTextAndItsChoices()
    {
        Question q = NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0));
        var langPrefs = new LanguagePrefs();
        langPrefs.AddPreferredLanguage(1031);
        var html = new StringWriter();

        HtmlRendering.RenderToWriter(q, langPrefs, new RenderOptions { OfflineMode = true }, html, "q1", new Learner());

        string s = html.ToString();
        // The output starts directly with the content div, with nothing written before it.
        Assert.StartsWith("<div class=\"TasQuestionContent\"", s);
        Assert.Contains("Frage", s);
        Assert.Contains("Antwort 0", s);
        Assert.Contains("Antwort 1", s);
    }
}
