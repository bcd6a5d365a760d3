/*
 * Saves a session with one inline question to a file data layer, opens it through
 * TestSessionContext, moves it to Finished, and reads it back. The context changes the session
 * state when it is opened and writes the session back when it is disposed.
 */
using System;
using System.IO;
using Program.Tests.Part5;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.BizObjects.Tas.Tests;
using Xunit;

namespace Program.Tests.Part6;

public class TestSessionContextTests
{
    [Fact]
    public void TheContextStartsAStoredReadySessionAndStoresItFinishedWithItsQuestions()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tas-" + Guid.NewGuid());
        DataLayerFs dl = new DataLayerFs(dir);
        Question q = QuestionTests.NewQuestion(Question.QuestionType.SingleChoice, QuestionTests.Choice(2, 0));
        TestSession ts = TestSession.New();
        ts.TestId = Guid.NewGuid();
        ts.TestTitle = "Chemie";
        TestSessionPart part = TestSessionPart.New();
        part.SessionQuestions.Add(TestSessionQuestion.New(q));
        ts.Parts.Add(part);
        // Makes the saved XML carry the session questions, so they can be compared after reading
        // back.
        ts.SerializeXMLWithTestSessionQuestions = true;
        dl.SaveTestSession(ts, SerializeOptions.Default);

        using (TestSessionContext context = new TestSessionContext(dl, ts.Id))
        {
            Assert.Equal(ts.TestId, context.TestId);
            // a ready session that is no group test starts right away
            Assert.Equal(TestSessionState.EState.Executing, context.State.StateType);
            Assert.Equal(TestSession.TestSessionState.Active, context.TestSession.State);
            // Changing to the state the context is already in returns false.
            Assert.False(context.ChangeState(TestSessionState.EState.Executing));
            Assert.True(context.ChangeState(TestSessionState.EState.Finished));
        }

        // Read after the using block, because the finished session is stored when the context is
        // disposed.
        TestSession stored = dl.GetTestSession(ts.Id, SerializeOptions.Default);
        Assert.Equal(TestSession.TestSessionState.Finished, stored.State);
        // A session question built from a question carries that question's id.
        Assert.Equal(q.Id, stored.Parts[0].SessionQuestions[0].Id);
        Directory.Delete(dir, true);
    }
}
