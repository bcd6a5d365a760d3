/*
 * State in which the user answers questions. Both finish methods start the same way. If requested,
 * they ask for confirmation when the current part still has unanswered questions, and a decline
 * aborts. A feedback-only request just notifies. FinishTest then ends the test on the last part,
 * switches to Paused when the part has a pause, or otherwise advances to the next part while
 * staying in this state. FinishTestPartByUser instead always switches to UserFinishedPart.
 * QuestionMark and QuestionNotes act on the question this state holds.
 */
using System;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.XSD.Tas.Tests;

namespace Veldabex.BizObjects.Tas.TestExecution
{
	public class TestSessionStateExecuting : TestSessionStateQuestions, IDisposable
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionStateExecuting));

    private TestSessionQuestion _tsq;

    //-------------------------------------------------------------------------

    public TestSessionStateExecuting(TestSessionContext context) : base(context)
    {
    }

    //-------------------------------------------------------------------------
    public bool QuestionMark
    {
      get
      {
        // With no question held, this reads as false and a write is ignored.
        if (_tsq == null) return false;
        return _tsq.Marked;
      }
      set
      {
        if (_tsq != null)
          _tsq.Marked = value;
      }
    }

    //-------------------------------------------------------------------------
    public string QuestionNotes
    {
      get
      {
        // With no question held, this reads as an empty string and a write is ignored.
        if (_tsq == null) return string.Empty;
        return _tsq.Notes;
      }
      set
      {
        if (_tsq != null) 
          _tsq.Notes = value;
      }
    }

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion

    public override EState StateType { get { return EState.Executing; } }
    public override bool OnEnter() { return true; }
    public override void OnLeave() {}

    public override bool FinishTest(bool alertIfUnanswered, bool onlyShowFeedback)
    {
      // The session must not be null, and when alertIfUnanswered is set its CurrentPart must not
      // be null either, because both are read without checks.
      TestSession session = _context.TestSession;

      // optional alert if last question is being marked as finished
      if (alertIfUnanswered && session.CurrentPart.SessionQuestions.Count - session.CurrentPart.GetAnsweredQuestionCount() > 0)
      {
        string message = "";
        // On the last part the end-of-test confirmation text is used, otherwise the end-of-part
        // text.
        if (session.CurrentPartIndex == session.Parts.Count - 1)
          message = _context.AppUser.ResourceString("TasWebPlayer.EndTestConfirmation");
        else
          message = _context.AppUser.ResourceString("TasWebPlayer.EndTestPartConfirmation");

        // If the user declines, the method returns false with no change to the session or the
        // state.
        if (!_context.AlertMessage(message, _context.AppUser.ResourceString("TasWebPlayer.EndTestWarning")))
          return false;
      }

      // test-result template only demands feedback component to be shown!
      if (onlyShowFeedback)
      {
        // Passing null to NotifyChanges refreshes the display without finishing anything. The
        // method returns false.
        _context.NotifyChanges(null);
        return false;
      }

      // mark test-session as finished
      if (session.CurrentPartIndex == session.Parts.Count - 1)
        _context.ChangeState(TestSessionState.EState.Finished);
      else if (session.CurrentPart != null && session.CurrentPart.HasPause)
        _context.ChangeState(TestSessionState.EState.Paused);
      else
      {
        // Neither the last part nor a pause: the index moves on and the state stays Executing. The
        // new part restarts at question 0 with the current database time. For example, 3 parts at
        // index 0 with no pause moves to index 1.
        session.CurrentPartIndex++;
        if (session.CurrentPart != null)
        {
          session.CurrentPart.CurrentQuestionIndex = 0;
          session.CurrentPart.StartDate = DataLayer.DatabaseTime;
        }
      }

      // Returns true whenever the finish went through, whichever branch was taken.
      return true;
    }

    public override bool FinishTestPartByUser(bool alertIfUnanswered, bool onlyShowFeedback)
    {
      TestSession session = _context.TestSession;

      // optional alert if last question is being marked as finished
      if (alertIfUnanswered && session.CurrentPart.SessionQuestions.Count - session.CurrentPart.GetAnsweredQuestionCount() > 0)
      {
        string message = "";
        if (session.CurrentPartIndex == session.Parts.Count - 1)
          message = _context.AppUser.ResourceString("TasWebPlayer.EndTestConfirmation");
        else
          message = _context.AppUser.ResourceString("TasWebPlayer.EndTestPartConfirmation");

        if (!_context.AlertMessage(message, _context.AppUser.ResourceString("TasWebPlayer.EndTestWarning")))
          return false;
      }

      // test-result template only demands feedback component to be shown!
      if (onlyShowFeedback)
      {
        // Feedback-only requests notify and return false, as in FinishTest.
        _context.NotifyChanges(null);
        return false;
      }

      // mark test-part as finished
     _context.ChangeState(TestSessionState.EState.UserFinishedPart);
      
      // Unlike FinishTest, the part index is left unchanged here.
      return true;
    }
  }
}
