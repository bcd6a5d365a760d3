/*
 * Checks the storage layers. The file-based layer keeps one XML file per object under its root
 * folder, deletes objects and counts test executions. The tests table copy keeps its values, and
 * the single-machine cache serves a question only for options its stored copy covers. The database
 * layer answers from the shared cache when it can and otherwise goes to a database that is not
 * present in the test run.
 */
using System;
using System.IO;
using Program.Tests.Part5;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Xunit;

namespace Program.Tests.Part6;

public class DataLayerTests
{
    [Fact]
    public void DataLayerFsKeepsQuestionsCategoriesAndSessionsAsXmlFilesUnderItsFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tas-" + Guid.NewGuid());
        DataLayerFs dl = new DataLayerFs(dir);

        Question q = QuestionTests.NewQuestion(Question.QuestionType.SingleChoice, QuestionTests.Choice(2, 0));
        dl.SaveQuestion(q, SerializeOptions.Default, null);
        // Questions land in a Questions subfolder, named by their id plus ".xml".
        Assert.True(File.Exists(Path.Combine(dir, "Questions", q.Id + ".xml")));
        Assert.Equal(q.Id, dl.GetQuestion(q.Id, SerializeOptions.Default).Id);

        QuestionCategory cat = QuestionCategory.New(PlainMultilingualText.New("Chemie", 1031));
        dl.SaveQuestionCategory(cat, SerializeOptions.Default, null);
        Assert.Equal("Chemie", dl.GetQuestionCategory(cat.Id, SerializeOptions.Default).Name.GetText(1031));

        TestSession ts = TestSession.New();
        ts.TestId = Guid.NewGuid();
        ts.TestTitle = "Chemie";
        dl.SaveTestSession(ts, SerializeOptions.Default);
        Assert.Equal(ts.TestId, dl.GetTestSession(ts.Id, SerializeOptions.Default).TestId);
        // Only the session saved in this fresh folder is listed.
        Assert.Equal(1, dl.GetTestSessionList().Length);

        dl.DeleteQuestion(q.Id);
        dl.DeleteTasTestSessionPhysical(ts.Id);
        // After deletion, a lookup returns null instead of throwing.
        Assert.Null(dl.GetQuestion(q.Id, SerializeOptions.Default));
        Assert.Null(dl.GetTestSession(ts.Id, SerializeOptions.Default));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DataLayerFsCountsTestExecutionsInAFolderWithoutCache()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tas-" + Guid.NewGuid());
        DataLayerFs dl = new DataLayerFs(dir);
        Guid testId = Guid.NewGuid();

        // Two calls for the same test id add up to a count of 2 for that id.
        dl.UpdateTestCounter(testId);
        dl.UpdateTestCounter(testId);
        Assert.Equal(2, dl.GetTestCounter()[testId]);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TestsTableSelectKeepsOrderAndEmptyExecutionCounts()
    {
        DataTableTests tests = new DataTableTests();
        tests.NewRow();
        tests.TestID = Guid.NewGuid();
        tests.Mode = Test.TestMode.Exam;
        tests.Order = "b";
        tests.TitleForLearner = "Chemie";

        // Select with empty filter and sort strings copies all rows. Columns never set, such as
        // the execution limits, read back as null rather than zero.
        DataTableTests copy = (DataTableTests)tests.Select("", "");
        Assert.True(copy.MoveFirst());
        Assert.Equal("b", copy.Order);
        Assert.Null(copy.MaximumExecutions);
        Assert.Null(copy.ExecutionCount);
    }

    [Fact]
    public void TheSingleMachineCacheServesAQuestionForItsOptionsOrAnyWhenFullAndTheDisabledOneNever()
    {
        Question q = QuestionTests.NewQuestion(Question.QuestionType.SingleChoice, QuestionTests.Choice(2, 1));
        DataLayerCache cache = new DataLayerCacheSingleMachine();
        // The question is cached with NoContent options only.
        cache.UpdateQuestion(q, SerializeOptions.NoContent, true, false);
        Assert.Same(q, cache.GetQuestion(q.Id, -1, SerializeOptions.NoContent));
        // A NoContent entry cannot serve a Default request, because the request needs more than
        // the entry holds.
        Assert.Null(cache.GetQuestion(q.Id, -1, SerializeOptions.Default));
        cache.UpdateQuestion(q, SerializeOptions.Default, true, false);
        // Once cached with Default, the same entry also serves a NoContent request.
        Assert.Same(q, cache.GetQuestion(q.Id, -1, SerializeOptions.NoContent));
        // NoCache requests always miss.
        Assert.Null(cache.GetQuestion(q.Id, -1, SerializeOptions.NoCache));
        cache.RemoveQuestion(q.Id);
        Assert.Null(cache.GetQuestion(q.Id, -1, SerializeOptions.Default));

        DataLayerCache disabled = new DataLayerCacheDisabled();
        disabled.UpdateQuestion(q, SerializeOptions.Default, true, false);
        // The disabled cache accepts updates but never returns anything.
        Assert.Null(disabled.GetQuestion(q.Id, -1, SerializeOptions.Default));
    }

    [Fact]
    public void DataLayerDbServesACachedSessionWithoutTheDatabaseAndAsksTheDatabaseOtherwise()
    {
        TestSession ts = TestSession.New();
        ts.Id = Guid.NewGuid();
        ts.UserId = 4711;
        // DataLayerCache.Instance is shared across the process, so the entry is removed again at
        // the end to keep other tests unaffected.
        DataLayerCache.Instance.UpdateTestSession(ts, SerializeOptions.NoQuestions);
        DataLayerDb dl = new DataLayerDb();
        Assert.Same(ts, dl.GetTestSession(ts.Id, SerializeOptions.NoQuestions));
        // Default options are not covered by the cached NoQuestions copy, so the call goes to the
        // database, and that fails here.
        Assert.ThrowsAny<Exception>(() => dl.GetTestSession(ts.Id, SerializeOptions.Default));
        DataLayerCache.Instance.RemoveTestSession(ts.Id);
    }
}
