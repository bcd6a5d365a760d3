/*
 * Shared behaviour for states that show questions, such as Executing and CorrectionView. The
 * navigation methods move the question index within the current part and the part index across
 * parts. They return false with no change at a boundary or when the session or part is missing,
 * and call NotifyChanges after every successful move. ToggleMark flips the mark on the current
 * question, fetching it from the database and saving it back when it is not held in memory. Each
 * subclass defines what finishing means.
 */
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.XSD.Tas.Tests;

namespace Veldabex.BizObjects.Tas.TestExecution
{
  //---------------------------------------------------------------------------
	public abstract class TestSessionStateQuestions : TestSessionState
	{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionStateQuestions));

    //-------------------------------------------------------------------------
    public TestSessionStateQuestions(TestSessionContext context) : base(context)
    {
    }

    //-------------------------------------------------------------------------
    public bool MoveToNextQuestion()
    {
      TestSession session = _context.TestSession;
      if (session == null) return false;
      if (session.CurrentPart == null)        return false;
      // For example, with 5 questions, index 4 is the last, so the method returns false there.
      if (session.CurrentPart.CurrentQuestionIndex >= session.CurrentPart.GetSessionQuestionsCount() - 1) return false;

      session.CurrentPart.CurrentQuestionIndex++;
      _context.NotifyChanges(this);
      return true;
    }

    //-------------------------------------------------------------------------
    public bool MoveToPrevQuestion()
    {
      TestSession session = _context.TestSession;
      if (session == null) return false;
      if (session.CurrentPart == null) return false;
      // The method cannot move back from the first question.
      if (session.CurrentPart.CurrentQuestionIndex <= 0) return false;

      session.CurrentPart.CurrentQuestionIndex--;
      _context.NotifyChanges(this);
      return true;
    }

    //-------------------------------------------------------------------------
    public bool MoveToNextPart()
    {
      TestSession session = _context.TestSession;
      if (session == null) return false;
      if (session.CurrentPart == null) return false;
      // The method cannot move past the last part. A new part starts at question 0.
      if (session.CurrentPartIndex >= session.Parts.Count - 1) return false;

      session.CurrentPartIndex++;
      if (session.CurrentPart != null)
        session.CurrentPart.CurrentQuestionIndex = 0;
      _context.NotifyChanges(this);
      return true;
    }
      
    //-------------------------------------------------------------------------
    public bool MoveToPrevPart()
    {
      TestSession session = _context.TestSession;
      if (session == null) return false;
      if (session.CurrentPart == null) return false;
      if (session.CurrentPartIndex <= 0) return false;

      // Moving back lands on the last question of the previous part. For example, with 6
      // questions, index 5.
      session.CurrentPartIndex--;
      if (session.CurrentPart != null)
        session.CurrentPart.CurrentQuestionIndex = session.CurrentPart.GetSessionQuestionsCount() - 1;
      _context.NotifyChanges(this);
      return true;
    }

    //-------------------------------------------------------------------------
    public void SetOverviewMode(bool bOverviewMode)
    {
      // Records the flag and calls KeepState instead of NotifyChanges. The state stays the same.
      _context.OverviewMode = bOverviewMode;
      _context.KeepState();
    }

    //-------------------------------------------------------------------------
    public void GroupTestEndPage()
    {
      _context.ChangeState(EState.GroupTestEnd);
    }

    //-------------------------------------------------------------------------
    public void ToggleMark()
    {
      TestSession testSession = _context.TestSession;
      TestSessionPart tsp = testSession != null ? testSession.CurrentPart : null;
      TestSessionQuestion tsq = tsp != null ? tsp.CurrentQuestion : null;
      bool addTS2DB = false;

      // The current question is not in memory, so it is fetched by session, part and index, and
      // flagged for saving. This path needs a DataLayerDb.
      if (tsq == null && testSession != null && tsp != null)
      {
        addTS2DB = true;
        tsq = (_context.DataLayer as DataLayerDb).GetTestSessionQuestionByIndexWithinPart(testSession.CurrentTestSession.Id, tsp.Id, tsp.CurrentQuestionIndex, SerializeOptions.NoContent);
        if (tsq != null)
          tsq.IndexWithinPart = tsp.CurrentQuestionIndex;
      }

      // If the question still cannot be found, an error is logged and nothing is saved, but
      // NotifyChanges still runs.
      if (tsq != null)
        tsq.Marked = !tsq.Marked;
      else
        log.Error(string.Format("Could not mark current question because object is missing! testsession_id={0}", _context.TestSessionId));

      // Only a question fetched from the database in this call is saved back here.
      if (tsq != null & addTS2DB && testSession != null && tsp != null)
      {
        (_context.DataLayer as DataLayerDb).SaveTestSessionQuestion(tsq, testSession.CurrentTestSession.Id, tsp.Id, SerializeOptions.NoContent);
      }

      _context.NotifyChanges(this);
    }

    /// <summary>
    /// Executing returns true when it finished a part or the test. CorrectionView returns false
    /// after going back to Finished.
    /// </summary>
    public abstract bool FinishTest(bool alertIfUnanswered, bool onlyShowFeedback);

    public abstract bool FinishTestPartByUser(bool alertIfUnanswered, bool onlyShowFeedback);
  }
}
