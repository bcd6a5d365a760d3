/*
 * Keeps the execution context of one user's run through a test: the identifiers for user, test,
 * module, edu offer, trainer, training and session, plus lazily loaded test and session objects
 * and a state object that drives the run. One constructor looks up an active session for the user
 * and test; the other loads a session by id and takes every identifier from it. On first access,
 * State builds a state object that matches the stored session state. ChangeState swaps that
 * object, copies it onto the session's own state value, evaluates and saves on Finished, and then
 * raises OnStateChanged. Callers run HandleEmptyTestSession, HandleGroupTest and
 * CheckTestTimeLimitExceeded to inspect the session and move it on. The web subclass keeps test
 * info and topic counts in its SessionManager rather than in fields.
 */
using System;
using System.Linq;
using log4net;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.DataLayers;
using System.Collections.Specialized;
using Veldabex.BizObjects.Tas.Documents;
using Veldabex.Core.Interfaces;
using System.Globalization;

using System.IO;
using Veldabex.BizObjects;


namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// ChangeState passes the old and new state objects to this handler. KeepState passes the same
    /// state as both arguments.
    /// </summary>
    public delegate void TestSessionContextOnStateChanged(TestSessionState previousState, TestSessionState currentState);
    public delegate void TestSessionContextOnNotifyUpdates(TestSessionState state);
    /// <summary>
    /// AlertMessage returns the handler's answer. When nothing is subscribed it returns true.
    /// </summary>
    public delegate bool TestSessionContextOnAlertMessage(string msg, string title);

    /// <summary>
    /// Holds the execution context and the state machine of a test session
    /// </summary>
    public class TestSessionContext : IDisposable
    {
        /// <summary>
        /// Fires when the test session state was changed
        /// </summary>
        public event TestSessionContextOnStateChanged OnStateChanged;

        /// <summary>
        /// Fires when state notifies other dependent objects of changes to one or more local data sets maintained in the state.
        /// </summary>
        public event TestSessionContextOnNotifyUpdates OnNotifyUpdates;

        /// <summary>
        /// Fires when state or content wants to show alert message
        /// </summary>
        public event TestSessionContextOnAlertMessage OnAlertMessage;

        /// <summary>
        /// Suffix of the SessionManager key that MapTopicId2Amount builds, in the form TestId + "_"
        /// + UserId + this suffix.
        /// </summary>
        private const string PARAM_TOPIC_SELECTION_COUNTS = "_topicSelectionCount";

        // --------------------------------------------------- fields

        //////////////////////////////////////////////////////////////
        ///                                                        ///
        /// Always use properties to modify or reference fields in ///
        /// order to guarantee consistency!                        ///
        ///                                                        ///
        //////////////////////////////////////////////////////////////

        /// <summary>
        /// Data layer object - do NOT dispose!
        /// </summary>
        protected DataLayer _dataLayer;
        
        /// <summary>
        /// The second constructor sets this to -1 when the loaded session has no user id. AppUser
        /// only loads a user when this value is above zero.
        /// </summary>
        private int _userId = 0;
        private Guid _testId = Guid.Empty;          // The Test
        private Guid _moduleId = Guid.Empty;        // The module the Test might be a child of
        private Guid _eduOfferId = Guid.Empty;
        private Guid _trainerId = Guid.Empty;       
        private Guid _trainingId = Guid.Empty;
        private Guid _testSessionId = Guid.Empty;   // The TestSession 

        /// <summary>
        /// Current test session - possibly an empty instance if IsTestSessionDataEmpty is true
        /// </summary>
        protected TestSession _testSession = null;

        /// <summary>
        /// Test that has been loaded for the user. Later maybe we need also Tests with older versions.
        /// Then we can store them here too, but with usage of certain methods.
        /// </summary>
        protected Test _test = null;

        /// <summary>
        /// Test object without test elements (for performance)
        /// </summary>
        protected Test _testInfo = null;

        /// <summary>
        /// App-User must be set if sessionmanaer is not TestSessionManagerWeb!
        /// </summary>
        protected IAppUser _appUser = null;

        // -----------------------

        private bool _isTestSessionDataComplete = false;
        /// <summary>
        /// When true, sessions load with all their questions and the data is flagged complete. When
        /// false, only the current question is loaded, for active sessions.
        /// </summary>
        private bool _useOnlyCompleteTestSession = true;
        /// <summary>
        /// Only has an effect through CreateTestSessionNow, which also requires that no session
        /// exists yet.
        /// </summary>
        private bool _createTestSessionNow = false;
        /// <summary>
        /// When false, CreateStateInstance starts a Ready session right away, unless it is a group
        /// test.
        /// </summary>
        private bool _autoCreateTestSession = true;
        /// <summary>
        /// Built lazily by the State getter, replaced by ChangeState, and released by Dispose after
        /// its OnLeave call.
        /// </summary>
        private TestSessionState _testSessionState = null;      // Use property for access!
        /// <summary>
        /// Only stored and returned by OverviewSort; nothing in this class reads it.
        /// </summary>
        private string _overviewSort = "";

        /// <summary>
        /// Must be set through SessionManager.OverviewMode
        /// </summary>
        private bool _bOverviewMode = false;
        /// <summary>
        /// Must be set through SessionManager.CorrectionView
        /// </summary>
        private bool _bCorrectionView = false;

        // -----------------------

        private bool _answerAttempt = false;

        /// <summary>
        /// Stores the user chosen topics and their associated question count in case of a dynamic exam.
        /// </summary>
        private NameValueCollection _mapTopicId2Amount = null;

        // constructor
        public TestSessionContext(DataLayer dl, int userId, Guid testId, Guid moduleId, Guid eduOfferId, Guid trainerId, Guid trainingId,
            bool useOnlyCompleteTestSessionData, bool autoCreateTestSession)
        {
            // The data layer is checked before anything else because the session lookup below
            // needs it. A null layer throws "No DataLayer given!".
            _dataLayer = dl;
            ThrowIfDataLayerMissing();

            _userId = userId;
            // A context always needs a test, so an empty test id throws before any lookup runs.
            if (testId == Guid.Empty)
            {
                throw new Exception("No test for execution selected!");
            }

            _testId = testId;
            _moduleId = moduleId;
            _eduOfferId = eduOfferId;
            _trainerId = trainerId;
            _trainingId = trainingId;
            _useOnlyCompleteTestSession = useOnlyCompleteTestSessionData;
            _autoCreateTestSession = autoCreateTestSession;

            // If no active session exists, _testSession stays null and _testSessionId stays empty.
            // A session can then be built later by CreateTestSessionFromTest.
            _testSessionId = TestSessionPreparer.FindActiveTestSessionByUser(_dataLayer, _userId, _testId, _moduleId, _trainingId, _trainerId);
            if (_testSessionId != Guid.Empty)
            {
                _testSession = LoadTestSession(_dataLayer, _testSessionId, _useOnlyCompleteTestSession);
                if (_testSession != null)
                {
                    // The complete flag mirrors whether a full load was requested. After a partial
                    // load it stays false, so SaveCurrentTestSession by default writes with
                    // NoQuestions.
                    _isTestSessionDataComplete = _useOnlyCompleteTestSession;
                }
            }
        }

        // constructor
        public TestSessionContext(DataLayer dl, Guid testSessionId, bool useOnlyCompleteTestSessionData, bool autoCreateTestSession)
        {
            _dataLayer = dl;
            ThrowIfDataLayerMissing();

            // In this constructor every other identifier comes from the loaded session, not from
            // the arguments.
            _testSessionId = testSessionId;
            _useOnlyCompleteTestSession = useOnlyCompleteTestSessionData;
            _autoCreateTestSession = autoCreateTestSession;


            if (_testSessionId != Guid.Empty)
            {
                _testSession = LoadTestSession(_dataLayer, _testSessionId, _useOnlyCompleteTestSession);
                if (_testSession != null)
                {
                    _isTestSessionDataComplete = _useOnlyCompleteTestSession;

                    // A session without a user id gives -1, so AppUser will not try to load a user
                    // for it.
                    _userId = _testSession.UserId.HasValue ? _testSession.UserId.Value : -1;
                    _testId = _testSession.TestId;
                    _moduleId = _testSession.ModuleId;
                    _eduOfferId = _testSession.EduOfferId;
                    _trainerId = _testSession.TrainerId;
                    _trainingId = _testSession.TrainingId;                    
                }
                else
                {
                    // When loading fails, all identifiers except the session id keep their
                    // defaults, so UserId logs as 0 here.
                    log.DebugFormat("TS can not be loaded UserId='{0}' TestSessionId:'{1}'", this.UserId, _testSessionId);
                }
            }
        }

        // constructor
        public TestSessionContext(DataLayer dl, Guid testSessionId)
            : this(dl, testSessionId, true, false)
        {
        }

        // ------------ features

        public bool AnswerAttempt
        {
            get { return _answerAttempt; }
            set { _answerAttempt = value; }
        }

        /// <summary>
        /// Dispose sets the field to null, so reading this property after Dispose throws.
        /// </summary>
        public DataLayer DataLayer
        {
            get
            {
                ThrowIfDataLayerMissing();
                return _dataLayer;
            }
        }

        public int UserId
        {
            get
            {
                return _userId;
            }
        }

        public Guid TestId
        {
            get
            {
                return _testId;
            }
        }
        
        /// <summary>
        /// Returns test data without test elements. Web contexts cache it per session id in the
        /// SessionManager; other contexts cache it in _testInfo.
        /// </summary>
        public Test TestInfo
        {
            get
            {
                // A full Test that is already loaded is returned directly, with no separate
                // info-only fetch.
                if (_test != null) return _test;

                if (this is TestSessionContextWeb)
                {
                    int uid = this.UserId;
                    Guid id = this.TestId;
                    Guid tsid = this.TestSessionId;
                    if (tsid != Guid.Empty)
                    {
                        // The key is the session id plus "_TestInfo", so the info is fetched only
                        // once for each session id in that store.
                        if (((TestSessionContextWeb)this).SessionManager[tsid.ToString() + "_TestInfo"] == null)
                        {
                            ((TestSessionContextWeb)this).SessionManager[tsid.ToString() + "_TestInfo"] = DataLayer.GetTestByUser(TestId, -1, SerializeOptions.TestInfo, (Veldabex.BizObjects.AppUser)AppUser);
                        }
                        return (Test)((TestSessionContextWeb)this).SessionManager[tsid.ToString() + "_TestInfo"];
                    }
                }

                // This path is used by non-web contexts, and by web contexts with no session id.
                // The session's TestId is tried first, then the context's TestId.
                if (_testInfo == null)
                {
                    if (TestSession != null)
                    {
                        _testInfo = _dataLayer.GetTestByUser(TestSession.TestId, -1, SerializeOptions.TestInfo, (Veldabex.BizObjects.AppUser)this.AppUser);
                    }
                    if (_testInfo == null)
                    {
                        Guid id = this.TestId;
                        _testInfo = _dataLayer.GetTestByUser(TestId, -1, SerializeOptions.TestInfo, (Veldabex.BizObjects.AppUser)AppUser);
                    }
                }
                return _testInfo;
            }
        }

        /// <summary>
        /// Loads the test with SerializeOptions.Default and caches it. The session's TestId wins
        /// over the context's TestId when a session exists.
        /// </summary>
        public Test Test
        {
            get
            {
                if (_test == null)
                {
                    if (TestSession != null)
                    {
                        _test = _dataLayer.GetTestByUser(TestSession.TestId, -1, SerializeOptions.Default, (Veldabex.BizObjects.AppUser)this.AppUser);
                    }
                    else
                    {
                        _test = _dataLayer.GetTestByUser(TestId, -1, SerializeOptions.Default, (Veldabex.BizObjects.AppUser)this.AppUser);
                    }
                }
                return _test;
            }
        }

        public Guid ModuleId
        {
            get
            {
                return _moduleId;
            }
        }

        public Guid EduOfferId
        {
            get
            {
                return _eduOfferId;
            }
        }

        public Guid TrainerId
        {
            get
            {
                return _trainerId;
            }
        }

        public Guid TrainingId
        {
            get
            {
                return _trainingId;
            }
        }

        public Guid TestSessionId
        {
            get
            {
                return _testSessionId;
            }
        }

        public bool AutoCreateTestSession
        {
            get
            {
                return _autoCreateTestSession;
            }
        }

        /// <summary>
        /// True only while no session exists and a creation was requested. Once _testSession is
        /// set, it reads false whatever the stored flag says.
        /// </summary>
        public bool CreateTestSessionNow
        {
            get { return _testSession == null && _createTestSessionNow; }
            set { _createTestSessionNow = value; }
        }

        public TestSession TestSession
        {
            get
            {
                return _testSession;
            }
        }

        /// <summary>
        /// If the session already holds all its questions, it is returned as it is. Otherwise a
        /// DataLayerDb reloads it with NoContent and replaces _testSession, so callers holding the
        /// earlier instance keep the old object. Other layers return the current, possibly partial,
        /// session.
        /// </summary>
        public TestSession CompleteTestSession
        {
            get
            {
                if (_testSession != null && _testSession.IsAllSessionQuestionsAvailable())
                {
                    return _testSession;
                }

                // reload test session object from db with full info
                if ((_dataLayer is DataLayerDb) && _testSessionId != Guid.Empty)
                {
                    // Replacing the field here also changes what TestSession and every later save
                    // use.
                    _testSession = (_dataLayer as DataLayerDb).GetTestSession(_testSessionId, SerializeOptions.NoContent);
                }

                return _testSession;
            }
        }

        /// <summary>
        /// Optional property. Fetched automatically from user-id - do NOT dispose!
        /// </summary>
        public IAppUser AppUser
        {
            get
            {
                // A user is loaded only for positive ids and only once. For ids of zero or below,
                // it stays null unless a caller sets it.
                if (_appUser == null && UserId > 0)
                {
                    _appUser = Veldabex.BizObjects.AppUser.Get(UserId, false);
                }
                return _appUser;
            }
            set { _appUser = value; }
        }

        public TestSessionState State
        {
            get
            {
                // The first read creates the state object. For a Ready session this can already
                // start the test (see CreateStateInstance).
                if (_testSessionState == null) 
                {
                    CreateStateInstance();    
                }
                return _testSessionState;
            }
        }

        /// <summary>
        /// Switches the context to overview mode
        /// </summary>
        public virtual bool OverviewMode
        {
            get { return _bOverviewMode; }
            set { _bOverviewMode = value; }
        }

        /// <summary>
        /// Switches the context to correction mode.
        /// Not valid outside overview mode.
        /// </summary>
        public virtual bool CorrectionView
        {
            get { return _bCorrectionView; }
            set { _bCorrectionView = value; }
        }

        /// <summary>
        /// The base context keeps no notes and returns null. With null, SaveCurrentTestSession
        /// leaves the question's Notes as they were.
        /// </summary>
        public virtual string GetQuestionNotes(Guid qid)
        {
            return null;
        }

        /// <summary>
        /// Does nothing in the base class; subclasses that keep notes override this.
        /// </summary>
        public virtual void SetQuestionNotes(Guid qid, string notes)
        {
        }

        public string OverviewSort
        {
            get { return _overviewSort; }
            set { _overviewSort = value; }
        }

        // ---------- properties (1)

        public bool UseOnlyCompleteTestSessionData
        {
            get { return _useOnlyCompleteTestSession; }
            set
            {
                _useOnlyCompleteTestSession = value;
            }
        }

        public bool HasTestSession
        {
            get { return _testSession != null; }
        }

        /// <summary>
        /// Uses the session's own flag when a session exists. Otherwise it asks TestSessionPreparer
        /// using the test, module and user.
        /// </summary>
        public bool IsGroupTest        
        {
            get 
            {
                if (_testSession != null)
                    return _testSession.GroupTest;
                else
                    return TestSessionPreparer.IsTestGroupTest(DataLayer, TestId, ModuleId, UserId);
            }
        }

        /// <summary>
        /// An existing session's mode wins. Otherwise the test info's mode is mapped. Exam is the
        /// fallback when there is neither, or when the test mode matches none of the four cases.
        /// </summary>
        public TestSession.TestSessionMode TestMode
        {
            get
            {
                if (_testSession != null)
                {
                    return _testSession.Mode;
                }
                else if (TestInfo != null)
                {
                    switch (TestInfo.Mode)
                    {
                        case Test.TestMode.Exam: return TestSession.TestSessionMode.Exam;
                        case Test.TestMode.Exercise: return TestSession.TestSessionMode.Exercise;
                        case Test.TestMode.Poll: return TestSession.TestSessionMode.Poll;
                        case Test.TestMode.Feedback: return TestSession.TestSessionMode.Feedback;
                    }
                }

                return TestSession.TestSessionMode.Exam;
            }
        }

        public bool IsTestSessionDataComplete
        {
            get { return _isTestSessionDataComplete; }
        }

        /// <summary>
        /// Looks only at the current part: a session whose current part has no questions counts as
        /// empty even if later parts have some. CheckIfTestSessionIsEmpty searches further.
        /// </summary>
        public bool IsTestSessionEmpty
        {
            get
            {
                if (_testSession == null || _testSession.Parts.Count == 0 || 
                    _testSession.CurrentPart == null || _testSession.CurrentPart.GetSessionQuestionsCount() == 0)
                {
                    return true;
                }
  
                return false;
            }
        }

        /// <summary>
        /// Checks whether the test is in the learner's test list. Any exception, such as a missing
        /// training record or a null AppUser, yields false.
        /// </summary>
        public bool IsTestAvailableForUser
        {
            get
            {
                DataTableTests tests;
                try
                {
                    tests = DataLayer.GetTestsByLearner(UserId);
                    // A row filter on the id column finds the test among the learner's tests.
                    if (tests != null && tests.Select(string.Format("id='{0}'", TestId), "").HasRows)
                        return true;
                    else if (TestMode == TestSession.TestSessionMode.Feedback && TrainingId != Guid.Empty)
                    {
                        // Fallback for feedback tests that belong to a training. It reads the
                        // training, then its title, and the test counts as available only when the
                        // title's test_id equals TestId.
                        BOTraining.Record tr = BOTraining.Select(AppUser.MandantId, TrainingId);
                        var trt = BOTraining.SelectTitle(WELRODOR.Utils.CommonHelper.GetGuid(tr["trainingTitle_id"].ToString()));
                        Guid testId = WELRODOR.Utils.CommonHelper.GetGuid(trt["test_id"].ToString());
                        return TestId == testId;
                    }
                }
                catch
                {
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Stores topic id's associated to user selected question counts. This is used in case of a dynamic exam.
        /// Is valid until test session destroyed due to its storage in web session object!
        /// </summary>
        public NameValueCollection MapTopicId2Amount
        {
            // For web contexts the value sits in the SessionManager under a key made of test and
            // user, not session id, so it is shared by all sessions of that user on that test.
            // Other contexts use the private field.
            get
            {
                if (this is TestSessionContextWeb)
                {
                    return (NameValueCollection)((TestSessionContextWeb)this).SessionManager[TestId + "_" + UserId + "_" + PARAM_TOPIC_SELECTION_COUNTS];
                }
                else
                {
                    return _mapTopicId2Amount;
                }
            }

            set
            {
                if (this is TestSessionContextWeb)
                {
                    ((TestSessionContextWeb)this).SessionManager[TestId + "_" + UserId + "_" + PARAM_TOPIC_SELECTION_COUNTS] = value;
                }
                else
                {
                    _mapTopicId2Amount = value;
                }
            }
        }

        // ---------- features (3)

        /// <summary>
        /// Implements IDisposable
        /// </summary>
        public void Dispose()
        {
            // The state gets its OnLeave call before it is dropped. The session, user and data
            // layer references are only set to null, and nothing else is disposed.
            if (_testSessionState != null)
            {
                _testSessionState.OnLeave();
                _testSessionState = null;
            }

            if (_testSession != null)
            {
                _testSession = null;
            }

            if (_appUser != null)
            {
                _appUser = null;
            }

            if (_dataLayer != null)
            {
                _dataLayer = null;
            }
        }

        /// <summary>
        /// The current AppUser object is assigned.
        /// </summary>
        public virtual void CreateAppUser(Test test)
        {
        }

        /// <summary>
        /// A state can notify the dependent objects of situational updates.
        /// </summary>
        public void NotifyChanges(TestSessionState sender)
        {
            // States call this to tell subscribers their data changed. Without subscribers nothing
            // happens.
            if (OnNotifyUpdates != null)
            {
                OnNotifyUpdates(sender);
            }
        }

        public bool AlertMessage(string msg, string title)
        {
            // With no subscriber the alert counts as confirmed, and true is returned.
            if (OnAlertMessage != null)
            {
                return OnAlertMessage(msg, title);
            }
            return true;
        }

        /// <summary>
        /// Searches the database if there exists a not yet evaluated (and maybe started) test-session object for the current user.
        /// </summary>
        public bool RetrieveOpenTestSession()
        {
            // Only reports whether an active session exists. It does not load the session or
            // change any field.
            return TestSessionPreparer.FindActiveTestSessionByUser(_dataLayer, _userId, _testId, _moduleId, _trainingId, _trainerId) != Guid.Empty;
        }

        /// <summary>
        /// Tries to load an existing unevaluated test-session or creates a new test-session for the current test.
        /// This creates/updates the TestSession and TestSessionId properties.
        /// </summary>
        /// <returns>true, if a TestSession could be set</returns>
        public bool CreateTestSessionFromTest()
        {
            // Without a test id there is nothing to build, so it returns false and leaves the
            // current session untouched.
            if (_testId == Guid.Empty)
            {
                return false;
            }

            ThrowIfDataLayerMissing();

            Test test;
            // Passes the topic counts so that dynamic exams are built with the user's chosen
            // number of questions per topic. The preparer also returns the Test it used.
            _testSession = TestSessionPreparer.CreateTestSession(_dataLayer, _userId, _testId, _moduleId, _eduOfferId, _trainerId, _trainingId, out test, MapTopicId2Amount);
            if (_testSession != null)
            {
                _testSessionId = _testSession.Id;
                // A freshly created session counts as complete, so later default saves include
                // questions.
                _isTestSessionDataComplete = true;
                // Lets subclasses assign the user based on the test that was used; the base
                // version does nothing.
                CreateAppUser(test);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false, and raises no event, when the requested state equals the current one or
        /// cannot be created. Reading State here may create the initial state first.
        /// </summary>
        public bool ChangeState(TestSessionState.EState newStateType)
        {
            if (State != null && newStateType == State.StateType)   // don't care if this is the same
                return false;

            TestSessionState previous = State;
            TestSessionState newState = TestSessionState.Create(newStateType, this);
            if (newState == null)
                return false;

            // The new state is stored before it is copied onto the session and before listeners
            // run, so handlers already see it through State.
            _testSessionState = newState;

            // reflect the new state within the TestSession instance (if set)
            if (_testSession != null)
            {
                switch (_testSessionState.StateType)
                {
                    case TestSessionState.EState.Preparing:
                        _testSession.State = TestSession.TestSessionState.Ready;
                        break;

                    case TestSessionState.EState.Executing:
                        _testSession.State = TestSession.TestSessionState.Active;
                        break;

                    case TestSessionState.EState.Paused:
                        _testSession.State = TestSession.TestSessionState.Paused;
                        break;
                    case TestSessionState.EState.UserFinishedPart:
                        _testSession.State = TestSession.TestSessionState.UserFinishedPart;
                        break;

                    case TestSessionState.EState.Finished:
                        _testSession.State = TestSession.TestSessionState.Finished;
                        break;

                    // The correction view is a read-only view of a finished session, so the stored
                    // state stays Finished.
                    case TestSessionState.EState.CorrectionView:
                        _testSession.State = TestSession.TestSessionState.Finished;
                        break;
                    case TestSessionState.EState.FinishAnnounced:
                        _testSession.State = TestSession.TestSessionState.FinishAnnounced;
                        break;
                    case TestSessionState.EState.GroupTestEnd:
                        _testSession.State = TestSession.TestSessionState.GroupTestEnd;
                        break;

                }

                // perform evaluation and store changes on finish
                if (newStateType == TestSessionState.EState.Finished)
                {
                    // Evaluation happens before the save so the stored session holds its results.
                    // A file-system layer writes the questions into the session XML, and other
                    // layers do not.
                    _testSession.Evaluate();

                    bool saveComplexDoc = (_dataLayer is DataLayerFs);
                    _testSession.SerializeXMLWithTestSessionQuestions = saveComplexDoc;
                    _dataLayer.SaveTestSession(_testSession, new SerializeOptions());
                }
            }


            // Listeners are told only after the state is copied onto the session and, for
            // Finished, after it is saved.
            if (OnStateChanged != null)
            {
                OnStateChanged(previous, _testSessionState);
            }
            return true;
        }

        /// <summary>
        /// Raises OnStateChanged with the same state as previous and current, so listeners can
        /// refresh without a transition.
        /// </summary>
        public void KeepState()
        {
            if (OnStateChanged != null)
            {
                OnStateChanged(State, State);
            }
        }

        /// <summary>
        /// Saves the session and the given question under the current session and part. An Empty
        /// part id is used when there is no current part.
        /// </summary>
        public void SaveCurrentTestSession(TestSessionQuestion tsq, bool saveStatistics)
        {
            SaveCurrentTestSession(tsq, _testSession.CurrentTestSession.Id, _testSession.CurrentPart != null ? _testSession.CurrentPart.Id : Guid.Empty, saveStatistics, null);
        }

        /// <summary>
        /// Always writes with NoQuestions and needs a current part. Statistics are skipped unless
        /// requested.
        /// </summary>
        public void SaveCurrentTestSessionLight(TestSessionQuestion tsq,bool saveStatistics=false)
        {
            SaveCurrentTestSession(tsq, _testSession.CurrentTestSession.Id, _testSession.CurrentPart.Id, saveStatistics, SerializeOptions.NoQuestions);
        }

        /// <remarks>
        /// No detailed statistic when saveStatistics = false !!!
        /// </remarks>
        public void SaveCurrentTestSession(TestSessionQuestion tsq, Guid tsId, Guid tspId, bool saveStatistics, SerializeOptions serializeOptions = null)
        {
            // Without a session there is nothing to write, and the call is skipped.
            if (_testSession == null)
                return;

            // An explicit options object wins. Otherwise complete sessions save with Default and
            // partial ones with NoQuestions.
            _dataLayer.SaveTestSession(_testSession,
                serializeOptions != null ? serializeOptions :
                this.IsTestSessionDataComplete ? SerializeOptions.Default : SerializeOptions.NoQuestions);

            // The single question is written only for a DataLayerDb and only when a current part
            // exists. Notes from GetQuestionNotes replace the question's notes first.
            if (tsq != null && _dataLayer is DataLayerDb && _testSession.CurrentPart != null)
            {
                string notes = GetQuestionNotes(tsq.Id);
                if (notes != null)
                {
                    tsq.Notes = notes;
                }

                (_dataLayer as DataLayerDb).SaveTestSessionQuestion(tsq, tsId, tspId, SerializeOptions.NoContent);
            }

            // Statistics are written only on request, and only by a DataLayerDb. They use
            // CompleteTestSession, which may first reload the full session from the database.
            if (saveStatistics)
            {
                log.DebugFormat("TS finished UserId='{0}' TestSessionId:'{1}' TestId:'{2}' TestName:'{3}'", this.UserId, _testSession.Id, _testSession.TestId, _testSession.TestTitle);

                if (_dataLayer is DataLayerDb)
                    (_dataLayer as DataLayerDb).SaveTestSessionStatistics(this.CompleteTestSession);
            }
        }

        /// <summary>
        /// Writes one question under the current session and current part, and returns the data
        /// layer's success flag.
        /// </summary>
        public bool SaveCurrentQuestion(TestSessionQuestion testSessionQuestion)
        {
            if ((_dataLayer as DataLayerDb).SaveTestSessionQuestion(testSessionQuestion, TestSessionId, TestSession.CurrentPart.Id))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Moves an empty test or session straight to Finished. The test is checked when no session
        /// exists yet; the session is checked when it is Ready, Active, FinishAnnounced or
        /// Finished.
        /// </summary>
        public void HandleEmptyTestSession()
        {
            // NOT INITIALIZED!!!
            if (_testSession == null)
            {
                // With no session, the test itself is checked: a missing id, a test that cannot be
                // loaded, or one not available to the user all count as empty.
                if (CheckIfTestIsEmpty())
                {
                    ChangeState(TestSessionState.EState.Finished);
                    return;
                }
            }
            // TestSession is NOT STARTED
            else if (_testSession.State == TestSession.TestSessionState.Ready)
            {
                // A Ready session is checked without storing loaded question objects; a found
                // question is still kept as current.
                if (CheckIfTestSessionIsEmpty(false))
                {
                    ChangeState(TestSessionState.EState.Finished);
                    return;
                }
            }
            // TestSession was started
            else if (_testSession.State == TestSession.TestSessionState.Active ||
                _testSession.State == TestSession.TestSessionState.FinishAnnounced ||
                _testSession.State == TestSession.TestSessionState.Finished)
            {
                // Question objects are stored on the session only when the current state is a
                // TestSessionStateQuestions, which is the state that shows them.
                if (CheckIfTestSessionIsEmpty(State is TestSessionStateQuestions))
                {
                    // Update TestSession State
                    _testSession.State = TestSession.TestSessionState.Finished;

                    SaveCurrentTestSession(null, true);
                    ChangeState(TestSessionState.EState.Finished);
                }
            }
        }


        /// <summary>
        /// Pulls the shared group state into this user's session and then saves or changes state to
        /// match. Non-group tests and finished sessions are left alone.
        /// </summary>
        public void HandleGroupTest()
        {
            if (!IsGroupTest)
                return;

            if (_testSession.State != TestSession.TestSessionState.Finished)
            {

                TestSession.TestSessionState previous = _testSession.State;
                // The clone keeps the real id, so the sync reads the group state for this same
                // record without touching _testSession until the values are copied over.
                TestSession tsGroup = (TestSession)_testSession.Clone();
                tsGroup.Id = _testSession.Id;

                (_dataLayer as DataLayerDb).SyncTestSessionWithGroupTestState(tsGroup);

                // A user waiting after finishing a part, or at group end, moves on only when the
                // group is Active on a different part. Example: waiting on part 0 while the group
                // is Active on part 1 adopts Active and part 1. If the group is still on part 0,
                // the user keeps waiting.
                if ((previous == TestSession.TestSessionState.UserFinishedPart
                || previous == TestSession.TestSessionState.GroupTestEnd) &&
                    tsGroup.State == TestSession.TestSessionState.Active)
                {
                    if (_testSession.CurrentPartIndex != tsGroup.CurrentPartIndex)
                    {
                        _testSession.State = tsGroup.State;
                        _testSession.CurrentPartIndex = tsGroup.CurrentPartIndex;
                        // The question index is taken from the group's current part, which is the
                        // part just selected by the new index.
                        _testSession.CurrentPart.CurrentQuestionIndex = tsGroup.CurrentPart.CurrentQuestionIndex;
                    }
                }
                else
                {
                    // A session that never started does not adopt a group state of FinishAnnounced
                    // or later. This comparison relies on the order of the state enum values.
                    if ((previous == TestSession.TestSessionState.Ready)
                        && tsGroup.State >= TestSession.TestSessionState.FinishAnnounced)
                    {
                    }
                    else
                    {
                        _testSession.State = tsGroup.State;
                        if (_testSession.CurrentPartIndex != tsGroup.CurrentPartIndex)
                        {
                            _testSession.CurrentPartIndex = tsGroup.CurrentPartIndex;
                            _testSession.CurrentPart.CurrentQuestionIndex = tsGroup.CurrentPart.CurrentQuestionIndex;
                        }
                    }

                }
                // Each transition adopted above is saved. The first four save without statistics
                // and keep the current state object. The last three also switch the state object.
                if (previous == TestSession.TestSessionState.Ready
                    && this._testSession.State == TestSession.TestSessionState.Active)
                {
                    SaveCurrentTestSession(null, false);
                }
                else if (previous == TestSession.TestSessionState.Active
                    && this._testSession.State == TestSession.TestSessionState.Paused)
                {
                    SaveCurrentTestSession(null, false);
                }
                else if (previous == TestSession.TestSessionState.Paused
                    && this._testSession.State == TestSession.TestSessionState.Active)
                {
                    SaveCurrentTestSession(null, false);
                }
                else if (previous == TestSession.TestSessionState.UserFinishedPart
                    && this._testSession.State == TestSession.TestSessionState.Active)
                {
                    SaveCurrentTestSession(null, false);
                }
                else if (this._testSession.State == TestSession.TestSessionState.GroupTestEnd)
                {
                    // Group end writes statistics before the state change, because ChangeState
                    // itself saves only on Finished.
                    SaveCurrentTestSession(null, true);
                    ChangeState(TestSessionState.EState.GroupTestEnd);
                }
                else if (this._testSession.State == TestSession.TestSessionState.FinishAnnounced)
                {
                    SaveCurrentTestSession(null, false);
                    ChangeState(TestSessionState.EState.FinishAnnounced);
                }
                else if (_testSession.State == TestSession.TestSessionState.Finished)
                {
                    if (_testSession.GroupTest)
                    {
                        SaveCurrentTestSession(null, false);
                    }
                    else
                    {
                        SaveCurrentTestSession(null, true);
                    }
                    ChangeState(TestSessionState.EState.Finished);
                }
            }
        }


        /// <summary>
        /// Moves a timed, non-group session on when a limit is reached. Remaining time counts as
        /// used up at one or below.
        /// </summary>
        public void CheckTestTimeLimitExceeded()
        {
            if (_testSession == null || _testSession.CurrentPart == null) return;
            if (_testSession.GroupTest)
                return;

            // TestSession is under execution
            if (_testSession.State == TestSession.TestSessionState.Active)
            {
                // Current TestSessionPart has own Time Limit               
                if (_testSession.CurrentPart.TimeRemaining.HasValue)
                {
                    // Time limited exceeded?
                    if (_testSession.CurrentPart.TimeRemaining.Value <= 1)
                    {
                        // Has Pause
                        if (_testSession.CurrentPart.HasPause)
                        {
                            ChangeState(TestSessionState.EState.Paused);
                            return;
                        }
                        else
                        {
                            // Executed test has no defined pause
                            // Last test session part already reached
                            if (_testSession.CurrentPartIndex == _testSession.Parts.Count - 1)
                            {
                                ChangeState(TestSessionState.EState.Finished);
                                return;
                            }
                            // Some test session parts have been left
                            // move to the next part
                            else
                            {
                                // Only the part index advances here. The state stays Active and
                                // the question index of the new part is not reset.
                                _testSession.CurrentPartIndex++;
                                return;
                            }
                        }
                    }
                }

                // Whole test has end time limited
                if (_testSession.TimeRemaining != null)
                {
                    // Time limited exceeded
                    if (_testSession.TimeRemaining.Value <= 1)
                    {
                        ChangeState(TestSessionState.EState.Finished);
                        return;
                    }
                }
            }
            // TestSession pause was reach but time limit 
            // still not exceeded - we are waiting for continue             
            else if (_testSession.State == TestSession.TestSessionState.Paused)
            {
                // Is test paused by the TestSessionPart ?
                if (_testSession.CurrentPart.PauseTimeRemaining.HasValue)
                {
                    // Time limited for pause exceeded, we can 
                    // continue the test                    
                    if (_testSession.CurrentPart.PauseTimeRemaining.Value <= 1)
                    {
                        // is it last part, then test finished
                        if (_testSession.CurrentPartIndex == _testSession.Parts.Count - 1)
                        {
                            // Last part reached
                            ChangeState(TestSessionState.EState.Finished);
                            return;
                        }
                        // Test continue
                        else
                        {
                            // The state changes directly on the session without ChangeState, so no
                            // OnStateChanged event fires and the state object is left as it is.
                            _testSession.State = TestSession.TestSessionState.Active;
                            _testSession.CurrentPartIndex = _testSession.CurrentPartIndex + 1;
                            _testSession.CurrentPart.CurrentQuestionIndex = 0;
                        }
                    }
                }
                // No Pause Time Limit
                // Wait for the End Time Limit which can't
                // be exceeded if we are here
            }

        }

        /// <summary>
        /// Stores the answer on the current question. For exams that show a progress bar or result
        /// bulb, it also keeps the part's answered, correct and incorrect counts up to date step by
        /// step rather than recounting.
        /// </summary>
        public void SetAnswer(NameValueCollection values, CultureInfo cultureInfo, LanguagePrefs languagePrefs)
        {
            TestSessionQuestion tsq = CompleteTestSession.CurrentPart.CurrentQuestion;
            if (tsq == null)
                return;

            TestSessionQuestion.QuestionState oldState = tsq.State;
            bool? oldCorect = tsq.IsCorrectlyAnswered;
            // The counts are read before the answer is applied so that the updates below are
            // relative to the old values.
            int cntCorrectQuestion = CompleteTestSession.CurrentPart.GetCorrectQuestionCount();
            int cntIncorrectQuestion = CompleteTestSession.CurrentPart.GetIncorrectQuestionCount();
            int cntAnsweredQuestion = CompleteTestSession.CurrentPart.GetAnsweredQuestionCount();

            tsq.SetAnswer(values, cultureInfo, languagePrefs);

            // Other modes, and exams that show neither the progress bar nor the result bulb, only
            // store the answer.
            if (CompleteTestSession.Mode != TestSession.TestSessionMode.Exam || (!CompleteTestSession.ShowProgressBar && !CompleteTestSession.ShowResultBulb))
            {
                return;
            }

            //to kick off additional cntCorrectQuestion, cntIncorrectQuestion, cntAnsweredQuestion
            tsq.Evaluate();

            // Example: counts of 3 correct, 1 incorrect and 4 answered, and the question goes from
            // unanswered to answered correctly. Answered becomes 5 and correct becomes 4, while
            // incorrect stays 1.
            if (oldState != TestSessionQuestion.QuestionState.Answered && tsq.State == TestSessionQuestion.QuestionState.Answered)   // Un-Answered -> Answered
            {
                CompleteTestSession.CurrentPart.SetAnsweredQuestionCount(cntAnsweredQuestion + 1);

                if (tsq.IsCorrectlyAnswered.HasValue && tsq.IsCorrectlyAnswered.Value)
                {
                    CompleteTestSession.CurrentPart.SetCorrectQuestionCount(cntCorrectQuestion + 1);
                }
                else
                {
                    CompleteTestSession.CurrentPart.SetIncorrectQuestionCount(cntIncorrectQuestion + 1);
                }
            }
            else if (oldCorect != tsq.IsCorrectlyAnswered)														// correct/incorrect  ->  Un-Answered


            {
                // Reached when the question was already answered, or is no longer answered, and
                // its correctness changed. Without an old value there is nothing to move.
                if (oldCorect.HasValue)
                {
                    // Correct to incorrect moves one from correct to incorrect. Correct to no
                    // result only lowers the correct count.
                    if (oldCorect.Value)                                                                       // correct ->  incorrect/Un-Answered
                    {
                        CompleteTestSession.CurrentPart.SetCorrectQuestionCount(cntCorrectQuestion - 1);

                        if (tsq.IsCorrectlyAnswered.HasValue && !tsq.IsCorrectlyAnswered.Value)            // correct  ->  incorrect
                        {
                            CompleteTestSession.CurrentPart.SetIncorrectQuestionCount(cntIncorrectQuestion + 1);
                        }
                    }
                    else																					   // incorrect  ->  correct/Un-Answered
                    {
                        // Incorrect to correct moves one from incorrect to correct. Incorrect to
                        // no result only lowers the incorrect count.
                        CompleteTestSession.CurrentPart.SetIncorrectQuestionCount(cntIncorrectQuestion - 1);

                        if (tsq.IsCorrectlyAnswered.HasValue && tsq.IsCorrectlyAnswered.Value)             // incorrect  ->  correct
                        {
                            CompleteTestSession.CurrentPart.SetCorrectQuestionCount(cntCorrectQuestion + 1);
                        }
                    }
                }
            }
        }

        // --------- implementation

        protected bool CheckIfTestIsEmpty()
        {
            // Any of the three checks counts the test as empty. Test loads the full test and
            // IsTestAvailableForUser queries the learner's tests, so this can hit the data layer.
            if (TestId == Guid.Empty)
                return true;

            if (Test == null)
                return true;

            if (this.IsTestAvailableForUser == false)
                return true;

            return false;
        }
        /// <summary>
        /// Besides answering, this moves the session's current part and question index forward to
        /// the first question that can be loaded. When it returns false, the session points at that
        /// question.
        /// </summary>
        protected bool CheckIfTestSessionIsEmpty(bool checkValidQuestionObject)
        {
            if (_testSession == null)
                return true;

            if (_testSession.Parts.Count == 0)
                return true;

            if (_testSession.CurrentPart == null || _testSession.CurrentPart.GetSessionQuestionsCount() == 0)
            {
                // An empty or missing current part moves to the next part that has questions,
                // without loading a question yet.
                if (!MoveToNextPartWithQuestions(_testSession, false))
                    return true;
            }

            if (_testSession.CurrentPart == null)
                return true;

            // A question not yet in memory is loaded by its index; it is stored on the part only
            // when checkValidQuestionObject is true.
            TestSessionQuestion q = _testSession.CurrentPart.CurrentQuestion;
            if (q == null)
            {
                // perhaps the current question object has not been loaded fully...
                q = LoadTestSessionCurrentQuestion(this.DataLayer, _testSession, checkValidQuestionObject);
            }

            // Tries the remaining questions of the part one at a time, then later parts. Example:
            // with index 2 of 5 questions, indexes 3 and 4 are tried before moving parts, and it
            // returns true when no later part yields one.
            while (q == null)
            {
                // get next question
                while (q == null && _testSession.CurrentPart.CurrentQuestionIndex < _testSession.CurrentPart.GetSessionQuestionsCount() - 1)
                {
                    _testSession.CurrentPart.CurrentQuestionIndex++;
                    q = LoadTestSessionCurrentQuestion(this.DataLayer, _testSession, checkValidQuestionObject);
                }

                if (q == null)
                {
                    // move to next part...
                    if (MoveToNextPartWithQuestions(_testSession, checkValidQuestionObject))
                        q = _testSession.CurrentPart.CurrentQuestion;
                    else
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the first part after the current one that has any session questions, makes it
        /// current at question index 0, and loads that question when asked. Returns false, changing
        /// nothing, when no later part has questions.
        /// </summary>
        protected bool MoveToNextPartWithQuestions(TestSession ts, bool loadCurrentQuestion)
        {
            int iNextValidPart = -1;

            for (int i = ts.CurrentPartIndex + 1; i < ts.Parts.Count; i++)
            {
                // The check on -1 keeps the first match even though the loop runs to the end.
                if (iNextValidPart == -1 && ts.Parts[i].GetSessionQuestionsCount() > 0)
                {
                    iNextValidPart = i;
                }
            }

            if (iNextValidPart == -1)
                return false;

            ts.CurrentPartIndex = iNextValidPart;
            if (ts.CurrentPart != null)
                ts.CurrentPart.CurrentQuestionIndex = 0;


            if (loadCurrentQuestion)
                LoadTestSessionCurrentQuestion(this.DataLayer, ts, true);

            return true;
        }

        // --------- private area

        private void ThrowIfNull(Object obj, string Message)
        {
            if (obj == null)
            {
                throw new Exception(Message);
            }
        }

        private void ThrowIfDataLayerMissing()
        {
            ThrowIfNull(_dataLayer, "No DataLayer given!");
        }

        /// <summary>
        /// Maps the session's stored state to a state object. No session means Preparing. An
        /// unknown state is logged and leaves the field null, so State then returns null.
        /// </summary>
        private void CreateStateInstance()
        {
            if (_testSession == null)
            {
                _testSessionState = new TestSessionStatePreparing(this);
            }
            else
            {
                switch (_testSession.State)
                {
                    case TestSession.TestSessionState.Ready:
                        _testSessionState = new TestSessionStatePreparing(this);
                        // If this is no group test and we do not have to create a test session
                        // we can start right away
                        if (!this._autoCreateTestSession && !this.IsGroupTest)
                        {
                            (_testSessionState as TestSessionStatePreparing).StartTest();
                        }
                        break;
                    case TestSession.TestSessionState.Active:
                        _testSessionState = new TestSessionStateExecuting(this);
                        break;
                    case TestSession.TestSessionState.Paused:
                        _testSessionState = new TestSessionStatePaused(this);
                        break;
                    case TestSession.TestSessionState.UserFinishedPart:
                        _testSessionState = new TestSessionStateUserFinishedPart(this);
                        break;
                    case TestSession.TestSessionState.FinishAnnounced:
                        _testSessionState = new TestSessionStateFinishAnnounced(this);
                        break;
                    case TestSession.TestSessionState.GroupTestEnd:
                        _testSessionState = new TestSessionStateGroupTestEnd(this);
                        break;
                    case TestSession.TestSessionState.Finished:
                        // A finished session shows the correction view only when the session
                        // allows revision and the context is in correction view.
                        if (this._testSession.ShowRevision && this.CorrectionView)
                        {
                            _testSessionState = new TestSessionStateCorrectionView(this);
                        }
                        else
                        {
                            _testSessionState = new TestSessionStateFinished(this);
                        }
                        break;
                    default:
                        log.Error("Invalid test-session state!");
                        break;
                }
            }
        }

        private void SyncTestSessionWithGroupTestState()
        {
        }

        /// <summary>
        /// Helper function to load a complete test-session or only the minimum object-fragment based on current-position within the test-session instance
        /// </summary>
        private static TestSession LoadTestSession(DataLayer dataLayer, Guid testSessionId, bool loadAllQuestions)
        {
            // Without a data layer or session id there is nothing to load, and null is returned.
            if (dataLayer == null || testSessionId == Guid.Empty)
            {
                return null;
            }

            if (loadAllQuestions)
            {
                return dataLayer.GetTestSession(testSessionId, SerializeOptions.Default);
            }

            // A partial load without questions. A session with no language id below 1 takes the
            // navigation language of its test.
            TestSession res = dataLayer.GetTestSession(testSessionId, SerializeOptions.NoQuestions);
            if (res != null && res.LanguageId < 1)      // TRANSFER-Test-Session-LanguageId
            {
                Test testInfos = dataLayer.GetTest(res, new SerializeOptions(true));
                if (testInfos != null && res != null) res.LanguageId = testInfos.NavigationLanguageId;
            }


            // Only an Active session with a current question index inside its part gets that
            // single question loaded and stored.
            if (res != null &&
                res.State == TestSession.TestSessionState.Active &&
                res.CurrentPart != null &&
                res.CurrentPart.CurrentQuestionIndex >= 0 &&
                res.CurrentPart.CurrentQuestionIndex < res.CurrentPart.GetSessionQuestionsCount())
            {
                LoadTestSessionCurrentQuestion(dataLayer, res, true);
            }

            return res;
        }

        /// <summary>
        /// Fetches the question at the part's current index from the database with NoContent and
        /// records that index on it. Returns null, with a warning, when there is no session or part
        /// or nothing is found.
        /// </summary>
        protected static TestSessionQuestion LoadTestSessionCurrentQuestion(DataLayer dataLayer, TestSession ts, bool storeCurrentQuestionObject)
        {
            if (ts == null || ts.CurrentPart == null)
            {
                log.Warn("TasWebPlayerControl could not load test-session-question! TestSession or CurrentTestPart is null");
                return null;
            }

            TestSessionQuestion q = (dataLayer as DataLayerDb).GetTestSessionQuestionByIndexWithinPart(ts.CurrentTestSession.Id, ts.CurrentPart.Id, ts.CurrentPart.CurrentQuestionIndex, SerializeOptions.NoContent);
            if (q != null)
            {
                q.IndexWithinPart = ts.CurrentPart.CurrentQuestionIndex;
                if (storeCurrentQuestionObject)
                {
                    // The question is stored as the part's current question only when
                    // storeCurrentQuestionObject is true; otherwise the caller only gets it back.
                    ts.CurrentPart.CurrentQuestion = q;
                }
                return q;
            }

            log.Warn(string.Format("TasWebPlayerControl could not load test-session-question! tsId={0}, curPartId={1}, curQIndex={2}", ts.Id, ts.CurrentPart.Id, ts.CurrentPart.CurrentQuestionIndex));
            return null;
        }

        // Logger-object
        private static readonly ILog log = LogManager.GetLogger(typeof(TestSessionContext));
    }
}
