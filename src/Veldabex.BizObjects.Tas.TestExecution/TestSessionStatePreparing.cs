/*
 * Initial state before questions are shown. OnEnter makes sure a session exists by reopening an
 * open one, or by building one synchronously when the context allows automatic creation. StartTest
 * creates a session if there still is none, keeps a group test waiting, and then switches to
 * Executing, or to Finished when there is no usable current part. CreateTestSessionAsync only
 * builds a TestSessionPreparer from the context's ids for the caller to run.
 */
using System;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.XSD.Tas.Tests;

namespace Veldabex.BizObjects.Tas.TestExecution
{
	public class TestSessionStatePreparing : TestSessionState, IDisposable
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionStatePreparing));

    //-------------------------------------------------------------------------
    public TestSessionStatePreparing(TestSessionContext context) : base(context)
    {
    }

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion

    public override EState StateType { get { return EState.Preparing; } }

    //-------------------------------------------------------------------------
    public override bool OnEnter()
    {
      if (_context.TestSession == null)   
      {
        // When no open session is available, a new one is built only if AutoCreateTestSession is
        // set. If that creation fails, OnEnter returns false and skips the notification. Without
        // automatic creation, OnEnter still notifies and returns true with no session.
        if (!_context.RetrieveOpenTestSession() || _context.TestSession == null)
        {
          if (_context.AutoCreateTestSession)
          {
            if (!CreateTestSessionSync())
              return false;
          }
        }

        // Notifies only when there was no session on entry.
        _context.NotifyChanges(this);
      }

      return true;
    }
    public override void OnLeave() {}

    //-------------------------------------------------------------------------
    public bool CreateTestSessionSync()
    {
      // Succeeds only if creation reports success and the context then actually holds a session.
      if (!_context.CreateTestSessionFromTest() || _context.TestSession == null)
        return false;

      return true;
    }

    //-------------------------------------------------------------------------
    public TestSessionPreparer CreateTestSessionAsync(bool tryGetOpenTS)
    {
      // The preparer is returned without running. The caller must call Run and then read its
      // TestSessionId.
      return new TestSessionPreparer(_context.TestId, _context.ModuleId, _context.EduOfferId, _context.TrainerId, _context.TrainingId, _context.UserId, tryGetOpenTS, _context.MapTopicId2Amount);
    }

    //-------------------------------------------------------------------------
    public virtual bool StartTest()
    {
      if (_context == null) return false;
      TestSession session = _context.TestSession;
      if (session == null)
      {
        if (CreateTestSessionSync())
          session = _context.TestSession;
      }
      // Returns false when no session exists and none could be created.
      if (session == null) return false;

      // wait state in group test
      if (_context.IsGroupTest && 
          ((DataLayerDb)_context.DataLayer).GetGroupTestState(_context.TestId, _context.ModuleId) == TestSession.TestSessionState.TestGroupWait)
      {
        // A group test in TestGroupWait returns true and stays in Preparing. Group tests need the
        // context's DataLayer to be a DataLayerDb because of the cast.
        return true;
      }

      // With no current part, or a negative question index, there is nothing to answer, so the
      // test goes straight to Finished.
      session.StartDate = DataLayer.DatabaseTime;
      if (session.CurrentPart == null || session.CurrentPart.CurrentQuestionIndex < 0)        
        return _context.ChangeState(EState.Finished);

      session.CurrentPart.StartDate = DataLayer.DatabaseTime;
      return _context.ChangeState(EState.Executing);
    }

    //-------------------------------------------------------------------------
    public bool TopicSelectionEnabled
    {
      get
      {
        // The session's setting wins. The test's part-selection flag is used only when no session
        // exists, and false when there is no context.
        if (_context != null)
        {
          if (_context.TestSession != null)
            return _context.TestSession.EnableTopicSelection;
          if (_context.Test != null)
            return _context.Test.EnableTestPartSelection;
        }
        
        return false;
      }
    }
  }
}
