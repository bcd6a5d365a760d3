/*
 * State between parts when a part has a pause. ContinueTest moves to the next part and back to
 * Executing, or to Finished when no part follows.
 */
using System;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.XSD.Tas.Tests;

namespace Veldabex.BizObjects.Tas.TestExecution
{
	public class TestSessionStatePaused : TestSessionState, IDisposable
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionStatePaused));

    //-------------------------------------------------------------------------
    public TestSessionStatePaused(TestSessionContext context) : base(context)
    {
    }

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion

    public override EState StateType { get { return EState.Paused; } }
    public override bool OnEnter() { return true; }
    public override void OnLeave() {}

    //-------------------------------------------------------------------------
    public bool ContinueTest()
    {
      // Returns false without changes when there is no context or no session.
      if (_context == null) return false;
      if (_context.TestSession == null) return false;

      // For example, with 3 parts, index 1 moves to 2 and the session becomes Active again. At
      // index 2 the test finishes.
      if (_context.TestSession.CurrentPartIndex < _context.TestSession.Parts.Count - 1)
      {
        _context.TestSession.State = TestSession.TestSessionState.Active;
        _context.TestSession.CurrentPartIndex = _context.TestSession.CurrentPartIndex + 1;
        if (_context.TestSession.CurrentPart != null)
        {
          _context.TestSession.CurrentPart.CurrentQuestionIndex = 0;
          _context.TestSession.CurrentPart.StartDate = DataLayer.DatabaseTime;
        }

        // Returns whatever ChangeState reports.
        return _context.ChangeState(EState.Executing);
      }
      else
        return _context.ChangeState(EState.Finished);
    }
  }
}
