/*
 * Test session context for web hosting. It keeps overview mode, correction view and per-question
 * notes in a SessionManagerBase, under keys made from a Guid string plus a fixed suffix. The
 * getters fall back to the base class value when there is no session id or no bool is stored. The
 * setters write both the session store and the base class. The constructor that loads by session
 * id also copies the session's navigation language into the store.
 */
using System;
using System.Web;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.TestExecution
{
  //---------------------------------------------------------------------------
	public class TestSessionContextWeb : TestSessionContext
	{
    //-------------------------------------------------------------------------
    private const string PARAM_OVERVIEW_MODE = "_overviewMode";
    /// <summary>
    /// Each key is a Guid string followed by one of these suffixes, so values for different
    /// sessions or questions never share a key.
    /// </summary>
    private const string PARAM_NOTES = "_notes";
    private const string PARAM_CORRECTION_VIEW = "_correctionView";
    private const string PARAM_NAVIGATION_LANGUAGE_ID = "_navigationLanguageId";

    //-------------------------------------------------------------------------
    private SessionManagerBase _sessionManager = null;
    /// <summary>
    /// The store that all keyed reads and writes go through. It is passed in by the constructor.
    /// </summary>
    public SessionManagerBase SessionManager { get { return _sessionManager; } }

    //-------------------------------------------------------------------------
		public TestSessionContextWeb(AppUser appUser, SessionManagerBase sessionManager, DataLayer dl, Guid testId, Guid moduleId, Guid eduOfferId, Guid trainerId, Guid trainingId, bool autoCreateTestSession) : base(dl, appUser.UserId, testId, moduleId, eduOfferId, trainerId, trainingId, false, autoCreateTestSession)
    {
      _appUser = appUser;
      _sessionManager = sessionManager;
    }

    //-------------------------------------------------------------------------
    public TestSessionContextWeb(AppUser appUser, SessionManagerBase sessionManager, DataLayer dl, Guid testSessionId) : base(dl, testSessionId, false, false)
    {
      _appUser = appUser;
      _sessionManager = sessionManager;

      // Copies the language only when a session was actually loaded and its navigation language id
      // is positive.
      if (TestSessionId != Guid.Empty && TestSession != null &&
          TestSession.NavigationLanguageId > 0)
      {
        _sessionManager[TestSessionId.ToString() + PARAM_NAVIGATION_LANGUAGE_ID] = TestSession.NavigationLanguageId;
      }
    }

    //-------------------------------------------------------------------------
    public override bool OverviewMode
    {
      get
      {
        // With no session id no key can be formed, so the base class value is used.
        if (TestSessionId == Guid.Empty) return base.OverviewMode;

        object val = _sessionManager[TestSessionId.ToString() + PARAM_OVERVIEW_MODE];
        // Only a stored bool counts. A missing entry or any other type falls back to the base
        // class.
        if (val != null && val is bool)
          return (bool)val;
        else
          return base.OverviewMode;
      }
      set
      {
        // The base class value is always updated too, so it stays current even when no key can be
        // written.
        if (TestSessionId != Guid.Empty)
          _sessionManager[TestSessionId.ToString() + PARAM_OVERVIEW_MODE] = value;
        base.OverviewMode = value;
      }
    }

    //-------------------------------------------------------------------------
    public override bool CorrectionView
    {
      get
      {
        // Same lookup and fallback as OverviewMode, under the correction-view suffix.
        if (TestSessionId == Guid.Empty) return base.CorrectionView;

        object val = _sessionManager[TestSessionId.ToString() + PARAM_CORRECTION_VIEW];
        if (val != null && val is bool)
          return (bool)val;
        else
          return base.CorrectionView;
      }
      set
      {
        if (TestSessionId != Guid.Empty)
          _sessionManager[TestSessionId.ToString() + PARAM_CORRECTION_VIEW] = value;
        base.CorrectionView = value;
      }
    }

    //-------------------------------------------------------------------------
    public override string GetQuestionNotes(Guid tsqId)
    {
      // Notes are keyed by question id rather than session id. The result is null when nothing is
      // stored, and otherwise the stored object's ToString().
      object val = _sessionManager[tsqId.ToString() + PARAM_NOTES];
      if (val == null) return null;

      return val.ToString();
    }

    //-------------------------------------------------------------------------
    public override void SetQuestionNotes(Guid tsqId, string notes)
    {
      _sessionManager[tsqId.ToString() + PARAM_NOTES] = notes;
    }

    //-------------------------------------------------------------------------
    public override void CreateAppUser(Test test)
    {
      // no user here
    }
  }
}
