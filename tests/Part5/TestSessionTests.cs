/*
 * Builds tests, questions, pools and test sessions on a file-based data layer in a fresh temporary
 * folder, then checks XML round trips, question selection, scoring, grading and pause splitting.
 * DataLayerFixture saves five single-choice questions when it is constructed. Its helpers build a
 * pool over those questions, a two-block test on top of that pool, and an evaluated session with a
 * chosen number of right answers. xUnit builds a new fixture for each test and disposes it
 * afterwards, so no two tests share a folder or question ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Xunit;
using static Program.Tests.Part5.QuestionTests;

namespace Program.Tests.Part5;

/// <summary>
/// Each instance owns one temporary folder, its data layer and the ids of the five questions saved
/// there; Dispose deletes the folder again.
/// </summary>
public abstract class DataLayerFixture : IDisposable
{
    /// <summary>
    /// The trailing separator makes the path a folder path, and the Guid keeps parallel fixtures
    /// from sharing a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "p5-" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
    protected readonly DataLayerFs _dataLayer;
    protected readonly List<Guid> _questionIds = new List<Guid>();

    public DataLayerFixture()
    {
        _dataLayer = new DataLayerFs(_folder);
        // Five questions, so a pool asking for three or four still has spare questions to choose
        // from.
        for (int i = 0; i < 5; i++)
        {
            Question q = NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0));
            q.Locked = false;
            _dataLayer.SaveQuestion(q, SerializeOptions.Default, null);
            _questionIds.Add(q.Id);
        }
    }

    public void Dispose()
    {
        // Deletes recursively, because the data layer writes subfolders and files beneath the
        // root.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The child pool holds all five ids, and the root caps the selection through UserMin and
    /// UserMax set to the same value. For example, Pool(3) makes a session draw exactly three of
    /// the five questions.
    /// </summary>
    protected QuestionPool Pool(int max)
    {
        QuestionPool root = QuestionPool.New();
        QuestionPool topic = QuestionPool.New();
        foreach (Guid id in _questionIds)
            topic.AddQuestionId(id, QuestionPool.AssignmentMode.Randomly);
        root.AddChildPool(topic);
        root.UserMin = max;
        root.UserMax = max;
        return root;
    }

    /// <summary>
    /// Builds one part holding two blocks that draw `questions` and 1 questions, so a session has
    /// questions + 1 in total. Grades cover 0–49 and 50–100 percent. Inserting the pause after the
    /// first block splits the part in two, which the round-trip test relies on when it expects two
    /// parts.
    /// </summary>
    protected Test NewTest(int questions)
    {
        Test t = Test.New();
        t.Title = "Prüfung";
        t.AddGrade(TestGrade.New(0, 49, PlainMultilingualText.New("nicht bestanden", 1031)));
        t.AddGrade(TestGrade.New(50, 100, PlainMultilingualText.New("bestanden", 1031)));
        QuestionBlock first = QuestionBlock.New();
        first.BasePool = Pool(questions);
        QuestionBlock second = QuestionBlock.New();
        second.BasePool = Pool(1);
        TestPart part = TestPart.New();
        part.QuestionBlocks.Add(first);
        part.QuestionBlocks.Add(second);
        t.TestParts.Add(part);
        t.InsertPause(first, 5, false);
        return t;
    }


    /// <summary>
    /// Marks answer part 0 on the first `right` questions, taken in part order, and leaves the rest
    /// unanswered. In the scoring test each such answer counts one point.
    /// </summary>
    protected TestSession AnsweredSession(Test t, int right)
    {
        TestSession ts = TestSession.New(t, _dataLayer, false);
        // Flattens all parts so the index runs across block and part boundaries.
        List<TestSessionQuestion> questions = ts.Parts.SelectMany(p => p.SessionQuestions).ToList();
        for (int i = 0; i < right; i++)
        {
            var part = (QuestionPartChoice)questions[i].Question.QuestionElements[0];
            part.SetAnswers(new List<Answer> { AnswerChoice.New(part.AnswerParts[0].Id) });
        }
        ts.Evaluate();
        return ts;
    }
}

public class TestSessionTests : DataLayerFixture
{
    [Fact]
    public void TestWithPartsPoolsBlocksGradesAndPauseRoundTrips()
    {
        Test t = NewTest(3);
        Assert.Equal(2, t.TestParts.Count);
        Assert.True(t.TestParts[0].HasPause);

        SerializeOptions options = SerializeOptions.SerializeTestWithRandomlyQuestions;
        string xml = Xml(t, options);
        Test back = Test.NewFromXml(Reader(xml), options);
        // Serializing the read-back test must give the same text again, so nothing is lost or
        // reordered in a round trip.
        Assert.Equal(xml, Xml(back, options));
        Assert.Equal(2, back.Grades.Count);
        Assert.True(back.TestParts[0].HasPause);
        Assert.False(back.TestParts[0].PauseIsSkipable);
        Assert.Equal(5, back.TestParts[0].PauseTimeLimit);
        // The second block now sits in part 1 after the split, and its topic pool still lists all
        // five question ids.
        Assert.Equal(_questionIds.Count, back.TestParts[1].QuestionBlocks[0].BasePool.QuestionPools[0].LocalQuestionIds.Count);
    }

    [Theory]
    [InlineData(TestSession.TestSessionMode.Test, Test.MixQuestionsMode.MixQuestions, false)]
    [InlineData(TestSession.TestSessionMode.Training, Test.MixQuestionsMode.OrderQuestions, true)]
    [InlineData(TestSession.TestSessionMode.Poll, Test.MixQuestionsMode.NoMixing, true)]
    public void SelectorPicksTheQuestionsThePoolAsksFor(TestSession.TestSessionMode mode, Test.MixQuestionsMode order, bool inOrder)
    {
        QuestionPool pool = Pool(3);
        // Selects from the child pool with the root's maximum, an empty exclusion list and an
        // empty Guid.
        List<Guid> picked = pool.QuestionPools[0].SelectQuestions(pool.Max, mode, new List<Guid>(), _dataLayer, Guid.Empty, order);
        Assert.Equal(3, picked.Distinct().Count());
        Assert.True(picked.All(_questionIds.Contains));
        // Only the ordered and unmixed modes promise the stored order; the mixed mode is checked
        // for membership and distinctness alone.
        if (inOrder)
            Assert.Equal(_questionIds.Take(3), picked);
    }

    [Theory]
    [InlineData(Test.TestMode.Exercise)]
    [InlineData(Test.TestMode.Exam)]
    [InlineData(Test.TestMode.Poll)]
    [InlineData(Test.TestMode.Feedback)]
    public void EveryTestModeGetsASessionWithItsQuestions(Test.TestMode mode)
    {
        Test t = NewTest(3);
        t.Mode = mode;
        TestSession ts = TestSession.New(t, _dataLayer, false);
        // The numeric values of the test mode and the session mode enums line up, so the session
        // takes over the test's mode.
        Assert.Equal((int)mode, (int)ts.Mode);
        // Three questions from the first block plus one from the second.
        Assert.Equal(4, ts.GetQuestionCount());
    }

    [Fact]
    public void SessionScoresGradesAndRoundTrips()
    {
        Test t = NewTest(3);
        t.SummaryPassingThreshold = 50;
        TestSession ts = AnsweredSession(t, 3);
        Assert.Equal(4, ts.GetQuestionCount());
        // Three right out of four questions gives 3 points, which is 75 percent and falls in the
        // 50–100 grade.
        Assert.Equal(3, ts.GetScoring());
        Assert.Equal(75, ts.GetScoringPercentage());
        Assert.Equal("bestanden", ts.GetGrade().Name.GetText(1031));
        Assert.True(ts.Passed());

        string xml = Xml(ts);
        Assert.Equal(xml, Xml(TestSession.NewFromXml(Reader(xml), SerializeOptions.Default)));

        // One right out of four is 25 percent, which falls in the 0–49 grade and is below the
        // passing threshold of 50.
        TestSession failed = AnsweredSession(t, 1);
        Assert.Equal("nicht bestanden", failed.GetGrade().Name.GetText(1031));
        Assert.False(failed.Passed());
    }

    [Fact]
    public void OverlappingGradesAreRefused()
    {
        Test t = NewTest(1);
        // The range 40–60 overlaps both existing grades, so adding it throws.
        Assert.Throws<ArgumentException>(() => t.AddGrade(TestGrade.New(40, 60, PlainMultilingualText.New("mittel", 1031))));
    }

    [Fact]
    public void TestSeesItsChangesSinceThePageWasPrepared()
    {
        Test t = NewTest(3);
        // Takes the snapshot that HasChanged compares against; a later edit to a nested grade
        // counts as a change.
        t.InitPageData(null, false);
        Assert.False(t.HasChanged);
        t.Grades[1].LowerThreshold = 60;
        Assert.True(t.HasChanged);
    }

    [Fact]
    public void PauseInsertedBeforeAnotherPauseKeepsIt()
    {
        Test t = Test.New();
        TestPart part = TestPart.New();
        for (int i = 0; i < 3; i++)
        {
            QuestionBlock block = QuestionBlock.New();
            block.BasePool = Pool(1);
            part.QuestionBlocks.Add(block);
        }
        t.TestParts.Add(part);
        // The pause after block 1 first splits the part into [0,1] and [2], with the pause set to
        // 5 minutes and not skippable.
        t.InsertPause(part.QuestionBlocks[1], 5, false);
        // The pause after block 0 then splits [0,1] into [0] and [1]. The middle part keeps the
        // earlier pause settings, which the asserts below check part by part.
        t.InsertPause(part.QuestionBlocks[0], 10, true);

        Assert.Equal(3, t.TestParts.Count);
        Assert.Equal(10, t.TestParts[0].PauseTimeLimit);
        Assert.True(t.TestParts[0].PauseIsSkipable);
        Assert.True(t.TestParts[1].HasPause);
        Assert.Equal(5, t.TestParts[1].PauseTimeLimit);
        Assert.False(t.TestParts[1].PauseIsSkipable);
        Assert.False(t.TestParts[2].HasPause);
    }

    [Fact]
    public void CostsRoundTripInAnEnglishCulture()
    {
        // The culture is switched so that decimal formatting differs from an invariant one; Costs
        // must still read back as 12.5.
        CultureInfo old = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        try
        {
            Test t = NewTest(1);
            t.Costs = 12.5m;
            SerializeOptions options = SerializeOptions.SerializeTestWithRandomlyQuestions;
            Test back = Test.NewFromXml(Reader(Xml(t, options)), options);
            Assert.Equal(12.5m, back.Costs);
        }
        finally
        {
            // Restored in finally so that later tests on the same thread do not run under the
            // changed culture.
            Thread.CurrentThread.CurrentCulture = old;
        }
    }
}
