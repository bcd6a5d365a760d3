/*
 * Final state after a test ends. It exposes the session's result-printing options and can open
 * correction view. MoveToCorrectionView rewinds to the first question of the first part, turns off
 * overview mode, sets the correction flag and then switches state.
 */
using System;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.XSD.Tas.Tests;
using static Veldabex.BizObjects.Tas.Tests.Test;

namespace Veldabex.BizObjects.Tas.TestExecution
{
	public class TestSessionStateFinished : TestSessionState, IDisposable
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionStateFinished));

    //-------------------------------------------------------------------------
    public TestSessionStateFinished(TestSessionContext context) : base(context)
    {
    }

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion

    public override EState StateType { get { return EState.Finished; } }
    public override bool OnEnter() { return true; }
    public override void OnLeave() {}

    public void MoveToCorrectionView()
    {
      // Rewinding first makes correction view start at the first question of the first part.
      _context.TestSession.CurrentPartIndex = 0;
      if (_context.TestSession.CurrentPart != null)
        _context.TestSession.CurrentPart.CurrentQuestionIndex = 0;
      _context.OverviewMode = false;

      // The flag is set before ChangeState so it is already in place when CorrectionView becomes
      // active.
      _context.CorrectionView = true;
      _context.ChangeState(EState.CorrectionView);
    }

    public bool EnableResultPrinting { get { return _context.TestSession.EnableResultPrinting; } }
    public EnumPrintResultDetails PrintResultDetails { get { return _context.TestSession.PrintResultDetails; } }
    public bool PrintCertificate { get { return _context.TestSession.PrintCertificate; } }
    /// <summary>
    /// Reports whether the session allows revision (ShowRevision), not whether the context's
    /// correction flag is set.
    /// </summary>
    public bool CorrectionView { get { return _context.TestSession.ShowRevision; } }
  }
}
