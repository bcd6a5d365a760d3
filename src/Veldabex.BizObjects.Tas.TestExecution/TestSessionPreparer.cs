/*
 * Finds or builds a user's test session as a long-term operation, reporting progress through the
 * feedback delegate at 0, 33, 66 and 100. Run first looks for an open session through
 * FindActiveTestSessionByUser when asked to. If none loads, it builds one with CreateTestSession
 * and saves it. The id of the session it ends with is exposed as TestSessionId. The static helpers
 * do their lookups only with a DataLayerDb. Assignment windows, hidden flags and topic selection
 * decide whether a new session exists and which questions it keeps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.XSD.Tas.Tests;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.TestExecution
{
  //-----------------------------------------------------------------------------
  public class TestSessionPreparer : LongTermOperationBase
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionPreparer));

    private Guid _testId = Guid.Empty;
    private Guid _moduleId = Guid.Empty;
    private Guid _eduOfferId = Guid.Empty;
    private Guid _trainerId  = Guid.Empty;
    private Guid _trainingId = Guid.Empty;
    /// <summary>
    /// Holds -1 until the constructor sets the user.
    /// </summary>
    private int _userId = -1;
    private Guid _testSessionId = Guid.Empty;
    private bool _tryLoadOpenTS = false;
    /// <summary>
    /// Maps a topic id string to how many of that topic's questions to keep. Null means no
    /// trimming.
    /// </summary>
    private NameValueCollection _mapTopicId2Amount = null;

    //-----------------------------------------------------------------------------
    public TestSessionPreparer(Guid testId, Guid moduleId, Guid eduOfferId, Guid trainerId, Guid trainingId, int userId, bool tryLoadOpenTS, NameValueCollection mapTopicId2Amount)
    {
      _testId = testId;
      _moduleId = moduleId;
      _eduOfferId = eduOfferId;
      _trainerId = trainerId;
      _trainingId = trainingId;
      _userId = userId;
      _tryLoadOpenTS = tryLoadOpenTS;
      _mapTopicId2Amount = mapTopicId2Amount;
    }

    //-----------------------------------------------------------------------------
    public Guid TestSessionId { get { return _testSessionId; } }

    //-----------------------------------------------------------------------------
    public override void Run(LongTermOperationFeedbackDelegate feedback)
    {
      // Run always works on its own new DataLayerDb, whatever layer other callers use.
      DataLayerDb dl = new DataLayerDb();
      TestSession testSession = null;

      if (feedback != null)
        feedback(this, false, 0);

      if (_tryLoadOpenTS)
      {
        // When no open session is found the id is Guid.Empty. testSession stays null if the load
        // yields nothing, which leads into creation below.
        Guid openTestSessionId = FindActiveTestSessionByUser(dl, _userId, _testId, _moduleId, _trainingId, _trainerId);
        testSession = dl.GetTestSession(openTestSessionId, SerializeOptions.NoQuestions);
        if (testSession != null)
          _testSessionId = testSession.Id;
      }

      if (feedback != null)
        feedback(this, false, 33);

      if (testSession == null)
      {
        Test test;
        // CreateTestSession returns null when the assignment is outside its time window, is
        // hidden, has no playable test, or fails before TestSession.New returns.
        testSession = CreateTestSession(dl, _userId, _testId, _moduleId, _eduOfferId, _trainerId, _trainingId, out test, _mapTopicId2Amount);
        // The 66 step is reported only on the creation path.
        if (feedback != null)
          feedback(this, false, 66);

        if (testSession != null)
        {
          dl.SaveTestSession(testSession, SerializeOptions.NoContent);
          // A new session's id is only exposed once it has been saved.
          _testSessionId = testSession.Id;
        }
      }

      // The final callback reports completion and carries the session, which is null if none could
      // be loaded or created.
      if (feedback != null)
        feedback(this, true, 100, null, testSession);
    }

    //-----------------------------------------------------------------------------
    public static Guid FindActiveTestSessionByUser(DataLayer dataLayer, int userId, Guid testId, Guid moduleId, Guid? trainingId = null, Guid? trainerId = null)
    {
      // Only a DataLayerDb can search, so any other layer gets Guid.Empty.
      if (dataLayer == null) return Guid.Empty;
      DataLayerDb dl = dataLayer as DataLayerDb;
      if (dl == null) return Guid.Empty;

      DataTable result = dl.GetNotFinishedTestSessionsByUser(userId, testId, moduleId, true, trainingId, trainerId);
      if (result == null || result.Rows.Count == 0)
      {
        // If nothing open matches this module, the search is repeated with Guid.Empty as the
        // module.
        result = dl.GetNotFinishedTestSessionsByUser(userId, testId, Guid.Empty, true, trainingId, trainerId);
      }

      if (result != null && result.Rows.Count > 0)
      {
        // The first row's "id" column is parsed as the session id.
        Guid existingTestSessionId = new Guid(result.Rows[0]["id"].ToString());
        return existingTestSessionId;
      }

      // With no open session, a group test whose state is Finished returns the user's last
      // session, provided IsTestGroupTest confirms it for this user.
      if (dl.GetGroupTestState(testId, moduleId) == TestSession.TestSessionState.Finished)
      {
        DataTable dt = dl.GetLastTestSessionByUser(userId, testId, moduleId);
        if (dt != null && dt.Rows.Count > 0 && TestSessionPreparer.IsTestGroupTest(dl, testId, moduleId, userId))
        {
          Guid lastExistingTestSessionId = new Guid(dt.Rows[0]["id"].ToString());
          return lastExistingTestSessionId;
        }
      }

      return Guid.Empty;
    }

    //-------------------------------------------------------------------------
    public static bool IsTestGroupTest(DataLayer dl, Guid test_id, Guid module_id, int userId)
    {
      // Always false for a data layer that is not a DataLayerDb.
      return dl is DataLayerDb && (dl as DataLayerDb).IsTestGroupTest(test_id, module_id, userId);
    }
    
    //-----------------------------------------------------------------------------
    public static TestSession CreateTestSession(DataLayer dl, int user_id, Guid test_id, Guid module_id, Guid eduOfferId, Guid trainer_id, Guid training_id, out Test test, NameValueCollection mapTopicId2Amount)
    {
      // The out parameter is set first so it is defined on every early return and after an
      // exception.
      test = null;
      DataRow relationDataRow = null;
      TestSession testSession = null;

      try
      {
        if (dl is DataLayerDb)
        {
          // The availability and hidden checks run only when a test-to-module assignment row
          // exists for this user.
          DataTable dt = (dl as DataLayerDb).GetTasTestToModuleAssignment(test_id, module_id, user_id);
          if (dt != null && dt.Rows.Count > 0)
          {
            relationDataRow = dt.Rows[0];

            // The window is checked only when availableFrom is filled in. Comparisons with a null
            // DateTime? are false, so a missing availableTo sets no end limit. A start later than
            // the database time returns null.
            if (relationDataRow["availableFrom"] != null && relationDataRow["availableFrom"].ToString() != "")
            {
              DateTime? availableFrom = relationDataRow["availableFrom"] as DateTime?;
              DateTime? availableTo = relationDataRow["availableTo"] as DateTime?;
              DateTime databaseTime = DataLayer.DatabaseTime;
              if ((availableFrom > databaseTime) || (availableTo < databaseTime))
                return null;
            }

            // Any value other than "0" blocks creation. A database NULL reads as "" and also
            // blocks.
            if (relationDataRow["hidden"].ToString() != "0")
              return null;
          }
        }

        test = dl.GetTestForPlayer(user_id, test_id, SerializeOptions.NoCache);
        if (test == null) return null;

        testSession = TestSession.New(test, dl, dl is DataLayerDb);
        // The module id comes from the argument when it is not empty. Otherwise it comes from the
        // assignment row's module_id, falling back to the argument.
        testSession.ModuleId = module_id != Guid.Empty ? module_id : ((relationDataRow != null) ? CommonHelper.GetGuid(relationDataRow["module_id"], module_id) : module_id);
        testSession.EduOfferId = eduOfferId;
        testSession.State = TestSession.TestSessionState.Ready;
        testSession.UserId = user_id;
        // A negative language id means none is set, so the test's navigation language is used.
        if (testSession.LanguageId < 0)
          testSession.LanguageId = test.NavigationLanguageId;

        testSession.StartDate = DataLayer.DatabaseTime;
        testSession.TrainerId = trainer_id;
        testSession.TrainingId = training_id;
        // An assignment with manualStart other than "0" turns the session into a group test.
        if (relationDataRow != null && relationDataRow["manualStart"].ToString() != "0")
          testSession.GroupTest = true;

        // Topic trimming runs only when the session allows topic selection.
        if (testSession.EnableTopicSelection)
          ModifyTestSessionQuestionSelection(mapTopicId2Amount, testSession);

        log.DebugFormat("TS created UserId='{0}' TestSessionId:'{1}' TestId:'{2}'", user_id, testSession.Id, test_id);
      }
      catch (Exception exc)
      {
        // Exceptions are logged and not rethrown. The method then returns whatever session exists,
        // which may be only partly set up if the failure came after TestSession.New.
        log.Error(string.Format("CreateTestSession failed! UserId='{0}' TestId:'{1}'", user_id, test_id), exc);
      }

      return testSession;
    }

    //-------------------------------------------------------------------------
    public static void ModifyTestSessionQuestionSelection(NameValueCollection mapTopicId2Amount, TestSession ts)
    {
      // Without a map or a session, nothing changes.
      if (mapTopicId2Amount == null) return;
      if (ts == null) return;

      foreach (TestSessionPart part in ts.Parts)  
      {
        Dictionary<Guid, int> questionCountByTopic = part.GetQuestionCountByTopic();
        foreach (Guid topicId in questionCountByTopic.Keys)
        {
          // Removes the current count minus the requested amount for each topic. For example, 10
          // questions with "4" in the map removes 6. A topic missing from the map reads as 0, so
          // all 10 are removed.
          part.RemoveQuestionsByTopic(topicId, questionCountByTopic[topicId] - CommonHelper.GetInt(mapTopicId2Amount[topicId.ToString()], 0));
        }
      }

      // After removal, the questions in each part are renumbered 0..n-1 in both index fields so
      // the positions have no gaps.
      foreach (TestSessionPart part in ts.Parts)  
      {
        for (int i = 0; i < part.SessionQuestions.Count; i++)
        {
          TestSessionQuestion tsq = part.SessionQuestions[i];
          tsq.IndexWithinPart = i;
          tsq.UnsortedQuestionIndexWithinPart = i;
        }
      }
    }
  }
}
