/*
 * State in which a finished test is reviewed. Finishing from here clears the context's correction
 * flag and returns to Finished. Finishing a part by the user changes nothing.
 */
using System;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.XSD.Tas.Tests;

namespace Veldabex.BizObjects.Tas.TestExecution
{
	public class TestSessionStateCorrectionView : TestSessionStateQuestions, IDisposable
	{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionStateCorrectionView));

    public TestSessionStateCorrectionView(TestSessionContext context) : base(context)
    {
    }

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion

    public override EState StateType { get { return EState.CorrectionView; } }
    public override bool OnEnter() { return true; }
    public override void OnLeave() {}

    public override bool FinishTest(bool alertIfUnanswered, bool onlyShowFeedback)
    {
      // The flag is cleared before the switch, so the context no longer reports correction view
      // once Finished is active. Returns false in every case.
      _context.CorrectionView = false;
      _context.ChangeState(EState.Finished);
      return false;
    }

    public override bool FinishTestPartByUser(bool alertIfUnanswered, bool onlyShowFeedback)
    {
      // Reports success without touching the session or the state.
      return true;
    }
  }
}
