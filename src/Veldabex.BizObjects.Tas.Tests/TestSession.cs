/*
 * Models one learner's run through a test: its parts and session questions, settings copied from
 * the test, pass thresholds, a state with start, end and pause times, and an XML form. New builds
 * parts from a Test or refreshes the test's frozen session through NewFromFrozenTestSession, which
 * reloads and refills questions and, by RandomizeSeed, reshuffles them within topics. Scoring
 * methods sum over Parts and their SessionQuestions per session, topic or subject group, and
 * Passed and GetGrade compare the rounded percentages with thresholds or grade ranges. The State
 * and CurrentPartIndex setters stamp times on parts only once Parts is filled.
 * GetQuestionStatusData lists the current part's questions as a sortable DataSet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Tests
{
   /// <summary>
   /// An user oriented test session, not a bare database object
   /// </summary>
   [Serializable]
    public class TestSession : ICloneable, IXmlSerializable
   {
      /// <summary>
      /// Shared log4net logger; CurrentPart, GetSubjectGroupScorePercentage and
      /// GetNumberOfExecutionCount write errors here and carry on instead of throwing.
      /// </summary>
      private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof (TestSession));

      /// <summary>
      /// Names used in the XML form: the XML_ATT_ constants become attributes of the root element
      /// and the XML_TAG_ constants child elements. ToXml and FromXml share them, so changing one
      /// value changes the stored format and stops existing documents from being read for that
      /// setting.
      /// </summary>
      private const string XML_TAG_ROOT = "TestSession";
      private const string XML_ATT_ID = "id";
      private const string XML_ATT_TESTID = "testId";
      private const string XML_ATT_TESTVERSION = "testVersion";
      /// <summary>
      /// The module id is stored under the attribute name seminarId, so the constant's name and the
      /// XML name differ.
      /// </summary>
      private const string XML_ATT_MODULEID = "seminarId";
      private const string XML_ATT_EDUOFFERID = "eduOfferId";
      private const string XML_ATT_USERID = "userId";
      private const string XML_ATT_STARTDATE = "startDate";
      private const string XML_ATT_ENDDATE = "endDate";
      private const string XML_ATT_GROUPTEST = "groupTest";
      private const string XML_ATT_TIMELIMIT = "timeLimit";
      private const string XML_TAG_LANGUAGEID = "LanguageId";
      private const string XML_TAG_CURRENTQUESTIONINDEX = "CurrentQuestionIndex";
      private const string XML_TAG_CURRENTPARTINDEX = "CurrentPartIndex";
      private const string XML_TAG_STATE = "State";
      private const string XML_TAG_SEED = "Seed";
      private const string XML_TAG_TESTPARTS = "TestSessionParts";
      private const string XML_TAG_TESTSESSIONMODE = "Mode";
      private const string XML_TAG_TESTNAME = "TestName";
      private const string XML_TAG_TESTTITLE = "TestTitle";
      private const string XML_TAG_TESTDESCRIPTION = "TestDescription";
      private const string XML_TAG_SHOWSOLUTION = "ShowSolution";
      private const string XML_TAG_SHOWPROGRESSBAR = "ShowProgressBar";
      private const string XML_TAG_SHOWRESULTBULB = "ShowResultBulb";
      private const string XML_TAG_ENABLETOPICSELECTION = "EnableTopicSelection";
      private const string XML_TAG_SHOWRESULTS = "ShowResults";
      private const string XML_TAG_SHOWREVISION = "ShowRevision";
      private const string XML_TAG_ENABLERESULTPRINTING = "EnableResultPrinting";
      private const string XML_TAG_PRINTRESULTDETAILS = "PrintResultDetails";
      private const string XML_TAG_PRINTCERTIFICATE = "PrintCertificate";
      private const string XML_TAG_SUMMARYPASSINGTHRESHOLD = "SummaryPassingThreshold";
      private const string XML_TAG_MAINSUBJECTGROUPTHRESHOLD = "MainSubjectGroupThreshold";
      private const string XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD = "OtherSubjectGroupsThreshold";
      private const string XML_TAG_RESULTCALCULATIONMODE = "ResultCalculationMode";
      private const string XML_TAG_USEGRADING = "UseGrading";
      private const string XML_TAG_GRADES = "Grades";
      private const string XML_TAG_PRINTERONLY = "PrinterOnly";
      private const string XML_TAG_SAVESTATISTICALINFORMATIONS = "SaveStatisticalInformations";
      private const string XML_TAG_NAVIGATIONLANGUAGEID = "NavigationLanguageId";
      private const string XML_ATT_TRAINERID = "trainerId";
      private const string XML_ATT_TRAININGID = "trainingId";
      private const string XML_ATT_ANSWERATTEMPT = "AnswerAttempt";

      /// <summary>
      /// Each instance starts with a new random Id; FromXml replaces it only when the root carries
      /// an id attribute, and the copy constructor gives every copy another new one.
      /// </summary>
      private Guid _id = Guid.NewGuid();
      private Guid _testId = Guid.Empty;
      private Guid _moduleId = Guid.Empty;
      private Guid _eduOfferId = Guid.Empty;
      /// <summary>
      /// Null means the session has no user: GetNumberOfExecutionCount then returns 0, and ToXml
      /// writes an empty userId that FromXml reads back as null.
      /// </summary>
      private int? _user_id;
      private int _language_id;
      private DateTime? _startDate = null;
      private DateTime? _endDate = null;
      private bool _groupTest = false;
      /// <summary>
      /// Session-wide limit in seconds; the TimeLimit setter turns negatives into 0, and New clears
      /// it so that limits sit on the parts instead.
      /// </summary>
      private double? _timeLimit = null;
      private TestSessionState _state = TestSessionState.Ready;
      private int _testVersion = 0;
      /// <summary>
      /// Position in _parts of the part in progress. Assigning through the CurrentPartIndex
      /// property stamps part dates; assigning the field directly, as the copy constructor does,
      /// does not.
      /// </summary>
      protected int _currentPartIndex;
      protected List<TestSessionPart> _parts = new List<TestSessionPart>();
      /// <summary>
      /// Seed for the per-topic shuffle in NewFromFrozenTestSession; each instance draws its own,
      /// and New, FromXml and the frozen path may replace it.
      /// </summary>
      private int _randomizeSeed = new Random().Next();
      private TestSessionMode _mode = TestSessionMode.Exercise;
      private bool _isPlaceHolder = false;
      private string _testTitle;
      private Questions.PlainMultilingualText _testDescription;
      private bool _showSolution = false;
      private bool _showProgressBar = false;
      private bool _showResultBulb = false;
      private bool _enableTopicSelection = false;
      private bool _showRevision = false;
      private bool _showResults = false;
      private bool _enableResultPrinting = true;
      private Test.EnumPrintResultDetails _printResultDetails = Test.EnumPrintResultDetails.MonitoringOnly;
      private bool _printCertificate = true;
      /// <summary>
      /// The three thresholds are percentages and their setters reject anything outside 0..100;
      /// these are the defaults a session keeps until a test or XML supplies others.
      /// </summary>
      private int? _summaryPassingThreshold = 50;
      private int? _mainSubjectGroupThreshold = 30;
      private int? _otherSubjectGroupsThreshold = 50;
      private TestResultCalulcationMode _resultCalculationMode = TestResultCalulcationMode.Summary;
      private bool _useGrading = false;
      private List<TestGrade> _grades = new List<TestGrade>();
      /// <summary>
      /// ByTopic, ByQuestion and SimpleSum share Summary's value 0, so at runtime they are the same
      /// member and Passed scores them as Summary; only BySubjectGroup, value 1, takes the
      /// per-group path.
      /// </summary>
      public enum TestResultCalulcationMode
      {
         Summary,
         BySubjectGroup,
         ByTopic = Summary,
         ByQuestion = Summary,
         SimpleSum = Summary
      }
      /// <summary>
      /// Test shares Exercise's value 0, TrainingLevel1 shares Poll's value 2 and Training shares
      /// Feedback's value 3; since the XML stores the number, an alias reads back as its partner.
      /// </summary>
      public enum TestSessionMode
      {
         Exercise,
         Exam,
         Poll,
         Feedback,
         Test = Exercise,
         Training = Feedback,
         TrainingLevel1 = Poll
      }
      public enum TestSessionCreatedReason
      {
         CurrentBehaviour
      }
      /// <summary>
      /// Stored in XML as a short number: Ready through TestGroupWait are 0 to 7 and Unknown is
      /// 100. FromXml casts whatever number it finds, so no check ties a stored value to a declared
      /// member.
      /// </summary>
      [Serializable]
      public enum TestSessionState
      {
         Ready,
         Active,
         Paused,
         Finished,
         UserFinishedPart,
         FinishAnnounced,
         GroupTestEnd,
         TestGroupWait,
         Unknown = 100,
      }
      private bool _printerOnly = false;
      private bool _saveStatisticalInformations = false;
      private Guid _trainerId = Guid.Empty;
      private Guid _trainingId = Guid.Empty;
      private bool _answerAttempt = false;



      /// <summary>
      /// ToXml copies this flag onto every part just before writing it, so the session's setting
      /// replaces whatever each part held.
      /// </summary>
      public bool SerializeXMLWithTestSessionQuestions = false;
      #region Constructors

        /// <summary>
        /// Fields keep their initializer defaults; callers get instances through New, NewFromXml,
        /// Clone or a subclass.
        /// </summary>
        protected TestSession()
        {}
        
        /// <summary>
        /// Copies every setting of that, clones its grades, parts and description through their own
        /// Clone methods so that edits to the copy's lists do not reach the source, and gives the
        /// copy a new Id.
        /// </summary>
        protected TestSession(TestSession that)
        {
            this._currentPartIndex = that._currentPartIndex;
            this._enableResultPrinting = that._enableResultPrinting;
            this._enableTopicSelection = that._enableTopicSelection;
            this._endDate = that._endDate;
            foreach (TestGrade tg in that._grades)
                this._grades.Add(tg.Clone() as TestGrade);
            this._groupTest = that._groupTest;
            this._id = Guid.NewGuid();
            this._language_id = that._language_id;
            this._mainSubjectGroupThreshold = that._mainSubjectGroupThreshold;
            this._mode = that._mode;
            this._otherSubjectGroupsThreshold = that._otherSubjectGroupsThreshold;
            foreach (TestSessionPart tsp in that._parts)
                this._parts.Add(tsp.Clone() as TestSessionPart);
            this._printCertificate = that._printCertificate;
            this._printerOnly = that._printerOnly;
            this._printResultDetails = that._printResultDetails;
            // The seed is kept, so anything ordered by RandomizeSeed comes out the same for the
            // copy as for the source.
            this._randomizeSeed = that._randomizeSeed;
            this._resultCalculationMode = that._resultCalculationMode;
            this._saveStatisticalInformations = that._saveStatisticalInformations;
            this._moduleId = that._moduleId;
            this._eduOfferId = that._eduOfferId;
            this._showProgressBar = that._showProgressBar;
            this._showResultBulb = that._showResultBulb;
            this._showResults = that._showResults;
            this._showRevision = that._showRevision;
            this._showSolution = that._showSolution;
            this._startDate = that._startDate;
            this._state = that._state;
            this._summaryPassingThreshold = that._summaryPassingThreshold;
            this._supportedDataSourceFields = that._supportedDataSourceFields;
            if (that._testDescription != null)
                this._testDescription = that._testDescription.Clone() as Questions.PlainMultilingualText;
            this._testId = that._testId;
            this._testVersion = that._testVersion;
            this._testTitle = that._testTitle;
            this._timeLimit = that._timeLimit;
            this._useGrading = that._useGrading;
            this._user_id = that._user_id;

            this._trainerId = that._trainerId;
            this._trainingId = that._trainingId;
            this._answerAttempt = that._answerAttempt;

        }

        #endregion Constructors

        #region Public methods

      /// <summary>
      /// Virtual so a subclass can return its own type; here it runs the copy constructor, with a
      /// new Id and cloned parts and grades.
      /// </summary>
      public virtual object Clone()
      {
         return new TestSession(this);
      }
        
      /// <summary>
      /// creates a new testsession from a test model  
      /// </summary>
      /// <param name="test">test from which a session should be created</param>
      /// <param name="dataLayer">reference these db connection whenever a question is needed</param>
      /// <returns>a new test session</returns>
      public static TestSession New(Test test, DataLayer dataLayer, bool questionsWithoutContent)
      {
         // A null test is rejected before anything is built.
         if (test == null)
            throw new ArgumentNullException(
               "TestSession can not be created for an empty test");
         
         // A frozen test with a stored session is not rebuilt from its parts: the stored session
         // is refreshed with createNewId and mixOrder both true, so each call yields a new Id and,
         // if the test mixes, a new seed.
         if (test.Frozen && test.FrozenTestSession != null)
            return NewFromFrozenTestSession(test, dataLayer, questionsWithoutContent, true, true);
         
         TestSession returnTestSession = new TestSession();
         returnTestSession.ImportGeneralSettings(test);
         // Without answer-part mixing the seed is pinned to 0 instead of the random value from the
         // field initializer, so sessions built here for such a test all carry the same seed.
         if (!test.MixAnswerPartOrder)
            returnTestSession.RandomizeSeed = 0;
         // ImportGeneralSettings has just copied the test's limit onto the session; it is cleared
         // so that time is limited per part, and a single-part test gets the test limit on its
         // part below.
         returnTestSession.TimeLimit = null;

         // A list is created only when the test considers excluding questions, else null; the same
         // instance goes to every part's GetSessionQuestions call, so all parts share it.
         List<Guid> questionIdExcludingList = null;
         if (test.ConsiderExcludingQuestions)
            questionIdExcludingList = new List<Guid>();

         foreach (TestPart tp in test.TestParts)
         {
            TestSessionPart tsp = TestSessionPart.New();
            // The part is added before it is filled; it takes the TestPart's Id, which
            // GetTestSessionPartById matches later.
            returnTestSession.Parts.Add(tsp);
            tsp.Id = tp.Id;
            tsp.TimeLimit = tp.TimeLimit == null ? null : (int)tp.TimeLimit;
            tsp.HasPause = tp.HasPause;
            tsp.PauseIsSkipable = tp.PauseIsSkipable;
            tsp.PauseTimeLimit = tp.PauseTimeLimit == null
                                          ? null
                                          : (int)tp.PauseTimeLimit;
            // Question choice and order are left to the TestPart, given the session's Mode, the
            // test's mandator and QuestionOrdering, and whether content is skipped.
            tsp.SessionQuestions = tp.GetSessionQuestions(questionIdExcludingList, dataLayer, 
               questionsWithoutContent, test.MandatorId, returnTestSession.Mode, test.QuestionOrdering);

            // With a maximum set, every question of the part gets it as Attempts; without one,
            // Attempts keeps what GetSessionQuestions gave.
            if (test.MaximumAnswerAttempts != null)
            {
                foreach (TestSessionQuestion question in tsp.SessionQuestions)
                {
                    question.Attempts = test.MaximumAnswerAttempts.Value;
                }
            }
         }

         // A single part takes the test-wide limit, replacing its own even when the test limit is
         // null: part limit 600 with test limit 900 gives 900, and with no test limit gives null.
         // Sessions with several parts keep the part limits set above.
         if (returnTestSession.Parts.Count == 1)
         {
            TestSessionPart part = returnTestSession.Parts[0];

            part.TimeLimit = test.TimeLimit == null ? null : (int)test.TimeLimit;
         }

         return returnTestSession;

      }

      /// <summary>
      /// Refreshes the test's frozen session and returns that same object, not a copy, so the Id,
      /// seed and part changes made here are also seen through test.FrozenTestSession. In each part
      /// the questions are reloaded, unusable ones dropped, the gap refilled from the TestPart at
      /// the same position and, with mixing, the questions reordered within their topics. Part time
      /// limits are then taken again from the test.
      /// </summary>
      public static TestSession NewFromFrozenTestSession(Test test, DataLayer dataLayer, 
         bool questionsWithoutContent, bool createNewId, bool mixOrder)
      {
         if (test == null)
            throw new ArgumentNullException(
               "TestSession can not be created for an empty test");

         TestSession returnTestSession = test.FrozenTestSession;
         // With createNewId false the stored Id stays, so the refreshed session keeps its
         // identity.
         if(createNewId)
            returnTestSession.Id = Guid.NewGuid();
         int questionsRemoved = 0;
         // A new seed is drawn only when the test mixes and the caller asks for it; otherwise the
         // stored seed is reused, so the shuffle below gives the same order for the same question
         // list.
         if (test.MixAnswerPartOrder && mixOrder)
            returnTestSession.RandomizeSeed = new Random().Next();
         
         List<Guid> questionIdExcludingList = null;
         if (test.ConsiderExcludingQuestions)
            questionIdExcludingList = new List<Guid>();

         // Session parts and test parts are paired by position; a session part beyond the test's
         // part count gets no TestPart, so it is filtered but never refilled and keeps its stored
         // limit.
         for (int i = 0; i < returnTestSession.Parts.Count; i++)
         {
            TestSessionPart part = returnTestSession.Parts[i];

            TestPart testpart = (i < test.TestParts.Count) ? 
                               test.TestParts[i] : null;

            List<Guid> questionIds = new List<Guid>();
            List<TestSessionQuestion> newList = new List<TestSessionQuestion>();
            foreach (TestSessionQuestion question in part.SessionQuestions)
            {
               //load by question id so the assets are updated
               Questions.Question loadedQuestion = dataLayer.GetQuestion(question.Question.Id, SerializeOptions.NoCache);
               // Questions that no longer load, carry a Deleted value or are locked are dropped.
               // Kept ones get the freshly loaded question and an IndexWithinPart equal to their
               // place among the kept, so keeping the first and third of three gives 0 and 1.
               if (loadedQuestion == null)
               {
                  continue;
               }

               if (loadedQuestion.Deleted != null || loadedQuestion.Locked)
               {
                  continue;
               }

               question.Question = loadedQuestion;
               question.IndexWithinPart = newList.Count;
               newList.Add(question);
               questionIds.Add(question.Question.Id);
            }

            // diff counts the dropped questions: 10 stored and 8 kept leave 2 slots to fill.
            // Without a TestPart it stays 0.
            int diff = 0;
            if (testpart != null)
               diff = part.SessionQuestions.Count - questionIds.Count;

            if (testpart != null && diff > 0)
            {
               // Maps each topic to the first non-empty subject group among the kept questions, so
               // appended questions without a group inherit their topic's group.
               Dictionary<Guid, Guid> topicSubjectGroup = new Dictionary<Guid, Guid>();
               foreach (TestSessionQuestion tsq in newList)
               {
                  if (!topicSubjectGroup.ContainsKey(tsq.TopicId) && tsq.SubjectGroupId != Guid.Empty)
                     topicSubjectGroup[tsq.TopicId] = tsq.SubjectGroupId;
               }

               // Candidates are fetched without content and in OrderQuestions mode, so the fill
               // follows the TestPart's order rather than a shuffle, and they share this call's
               // exclusion list with the other parts.
               List<TestSessionQuestion> appendList = testpart.GetSessionQuestions(questionIdExcludingList,
                   dataLayer, true, test.MandatorId, returnTestSession.Mode, Test.MixQuestionsMode.OrderQuestions);
               // Each pass appends the first candidate whose question id is not in the part yet
               // and stops; with diff 2 the first two unused candidates are taken. If candidates
               // run out, fewer are added and the part ends up shorter.
               for (int j = diff; j > 0; j--)
               {
                  foreach (TestSessionQuestion question in appendList)
                  {
                     if (!questionIds.Contains(question.Question.Id))
                     {
                        if (question.SubjectGroupId == Guid.Empty && topicSubjectGroup.ContainsKey(question.TopicId))
                        {
                           question.SubjectGroupId = topicSubjectGroup[question.TopicId];
                        }
                        newList.Add(question);
                        questionIds.Add(question.Question.Id);
                        break;
                     }
                  }
               }
            }

            // The reorder runs only when the test mixes, the caller asks for it and the part has
            // at least two questions.
            if (test.MixAnswerPartOrder && newList.Count > 1 && mixOrder)
            {
               List<Guid> topicOrder = new List<Guid>();
               Dictionary<Guid, List<TestSessionQuestion>> sessionQuestionsOfSameTopic = 
                  new Dictionary<Guid, List<TestSessionQuestion>>();
               foreach (TestSessionQuestion tsq in newList)
               {
                  // Topics are recorded in the order they first appear, and each topic collects
                  // its questions in list order.
                  if (topicOrder.IndexOf(tsq.TopicId) < 0)
                     topicOrder.Add(tsq.TopicId);
                  if (!sessionQuestionsOfSameTopic.ContainsKey(tsq.TopicId))
                     sessionQuestionsOfSameTopic.Add(tsq.TopicId, new List<TestSessionQuestion>());
                  sessionQuestionsOfSameTopic[tsq.TopicId].Add(tsq);
               }

               //randomize questions
               Random rand = new Random(returnTestSession.RandomizeSeed);
               // The Random is seeded with RandomizeSeed, so the same seed and the same question
               // list always give the same order; each topic's list is permuted on its own.
               foreach (List<TestSessionQuestion> questionList in sessionQuestionsOfSameTopic.Values)
               {
                  for (int j = 0; j < questionList.Count; j++)
                  {
                     // Each position j is swapped with a random position k of the same topic list;
                     // a k equal to j leaves the question in place.
                     int k = rand.Next(questionList.Count);
                     if (k != j)
                     {
                        TestSessionQuestion t = questionList[j];
                        TestSessionQuestion k2 = questionList[k];
                        questionList[j] = k2;
                        questionList[k] = t;
                     }
                  }
               }

               //build session question list again
               newList.Clear();
               // The part is rebuilt as topic blocks in first-appearance order, so a kept order A1
               // B1 A2 becomes the A block then the B block, such as A2 A1 B1; topics never
               // interleave after mixing.
               foreach (Guid topicId in topicOrder)
               {
                  newList.AddRange(sessionQuestionsOfSameTopic[topicId]);
               }


               // add index within part
               for (int j = 0; j < newList.Count; j++)
               {
                  newList[j].IndexWithinPart = j;
               }
            }

            questionsRemoved += part.SessionQuestions.Count - newList.Count;
            // The part now holds the filtered, refilled and possibly reordered list.
            part.SessionQuestions = newList;

            // Parts paired with a TestPart take its current limit, null included.
            if (i < test.TestParts.Count)
            {
               part.TimeLimit = test.TestParts[i].TimeLimit == null ? null 
                                             : (int)test.TestParts[i].TimeLimit;
            }
         }

         // As in New, a single part takes the test-wide limit, replacing its own.
         if (returnTestSession.Parts.Count == 1)
         {
            TestSessionPart part = returnTestSession.Parts[0];

            part.TimeLimit = test.TimeLimit == null ? null : (int)test.TimeLimit;
         }

         return returnTestSession;
      }

      /// <summary>
      /// Creates an empty <see cref="TestSession">TestSession</see>
      /// </summary>
      public static TestSession New()
      {
         return new TestSession();
      }

      /// <summary>
      /// Creates a Test object from an XML fragment. If no Guid is specified in the XML,
      /// a new one will automatically be created for this object
      /// </summary>
      /// <param name="reader">The XmlReader instance to be used for parsing the XML node</param>
      /// <param name="options">The ContentOption to be used for serialization</param>
      /// <remarks>We assume that we have crated a XmlTextReader object for the element already and that it is forwarded to the next node</remarks>
      /// <returns>A Test instance according to the XML node or null</returns>
      public static TestSession NewFromXml(XmlReader reader, SerializeOptions options)
      {
         // FromXml throws on a wrong root, bad values or a missing mandatory element, so this
         // returns a filled session or throws, never null.
         TestSession returnTestSession = new TestSession();
         returnTestSession.FromXml(reader, options);
         return returnTestSession;
      }

      /// <summary>
      /// Determines if the test session has all its questions available including all their assets. 
      /// This means that no question is in a "Remove" state
      /// </summary>
      /// <returns>True if all session questions of all test session parts asre available, false otherwise</returns>
      public bool IsAllSessionQuestionsAvailable() 
      {
         // True for a session without parts; false as soon as one part reports its session
         // questions incomplete.
         foreach (TestSessionPart tsp in Parts)
         {
            if (!tsp.SessionQuestionsComplete)
               return false;
         }

         return true;
      }

      /// <summary>
      /// Returns the scoring of the current TestSession
      /// </summary>
      /// <returns></returns>
      public int GetScoring()
      {
         // Sum of the parts' scores; GetScoringMax sums their maximums the same way, and
         // GetScoringPercentage divides the two.
         int scoring = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            scoring += tsp.GetScoring();
         }
         return scoring;
      }

      /// <summary>
      /// Gets the grade for the current TestSession
      /// </summary>
      /// <returns></returns>
      public TestGrade GetGrade()
      {
         // With no grades there is nothing to match.
         if (Grades.Count == 0)
            return null;

         // The percentage is always a whole number (see GetScoringPercentage), so the cast loses
         // nothing: 78.00 becomes 78. The first grade whose inclusive range
         // LowerThreshold..UpperThreshold holds it wins, so overlapping grades resolve by list
         // order and a value in a gap between ranges yields null.
         int scoringPercentage = (int)GetScoringPercentage();
         foreach (TestGrade grade in Grades)
         {
            if(scoringPercentage >= grade.LowerThreshold && scoringPercentage <= grade.UpperThreshold)
               return grade;
         }

         return null;
      }

      /// <summary>
      /// Returns the maximum scoring of current TestSession
      /// </summary>
      /// <returns></returns>
      public int GetScoringMax()
      {
         int scoringMax = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            scoringMax += tsp.GetScoringMax();
         }
         return scoringMax;
      }

      /// <summary>
      /// Returns the number of correct questions of current TestSession
      /// </summary>
      /// <returns></returns>
      public int GetCorrectQuestionCount()
      {
         // Each part counts its own correctly answered questions; the session total is their sum.
         int correctQuestionCount = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            correctQuestionCount += tsp.GetCorrectQuestionCount();
         }
         return correctQuestionCount;
      }

      /// <summary>
      /// Returns the number of incorrect questions of current TestSession
      /// </summary>
      public int GetIncorrectQuestionCount()
      {
         // Summed per part like GetCorrectQuestionCount.
         int incorrectQuestionCount = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            incorrectQuestionCount += tsp.GetIncorrectQuestionCount();
         }
         return incorrectQuestionCount;
      }

      /// <summary>
      /// Returns the list of the incorrect question Ids of current TestSession
      /// </summary>
      public List<Guid> GetIncorrectQuestionIds()
      {
         // Ids are collected part by part, in part order.
         List<Guid> incorrectQuestionIds = new List<Guid>();
         foreach (TestSessionPart tsp in Parts)
         {
            incorrectQuestionIds.AddRange(tsp.GetIncorrectQuestionIds());
         }
         return incorrectQuestionIds;
      }

      /// <summary>
      /// Returns the number of questions in the current TestSession
      /// </summary>
      public int GetQuestionCount()
      {
         // Total over all parts of each part's session question count.
         int questionCount = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            questionCount += tsp.GetSessionQuestionsCount();
         }

         return questionCount;
      }

      /// <summary>
      /// Returns the number of correct questions of specified topic id in the current TestSession
      /// </summary>
      public int GetCorrectQuestionCountByTopicId(Guid topicId)
      {
         // Walks every question of every part and counts those of the topic that are correctly
         // answered.
         int correctQuestionCountByTopicId = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (question.TopicId == topicId)
               {
                  if (question.IsCorrectlyAnswered.Value)
                     correctQuestionCountByTopicId++;
               }
            }
         }
         return correctQuestionCountByTopicId;
      }

      /// <summary>
      /// Returns the number of questions of specified topic id in the current TestSession
      /// </summary>
      public int GetQuestionCountByTopicId(Guid topicId)
      {
         // A topic that appears in no part gives 0.
         int questionCountByTopicId = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (question.TopicId == topicId)
                  questionCountByTopicId++;
            }
         }
         return questionCountByTopicId;
      }

      /// <summary>
      /// Get the number of correct questions for the passed Subject Group Id in the current TestSession
      /// </summary>
      public int GetCorrectQuestionCountBySubjectGroupId(Guid SubjectGroupId)
      {
         // Same walk as the topic count, keyed on the question's subject group.
         int correctQuestionCount = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (question.SubjectGroupId == SubjectGroupId)
               {
                  if (question.IsCorrectlyAnswered.Value)
                     correctQuestionCount++;
               }
            }
         }
         return correctQuestionCount;
      }

      /// <summary>
      /// Get the number of questions for the passed Subject Group Id in the current TestSession
      /// </summary>
      public int GetQuestionCountBySubjectGroupId(Guid SubjectGroupId)
      {
         int questionCount = 0;
         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (question.SubjectGroupId == SubjectGroupId)
                  questionCount++;
            }
         }
         return questionCount;
      }

      /// <summary>
      /// Removes specified number of questions of the passed topicId from the questions
      /// colleciton of current TestSession
      /// </summary>
      public void RemoveQuestionsByTopic(Guid topicId, int questionCount)
      {
         // Only the first part that holds a question of the topic is asked to remove questions,
         // and the method returns at once, so other parts with that topic are untouched and the
         // foreach does not continue over a list the part may have changed.
         foreach(TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (question.TopicId == topicId)
               {
                  tsp.RemoveQuestionsByTopic(topicId, questionCount);
                  return;
               }
            }
         }
      }

      /// <summary>
      /// Gets the list of all subject group ids of each part of test session.
      /// </summary>
      public List<Guid> GetSubjectGroups()
      {
         // Distinct subject group ids in first-seen order across all parts. A question without a
         // group adds Guid.Empty, which then counts as a group of its own in Passed.
         List<Guid> subjectGroups = new List<Guid>();
         
         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (!subjectGroups.Contains(question.SubjectGroupId))
                  subjectGroups.Add(question.SubjectGroupId);
            }
         }
         return subjectGroups;
      }

      /// <summary>
      /// Gets the dictionary of the topic ids with their subject group ids of the current test session
      /// </summary>
      public Dictionary<Guid, Guid> GetTopicsSubjectGroups()
      {
         // The first question seen for a topic decides its subject group; later questions of that
         // topic with another group do not change the entry.
         Dictionary<Guid, Guid> topicsSubjectGroups = new Dictionary<Guid, Guid>();

         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (!topicsSubjectGroups.ContainsKey(question.TopicId))
                  topicsSubjectGroups.Add(question.TopicId, question.SubjectGroupId);
            }
         }
         return topicsSubjectGroups;
      }

      /// <summary>
      /// Gets the dictionary of the topic ids with their score percentage of the current test session
      /// </summary>
      public Dictionary<Guid, double> GetTopicsScorePercentage()
      {
         // Rounds each topic's score divided by its maximum to two decimals with banker's
         // rounding, then turns the decimal into a double before multiplying by 100: 3 of 4 points
         // gives 75. Keys come from GetTopicScore; the maximum map has the same keys because both
         // walk the same questions.
         Dictionary<Guid, double> topicsScorePercentage = new Dictionary<Guid, double>();

         Dictionary<Guid, int> TopicsScore = GetTopicScore();
         Dictionary<Guid, int> TopicsScoreMax = GetTopicScoreMax();

         foreach (Guid key in TopicsScore.Keys)
         {
            topicsScorePercentage[key] = 
               (double)Math.Round(decimal.Divide(TopicsScore[key], TopicsScoreMax[key]), 2, MidpointRounding.ToEven) * 100;
         }
         return topicsScorePercentage;
      }

      public Dictionary<Guid, double> GetSubjectGroupScorePercentage()
      {
         // Same arithmetic per subject group, over the groups from GetSubjectGroups. A group whose
         // maximum is 0 makes decimal.Divide throw DivideByZeroException, which is logged, and
         // that group has no entry in the returned map.
         Dictionary<Guid, double> subjectGroupScorePercentage = new Dictionary<Guid, double>();
         Dictionary<Guid, Guid> topicSubjectGroup = GetTopicsSubjectGroups();
         Dictionary<Guid, int> subjectGroupScore = GetSubjectGroupScore();
         Dictionary<Guid, int> subjectGroupScoreMax = GetSubjectGroupScoreMax();
         Dictionary<Guid, int> topicScore = GetTopicScore();
         Dictionary<Guid, int> topicScoreMax = GetTopicScoreMax();

         foreach (Guid subjectGroupId in GetSubjectGroups())
         {
            try
            {
               subjectGroupScorePercentage[subjectGroupId] =
                  (double)Math.Round(decimal.Divide(subjectGroupScore[subjectGroupId],
                                                    subjectGroupScoreMax[subjectGroupId]),
                                     2, MidpointRounding.ToEven)*100;
            }
            catch (Exception ex)
            {
               log.Error(ex);
            }
         }
         return subjectGroupScorePercentage;
      }

      public Dictionary<Guid, int> GetTopicsQuestionCount()
      {
         // Number of questions per topic across all parts; only topics that occur get a key.
         Dictionary<Guid, int> topicsQuestionCount = new Dictionary<Guid, int>();

         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (topicsQuestionCount.ContainsKey(question.TopicId))
                  topicsQuestionCount[question.TopicId] += 1;
               else
                  topicsQuestionCount.Add(question.TopicId, 1);
            }
         }
         return topicsQuestionCount;
      }

      public Dictionary<Guid, int> GetTopicsCorrectQuestionCount()
      {
         // Every topic that occurs gets an entry, 0 when none of its questions is correct, so
         // callers can look up any topic of the session.
         Dictionary<Guid, int> topicsQuestionCount = new Dictionary<Guid, int>();

         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (question.IsCorrectlyAnswered.Value)
               {
                  if (topicsQuestionCount.ContainsKey(question.TopicId))
                     topicsQuestionCount[question.TopicId] += 1;
                  else
                     topicsQuestionCount.Add(question.TopicId, 1);
               }
               else
               {
                  if(!topicsQuestionCount.ContainsKey(question.TopicId))
                     topicsQuestionCount.Add(question.TopicId, 0);
               }
            }
         }
         return topicsQuestionCount;
      }

      public Dictionary<Guid, int> GetTopicScore()
      {
         // Sums each question's Score per topic across all parts.
         Dictionary<Guid, int> topicScore = new Dictionary<Guid, int>();

         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (topicScore.ContainsKey(question.TopicId))
                  topicScore[question.TopicId] += question.Score.Value;
               else
                  topicScore[question.TopicId] = question.Score.Value;
            }
         }
         return topicScore;
      }

      public Dictionary<Guid, int> GetSubjectGroupScore()
      {
         // Sums Score per subject group, with Guid.Empty as the key for questions without a group.
         Dictionary<Guid, int> subjectGroupScore = new Dictionary<Guid, int>();

         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (subjectGroupScore.ContainsKey(question.SubjectGroupId))
                  subjectGroupScore[question.SubjectGroupId] += question.Score.Value;
               else
                  subjectGroupScore[question.SubjectGroupId] = question.Score.Value;
            }
         }
         return subjectGroupScore;
      }

      public Dictionary<Guid, int> GetTopicScoreMax()
      {
         // The maximum per topic comes from each question's own GetScoringMax, not from its Score;
         // GetTopicsScorePercentage divides GetTopicScore by this map.
         Dictionary<Guid, int> topicScoreMax = new Dictionary<Guid, int>();

         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (topicScoreMax.ContainsKey(question.TopicId))
                  topicScoreMax[question.TopicId] += question.Question.GetScoringMax();
               else
                  topicScoreMax[question.TopicId] = question.Question.GetScoringMax();
            }
         }
         return topicScoreMax;
      }

      public Dictionary<Guid, int> GetSubjectGroupScoreMax()
      {
         // Per subject group maximum, built like GetTopicScoreMax; GetSubjectGroupScorePercentage
         // divides by it.
         Dictionary<Guid, int> subjectGroupScoreMax = new Dictionary<Guid, int>();

         foreach (TestSessionPart tsp in Parts)
         {
            foreach (TestSessionQuestion question in tsp.SessionQuestions)
            {
               if (subjectGroupScoreMax.ContainsKey(question.SubjectGroupId))
                  subjectGroupScoreMax[question.SubjectGroupId] += question.Question.GetScoringMax();
               else
                  subjectGroupScoreMax[question.SubjectGroupId] = question.Question.GetScoringMax();
            }
         }
         return subjectGroupScoreMax;
      }

      /// <summary>
      /// Evaluates if the test has been passed by the part of the user or not
      /// This method can also be overridden for different evaluation methods like the usage of passthresholds.
      /// </summary>
      /// <param name="dl">data layer used to look up a stored pass result, may be null</param>
      /// <returns>true if the test has been passed</returns>
      public virtual bool Passed(DataLayer dl = null)
      {
         // A stored result wins: given a data layer, the stats for this session's Id are read and,
         // if a row for its test has a non-empty passed value, that value decides, non-zero
         // meaning passed. Without a data layer or such a row the result is computed from the
         // current scores below.
         if (dl != null)
         {
            DataTable dt = dl.GetStatsTestSessions(Id);
            if (dt != null)
            {
               // The filter compares test_id with TestId as quoted text; only the first matching
               // row is used.
               DataRow[] drs = dt.Select("test_id = '" + this.TestId + "'");
               if (drs != null && drs.Length > 0)
               {
                  if (drs[0]["passed"].ToString() != "")
                     return (int) drs[0]["passed"] != 0;
               }
            }
         }
         // By subject group, both thresholds must be set; a null one throws ArgumentNullException
         // before any score is read.
         if (this.ResultCalculationMode == TestResultCalulcationMode.BySubjectGroup)
         {
            if (MainSubjectGroupThreshold == null)
               throw new ArgumentNullException(
                  "For a result calculation by subject group, the MainSubjectGroupThreshold attribute must be set!");

            if (OtherSubjectGroupsThreshold == null)
               throw new ArgumentNullException(
                  "For a result calculation by subject group, the OtherSubjectGroupThreshold attribute must be set!");

            // Each group is checked against both thresholds independently, so a group at or above
            // both counts for both.
            Dictionary<Guid, double> subjectGroupScorePercentage = GetSubjectGroupScorePercentage();
            List<Guid> subjectGroups = GetSubjectGroups();
            int countOfSubjectGroupsAboveMainThreshold = 0;
            int countOfSubjectGroupsAboveOtherThreshold = 0;
            foreach(Guid subjectGroupId in subjectGroups)
            {
               if(subjectGroupScorePercentage[subjectGroupId] >= MainSubjectGroupThreshold.Value)
                  countOfSubjectGroupsAboveMainThreshold++;

               if(subjectGroupScorePercentage[subjectGroupId] >= OtherSubjectGroupsThreshold.Value)
                  countOfSubjectGroupsAboveOtherThreshold++;
            }

            // When the main threshold is not below the other, the session passes if at least one
            // group reaches the main threshold and every group reaches the other. Example: main
            // 60, other 40, groups at 70 and 45 pass; groups at 55 and 45 fail, as none reaches
            // 60.
            if(MainSubjectGroupThreshold >= OtherSubjectGroupsThreshold)
            {
               if(countOfSubjectGroupsAboveMainThreshold >= 1 && (countOfSubjectGroupsAboveOtherThreshold == subjectGroups.Count))
                  return true;

               return false;
            }

            // Otherwise every group must reach the main threshold and at most one may stay below
            // the other. With the defaults main 30 and other 50, groups at 80, 55 and 35 pass, two
            // being at 50 or more, while 80, 45 and 35 fail with only one.
            if ((countOfSubjectGroupsAboveMainThreshold == subjectGroups.Count) && 
               (countOfSubjectGroupsAboveOtherThreshold >= (subjectGroups.Count - 1)))
               return true;

            return false;
         }
         else if (this.ResultCalculationMode == TestResultCalulcationMode.Summary)
         {
            // Summary compares the threshold with GetScoringPercentage inclusively: threshold 50
            // and 7 of 14 points, which is 50.00, pass. A null threshold makes the lifted
            // comparison false. Every named member of the enum equals 0 or 1, so only a number
            // outside it, such as one cast from XML, falls through to the exception below.
            decimal? summaryPassingThreshold = this.SummaryPassingThreshold;
            decimal scoringPercentage = GetScoringPercentage();
            return summaryPassingThreshold <= scoringPercentage;
         }
         else
            throw new ArgumentException("I don't know this ResultCalculationMode");
      }

      /// <summary>
      /// Rounds score divided by maximum to two decimals with banker's rounding before multiplying
      /// by 100, so the result is a whole percent: 7 of 9 is 0.777, rounded 0.78, giving 78.00, and
      /// 1 of 8 is 0.125, rounded to the even 0.12, giving 12.00. A maximum of 0 gives 0 instead of
      /// dividing.
      /// </summary>
      public decimal GetScoringPercentage()
      {
         decimal returnValue = 0;
         if (GetScoringMax() > 0)
         {
            returnValue = decimal.Divide(GetScoring(), GetScoringMax());
         }
         return Math.Round(returnValue, 2, MidpointRounding.ToEven) * 100;
      }


      /// <summary>
      /// Linear search by Id; the first matching part or null.
      /// </summary>
      public TestSessionPart GetTestSessionPartById(Guid testpart_id)
      {
            foreach (TestSessionPart part in Parts)
            {
                if (part.Id == testpart_id)
                    return part;
            }
            return null;
      }

      /// <summary>
      /// Each part evaluates its own questions, in part order.
      /// </summary>
      public void Evaluate()
      {
         foreach (TestSessionPart part in Parts)
         {
            part.Evaluate();
         }
      }

      /// <summary>
      /// Copies the test's display, printing, grading, threshold and time settings onto the
      /// session; a null test leaves everything as it is. Mode and ResultCalculationMode are cast
      /// by number, so the test's enums must use the same numbering as TestSessionMode and
      /// TestResultCalulcationMode.
      /// </summary>
      public void ImportGeneralSettings(Test test)
      {
         if (test == null)
            return;

         this.TestId = test.Id.Value;
         // A test without MainVersion counts as version 1.
         this.TestVersion = test.MainVersion == null ? 1 : test.MainVersion.Value;
         this.EnableResultPrinting = test.EnableResultPrinting;
         this.EnableTopicSelection = test.EnableTestPartSelection;
         // The session's grades are replaced by clones of the test's, so later edits on either
         // side stay separate.
         this.Grades.Clear();
         foreach (Veldabex.BizObjects.Tas.Tests.TestGrade tg in test.Grades)
            this.Grades.Add(tg.Clone() as Veldabex.BizObjects.Tas.Tests.TestGrade);
         this.MainSubjectGroupThreshold = test.MainSubjectGroupThreshold;
         this.Mode = (TestSession.TestSessionMode)test.Mode;
         this.OtherSubjectGroupsThreshold = test.OtherSubjectGroupsThreshold;
         this.PrintCertificate = test.PrintCertificate;
         this.PrinterOnly = test.PrinterOnly;
         this.PrintResultDetails = test.PrintResultDetails;
         this.ResultCalculationMode =(Tests.TestSession.TestResultCalulcationMode) test.ResultCalculationMode;
         this.ShowProgressBar = test.ShowProgressBar;
         this.ShowResultBulb = test.ShowResultBulb;
         this.ShowResults = test.ShowResults;
         this.ShowRevision = test.ShowRevision;
         this.ShowSolution = test.ShowSolution;
         this.SummaryPassingThreshold = test.SummaryPassingThreshold;
         // A test without a description leaves the session's current one in place.
         if (test.Description != null)
            this.TestDescription = test.Description.Clone() as Questions.PlainMultilingualText;
         this.TestTitle = test.Title;
         this.UseGrading = test.UseGrading;
         this.SaveStatisticalInformations = test.SaveStatisticalInformations;
         this.NavigationLanguageId = test.NavigationLanguageId;
         // The cast leaves the session limit in whole seconds; when called from New, the limit is
         // cleared again right afterwards.
         this.TimeLimit = test.TimeLimit == null ? null : (int)test.TimeLimit;
      }

      /// <summary>
      /// Gets the number of executions by looking up the specified learner id
      /// from the learner profile. We get the number of successful tries
      /// from the test execution count
      /// </summary>
      /// <returns></returns>
      public int GetNumberOfExecutionCount(DataLayer dataLayer)
      {
         DataTable dt = null;
         int intResult = 0;
         try
         {
            if (UserId == null)
               return 0;
            // The null case has already returned, so the cast always has a value.
            dt = dataLayer.GetTestsByLearner((int)UserId, true).Table;
            if ((dt != null) && (dt.Rows.Count > 0))
            {
               // Only the first row whose id equals TestId is read.
               DataRow[] drs = dt.Select(String.Format("id = '{0}'", TestId), "");
               if ((drs != null) && (drs.Length > 0))
               {
                  intResult = Int32.Parse(drs[0]["testExecutionCount"].ToString());
               }
            }
            else
               return 0;
         }
         catch (Exception exc)
         {
            log.Error(exc.Message + " " + exc.StackTrace);
         }
         return intResult;
      }

        /// <summary>
        /// Reads one TestSession element: the root attributes first, then every node up to the
        /// closing TestSession tag, dispatching on element name. Each branch looks at wherever the
        /// reader sits now, so more than one may fire in a pass, and the Read at the end of the
        /// loop advances it. The root, testId, CurrentPartIndex, CurrentQuestionIndex, State and
        /// Seed are mandatory; a document lacking any of them throws after it has been read.
        /// </summary>
        public virtual void FromXml(XmlReader reader, SerializeOptions options)
        {
            //we will ignore everything that is contained in the document from the second time on
            SerializeOptions newOptions = new SerializeOptions(options);
            newOptions.WithoutContent = true; //we just swallow the assets here
            //first create a dictionary which will store if this plain multilingual text was initialized completely
            Dictionary<string, bool> loadedElements = new Dictionary<string, bool>();
            // Only these six keys start as false, so only they are mandatory; the keys set later
            // in the method are written as true and never fail the final check. A document without
            // Seed therefore throws even though RandomizeSeed already holds a value.
            loadedElements[XML_TAG_ROOT] = false;
            loadedElements[XML_ATT_TESTID] = false;
            loadedElements[XML_TAG_CURRENTPARTINDEX] = false;
            loadedElements[XML_TAG_CURRENTQUESTIONINDEX] = false;
            loadedElements[XML_TAG_STATE] = false;
            loadedElements[XML_TAG_SEED] = false;

            // MoveToContent skips a declaration, whitespace and comments so the root check sees
            // the first element.
            reader.MoveToContent();

            // Anything other than a TestSession start element is rejected with an
            // ArgumentException that names what was found.
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new ArgumentException("TestSession.FromXml: Couldn't find root tag (TestSession required, read " +
                    reader.Name + ",  NodeType:" + reader.NodeType.ToString());

            // A missing id keeps the random Id from the field initializer; text that is not a GUID
            // throws ArgumentException.
            string attval = reader.GetAttribute(XML_ATT_ID);
            if (attval != null)
            {
                try
                {
                    Id = new Guid(attval);
                }
                catch
                {
                    throw new ArgumentException("Test.FromXml: Invalid GUID (" + attval + ")");
                }
                loadedElements[XML_ATT_ID] = true;
            }

            // testId is mandatory; without it its key stays false and the final check throws.
            attval = reader.GetAttribute(XML_ATT_TESTID);
            if (attval != null)
            {
                try
                {
                   TestId = new Guid(attval);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid test GUID (" + attval + ")");
                }
                loadedElements[XML_ATT_TESTID] = true;
            }

            attval = reader.GetAttribute(XML_ATT_TESTVERSION);
            if (attval != null)
            {
                try
                {
                   TestVersion = Int32.Parse(attval);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid test version (" + attval + ")");
                }
                loadedElements[XML_ATT_TESTVERSION] = true;
            }

            // Trainer, training and answer-attempt values are optional and not tracked in
            // loadedElements; ToXml writes the two ids only when they are not Guid.Empty, so an
            // absent attribute leaves Guid.Empty in place.
            attval = reader.GetAttribute(XML_ATT_TRAINERID);
            if (attval != null)
            {
                try
                {
                    TrainerId = new Guid(attval);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid TrainerId GUID (" + attval + ")");
                }
            }

            attval = reader.GetAttribute(XML_ATT_TRAININGID);
            if (attval != null)
            {
                try
                {
                    TrainingId = new Guid(attval);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid TrainingId GUID (" + attval + ")");
                }
            }

            attval = reader.GetAttribute(XML_ATT_ANSWERATTEMPT);
            if (attval != null)
            {
                try
                {
                    AnswerAttempt = CommonHelper.GetBool(attval, false);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid AnswerAttempt bool (" + attval + ")");
                }
            }

            // The module id is read from the seminarId attribute.
            attval = reader.GetAttribute(XML_ATT_MODULEID);
            if (attval != null)
            {
               try
               {
                  ModuleId = new Guid(attval);
               }
               catch
               {
                  throw new ArgumentException("TestSession.FromXml: Invalid seminar GUID (" + attval + ")");
               }
               loadedElements[XML_ATT_MODULEID] = true;
            }

            attval = reader.GetAttribute(XML_ATT_EDUOFFERID);
            if (attval != null)
            {
               try
               {
                  EduOfferId = new Guid(attval);
               }
               catch
               {
                  throw new ArgumentException("TestSession.FromXml: Invalid eduoffer GUID (" + attval + ")");
               }
               loadedElements[XML_ATT_EDUOFFERID] = true;
            }

            // An empty userId, which ToXml writes for a null UserId, reads back as null; any other
            // text must be an int in the serialization culture.
            attval = reader.GetAttribute(XML_ATT_USERID);
            if (attval != null)
            {
                try
                {
                    if (attval == "")
                        this.UserId = null;
                    else
                        this.UserId = Int32.Parse(attval, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid user_id value (no int?): (" + attval + ")");
                }
                loadedElements[XML_ATT_USERID] = true;
            }

            // Dates follow the same rule: empty means null, otherwise parsed in the serialization
            // culture ToXml writes them with.
            attval = reader.GetAttribute(XML_ATT_STARTDATE);
            if (attval != null)
            {
                try
                {
                    if (attval == "")
                        StartDate = null;
                    else
                        StartDate = System.DateTime.Parse(attval, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid start date value (no datetime?): (" + attval + ")");
                }
                loadedElements[XML_ATT_STARTDATE] = true;
            }

            attval = reader.GetAttribute(XML_ATT_ENDDATE);
            if (attval != null)
            {
                try
                {
                    if (attval == "")
                        EndDate = null;
                    else
                        EndDate = System.DateTime.Parse(attval, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid end date value (no datetime?): (" + attval + ")");
                }
                loadedElements[XML_ATT_ENDDATE] = true;
            }

            // A missing or empty timeLimit sets TimeLimit to null, so a session read from XML has
            // a limit only when the attribute carries a number.
            attval = reader.GetAttribute(XML_ATT_TIMELIMIT);
            if (attval != null && attval != "")
            {
                try
                {
                    TimeLimit = Double.Parse(attval, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid time limit value (" + attval + ")");
                }
                loadedElements[XML_ATT_TIMELIMIT] = true;
            }
            else
                TimeLimit = null;

            // An empty groupTest means false; other text must be true or false.
            attval = reader.GetAttribute(XML_ATT_GROUPTEST);
            if (attval != null)
            {
                try
                {
                    if (attval == "")
                        GroupTest = false;
                    else
                        GroupTest = Boolean.Parse(attval);
                }
                catch
                {
                    throw new ArgumentException("TestSession.FromXml: Invalid group test  value (no bool): (" + attval + ")");
                }
                loadedElements[XML_ATT_GROUPTEST] = true;
            }

            // Held back until after the loop, because the index belongs to the current part and
            // the parts come later in the document.
            int currentQuestionIndex = -1;
            while (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.EndElement)
            {
                //NOTE: The reader may move on within this elements, so the end of text node may not be catchable

                if (reader.Name == XML_TAG_LANGUAGEID && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    // ReadString takes the element's text and leaves the reader on its end tag, so
                    // no later check in this pass matches and the closing Read moves on.
                    string s = reader.ReadString();
                    try
                    {
                        LanguageId = Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for LanguageId (" + s + ")");
                    }
                    loadedElements[XML_TAG_LANGUAGEID] = true;
                }
                
                // In ToXml's order the parts are read last, so this setter runs while Parts is
                // empty and stamps no part dates during loading.
                if (reader.Name == XML_TAG_CURRENTPARTINDEX && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        CurrentPartIndex = Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for CurrentPartIndex (" + s + ")");
                    }
                    loadedElements[XML_TAG_CURRENTPARTINDEX] = true;
                }
                
                if (reader.Name == XML_TAG_CURRENTQUESTIONINDEX && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        currentQuestionIndex = Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for current question index (" + s + ")");
                    }
                    loadedElements[XML_TAG_CURRENTQUESTIONINDEX] = true;
                }

                // Read steps from the TestDescription start tag onto its content, which
                // PlainMultilingualText.NewFromXml parses.
                if (reader.Name == XML_TAG_TESTDESCRIPTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    reader.Read();
                    this.TestDescription = Questions.PlainMultilingualText.NewFromXml(reader, newOptions);
                }

               if (reader.Name == XML_TAG_ENABLERESULTPRINTING && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     this.EnableResultPrinting = Boolean.Parse(s);
                  }
                  catch
                  {
                     throw new ArgumentException("Test.FromXml: Invalid value for EnableResultPrinting (" + s + ")");
                  }
                  loadedElements[XML_TAG_ENABLERESULTPRINTING] = true;
               }

               if (reader.Name == XML_TAG_ENABLETOPICSELECTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     this.EnableTopicSelection = Boolean.Parse(s);
                  }
                  catch
                  {
                     throw new ArgumentException("Test.FromXml: Invalid value for EnableTopicSelection (" + s + ")");
                  }
                  loadedElements[XML_TAG_ENABLETOPICSELECTION] = true;
               }

               if (reader.Name == XML_TAG_TESTDESCRIPTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  reader.Read();
                  this.TestDescription = Questions.PlainMultilingualText.NewFromXml(reader, newOptions);
               }           


               // One TestGrade is parsed per child and appended to the grades until the closing
               // Grades tag; the Read after each grade moves to the next node.
               if (reader.Name == XML_TAG_GRADES && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  reader.Read();
                  while (reader.Name != XML_TAG_GRADES || reader.NodeType != XmlNodeType.EndElement)
                  {
                     TestGrade grade = TestGrade.NewFromXml(reader, newOptions);
                     this._grades.Add(grade);
                     reader.Read();
                  }
                  loadedElements[XML_TAG_GRADES] = true;
               }

               if (reader.Name == XML_TAG_MAINSUBJECTGROUPTHRESHOLD && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     if(s != null && s != "")
                        this.MainSubjectGroupThreshold = Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                     else
                        this.MainSubjectGroupThreshold = null;
                  }
                  catch
                  {
                     throw new ArgumentException("Test.FromXml: Invalid value for MainSubjectGroupThreshold (" + s + ")");
                  }
                  loadedElements[XML_TAG_MAINSUBJECTGROUPTHRESHOLD] = true;
               }

               if (reader.Name == XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     if(s != null && s != "")
                        this.OtherSubjectGroupsThreshold = Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                     else
                        this.OtherSubjectGroupsThreshold = null;
                  }
                  catch
                  {
                     throw new ArgumentException("Test.FromXml: Invalid value for OtherSubjectGroupThreshold (" + s + ")");
                  }
                  loadedElements[XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD] = true;
               }

                // The number is cast straight to TestSessionMode, so aliases come back as their
                // partner and unknown numbers are kept as they are.
                if (reader.Name == XML_TAG_TESTSESSIONMODE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        this.Mode = (TestSessionMode) Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new ArgumentException("Test.FromXml: Invalid mode (" + s + ")");
                    }
                    loadedElements[XML_TAG_TESTSESSIONMODE] = true;
                }

                if (reader.Name == XML_TAG_TESTTITLE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        this.TestTitle = s;
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid test Title value ");
                    }
                }

                // TestName carries the title as multilingual text, and the text chosen by a
                // default LanguagePrefs replaces TestTitle. ToXml writes TestName after TestTitle,
                // so when both are present the TestName value is the one that remains.
                if (reader.Name == XML_TAG_TESTNAME && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    reader.Read();
                    try
                    {
                        Questions.PlainMultilingualText pmt =
                            Questions.PlainMultilingualText.NewFromXml(reader, newOptions);
                        if (pmt != null)
                            this.TestTitle = pmt.GetText(new LanguagePrefs());
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid test Name name value ");
                    }
                    reader.Read();
                }

               if (reader.Name == XML_TAG_PRINTCERTIFICATE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     this.PrintCertificate = Boolean.Parse(s);
                  }
                  catch
                  {
                     throw new ArgumentException("Test.FromXml: Invalid value for PrintCertificate (" + s + ")");
                  }
                  loadedElements[XML_TAG_PRINTCERTIFICATE] = true;
               }

               if (reader.Name == XML_TAG_PRINTERONLY && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     this.PrinterOnly = Boolean.Parse(s);
                  }
                  catch
                  {
                     throw new ArgumentException("Test.FromXml: Invalid value for PrinterOnly (" + s + ")");
                  }
                  loadedElements[XML_TAG_PRINTERONLY] = true;
               }

                // Accepts the number ToXml writes and also the words true and false: true maps to
                // MonitoringOnly, false to NoOutput. Text that is neither leaves the current
                // value.
                if (reader.Name == XML_TAG_PRINTRESULTDETAILS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                       int? compat = CommonHelper.GetInt(s);
                       if (compat != null)
                       {
                          this.PrintResultDetails = (Test.EnumPrintResultDetails) CommonHelper.GetInt(s);
                       }
                       else if (CommonHelper.GetBool(s) != null)
                       {
                          this.PrintResultDetails = CommonHelper.GetBool(s).Value ? Test.EnumPrintResultDetails.MonitoringOnly : Test.EnumPrintResultDetails.NoOutput;
                       }
                    }
                    catch
                    {
                        throw new ArgumentException("Test.FromXml: Invalid value for PrintResultDetails (" + s + ")");
                    }
                    loadedElements[XML_TAG_PRINTRESULTDETAILS] = true;
                }

               if (reader.Name == XML_TAG_RESULTCALCULATIONMODE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     // Any number is taken: 0 means Summary and its aliases, 1 BySubjectGroup, and
                     // any other makes Passed throw unless a stored result decides first.
                     this.ResultCalculationMode = (TestResultCalulcationMode) Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                  }
                  catch
                  {
                     throw new ArgumentException("Test.FromXml: Invalid ResultCalculationMode value (" + s + ")");
                  }
                  loadedElements[XML_TAG_RESULTCALCULATIONMODE] = true;
               }

                if (reader.Name == XML_TAG_SHOWPROGRESSBAR && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        this.ShowProgressBar = Boolean.Parse(s);
                    }
                    catch
                    {
                        throw new ArgumentException("Test.FromXml: Invalid value for ShowProgressBar (" + s + ")");
                    }
                    loadedElements[XML_TAG_SHOWPROGRESSBAR] = true;
                }

                if (reader.Name == XML_TAG_SHOWRESULTBULB && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        this.ShowResultBulb = Boolean.Parse(s);
                    }
                    catch
                    {
                        throw new ArgumentException("Test.FromXml: Invalid value for ShowResultBulb (" + s + ")");
                    }
                    loadedElements[XML_TAG_SHOWRESULTBULB] = true;
                }

                if (reader.Name == XML_TAG_SHOWRESULTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        this.ShowResults = Boolean.Parse(s);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for ShowResults (" + s + ")");
                    }
                    loadedElements[XML_TAG_SHOWRESULTS] = true;
                }

                if (reader.Name == XML_TAG_SHOWREVISION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        this.ShowRevision = Boolean.Parse(s);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for ShowRevision (" + s + ")");
                    }
                    loadedElements[XML_TAG_SHOWREVISION] = true;
                }

               if (reader.Name == XML_TAG_SAVESTATISTICALINFORMATIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     this.SaveStatisticalInformations = Boolean.Parse(s);
                  }
                  catch
                  {
                     throw new ArgumentException("TestSession.FromXml: Invalid value for SaveStatisticalInformations (" + s + ")");
                  }
                  loadedElements[XML_TAG_SAVESTATISTICALINFORMATIONS] = true;
               }

                if (reader.Name == XML_TAG_SHOWSOLUTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        this.ShowSolution = Boolean.Parse(s);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for ShowSolution (" + s + ")");
                    }
                    loadedElements[XML_TAG_SHOWSOLUTION] = true;
                }

                // Goes through the setter, so a number outside 0..100 throws
                // ArgumentOutOfRangeException there, which the catch turns into an
                // ArgumentException.
                if (reader.Name == XML_TAG_SUMMARYPASSINGTHRESHOLD && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     this.SummaryPassingThreshold = Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                  }
                  catch
                  {
                     throw new ArgumentException("TestSession.FromXml: Invalid value for PassThreshold (" + s + ")");
                  }
                  loadedElements[XML_TAG_SUMMARYPASSINGTHRESHOLD] = true;
               }

               if (reader.Name == XML_TAG_USEGRADING && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
               {
                  string s = reader.ReadString();
                  try
                  {
                     this.UseGrading = Boolean.Parse(s);
                  }
                  catch
                  {
                     throw new ArgumentException("Test.FromXml: Invalid value for UseGrading (" + s + ")");
                  }
                  loadedElements[XML_TAG_USEGRADING] = true;
               }

               // Parsed as a short and cast without a range check: 3 becomes Finished, 100
               // Unknown. As with CurrentPartIndex, the setter sees no parts yet in ToXml's order,
               // so loading stamps no dates.
               if (reader.Name == XML_TAG_STATE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        short id = Int16.Parse(s, SerializeOptions.s_SerializeCulture);
                        State = (TestSessionState)id;
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for State (" + s + ")");
                    }
                    loadedElements[XML_TAG_STATE] = true;
                }

                // Restoring the seed keeps any order derived from RandomizeSeed reproducible after
                // a round trip.
                if (reader.Name == XML_TAG_SEED && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        RandomizeSeed = Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for RandomSeed (" + s + ")");
                    }
                    loadedElements[XML_TAG_SEED] = true;
                }

                if (reader.Name == XML_TAG_TESTSESSIONMODE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        this.Mode = (TestSessionMode) Int32.Parse(s, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid mode (" + s + ")");
                    }
                    loadedElements[XML_TAG_TESTSESSIONMODE] = true;
                }
                if (reader.Name == XML_TAG_NAVIGATIONLANGUAGEID && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string s = reader.ReadString();
                    try
                    {
                        NavigationLanguageId = Int32.Parse(s);
                    }
                    catch
                    {
                        throw new ArgumentException("TestSession.FromXml: Invalid value for NavigationLanguageId (" + s + ")");
                    }
                    loadedElements[XML_TAG_NAVIGATIONLANGUAGEID] = true;
                }
                // Each child becomes a TestSessionPart appended in document order, so
                // CurrentPartIndex points at the same part as when written.
                if (reader.Name == XML_TAG_TESTPARTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    reader.Read();
                    while (reader.Name != XML_TAG_TESTPARTS || reader.NodeType != XmlNodeType.EndElement)
                    {
                        TestSessionPart testsessionpart = TestSessionPart.NewFromXml(reader, newOptions);
                        Parts.Add(testsessionpart);
                        reader.Read();
                    }
                    loadedElements[XML_TAG_TESTPARTS] = true;
                }
                reader.Read(); //read to avoid infinite loop
            } //while

            //mark root tag as processed
            loadedElements[XML_TAG_ROOT] = true;

            // The held-back question index goes to the part named by CurrentPartIndex once parts
            // exist; when the index was absent or no part is current, the parts keep their own
            // values.
            if (currentQuestionIndex != -1 && Parts.Count > 0 && CurrentPart != null)
                CurrentPart.CurrentQuestionIndex = currentQuestionIndex;

            //now check if all mandatory attributes are contained in the dictionary and named
            foreach (string s in loadedElements.Keys)
            {
                // Throws for the first mandatory key still false; the message names it.
                if (!loadedElements[s])
                    throw new Exception("TestSession.FromXml: no valid content for " + s + " found.");
            }
        }

        /// <summary>
        /// Writes the root and all its attributes first, since XmlWriter accepts attributes only
        /// before any child content, then one element per setting, with the parts last.
        /// CurrentPartIndex, CurrentQuestionIndex, State and Seed are always written, which FromXml
        /// requires.
        /// </summary>
        public virtual void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_ID, Id.ToString());
            if (this.TrainerId != Guid.Empty)
            {
                writer.WriteAttributeString(XML_ATT_TRAINERID, this.TrainerId.ToString());
            }
            if (this.TrainingId != Guid.Empty)
            {
                writer.WriteAttributeString(XML_ATT_TRAININGID, this.TrainingId.ToString());
            }
            // Always written, as True or False, whatever its value.
            writer.WriteAttributeString(XML_ATT_ANSWERATTEMPT, this.AnswerAttempt.ToString());
            writer.WriteAttributeString(XML_ATT_TESTID, TestId.ToString());
            writer.WriteAttributeString(XML_ATT_TESTVERSION, TestVersion.ToString());
            writer.WriteAttributeString(XML_ATT_MODULEID, ModuleId.ToString());
            writer.WriteAttributeString(XML_ATT_EDUOFFERID, EduOfferId.ToString());
            // A null UserId turns into an empty string here, the form FromXml reads back as null.
            writer.WriteAttributeString(XML_ATT_USERID, UserId.ToString());
            // Dates use the serialization culture so FromXml can parse them back; null dates
            // become an empty attribute.
            writer.WriteAttributeString(XML_ATT_STARTDATE,StartDate.HasValue ? StartDate.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(XML_ATT_ENDDATE, EndDate.HasValue ? EndDate.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(XML_ATT_GROUPTEST,GroupTest.ToString());
            // Without a limit the attribute is left out, which FromXml reads as null.
            if (TimeLimit.HasValue)
            {
                writer.WriteAttributeString(XML_ATT_TIMELIMIT, TimeLimit.Value.ToString(SerializeOptions.s_SerializeCulture));
            }

            // Always written, even with no parts, because FromXml requires it.
            writer.WriteStartElement(XML_TAG_CURRENTPARTINDEX);
            writer.WriteString(CurrentPartIndex.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_CURRENTQUESTIONINDEX);
            // Without a current part 0 is written so the mandatory element still exists.
            if (Parts.Count > 0 && CurrentPart != null)
                writer.WriteString(CurrentPart.CurrentQuestionIndex.ToString(SerializeOptions.s_SerializeCulture));
            else
                writer.WriteString("0");
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_LANGUAGEID);
            writer.WriteString(LanguageId.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_STATE);
            // Written as a short number, matching the Int16 parse in FromXml.
            writer.WriteString(((short)State).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_SEED);
            writer.WriteString(RandomizeSeed.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_TESTSESSIONMODE);
            writer.WriteString(((int)Mode).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_ENABLERESULTPRINTING);
            writer.WriteString(EnableResultPrinting.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_SAVESTATISTICALINFORMATIONS);
            writer.WriteString(SaveStatisticalInformations.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_ENABLETOPICSELECTION);
            writer.WriteString(EnableTopicSelection.ToString());
            writer.WriteEndElement();

            // Written even without grades; the resulting empty element is skipped by FromXml
            // through its IsEmptyElement check.
            writer.WriteStartElement(XML_TAG_GRADES);
            foreach (Veldabex.BizObjects.Tas.Tests.TestGrade grade in Grades)
            {
                grade.ToXml(writer, options);
            }
            writer.WriteEndElement();

            if (TestDescription != null)
            {
               writer.WriteStartElement(XML_TAG_TESTDESCRIPTION);
               TestDescription.ToXml(writer, options);
               writer.WriteEndElement();
            }

            writer.WriteStartElement(XML_TAG_MAINSUBJECTGROUPTHRESHOLD);
            writer.WriteString(MainSubjectGroupThreshold.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_TESTSESSIONMODE);
            writer.WriteString(((int)Mode).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();


            writer.WriteStartElement(XML_TAG_NAVIGATIONLANGUAGEID);
            writer.WriteString(NavigationLanguageId.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_TESTTITLE);
            writer.WriteString(TestTitle);
            writer.WriteEndElement();

            // TestTitle is wrapped as a one-language text under LanguageId; FromXml reads this
            // after TestTitle and keeps its value.
            writer.WriteStartElement(XML_TAG_TESTNAME);
            Questions.PlainMultilingualText name = new Questions.PlainMultilingualText();
            name.AddText(TestTitle, LanguageId);
            name.ToXml(writer, options);
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD);
            writer.WriteString(OtherSubjectGroupsThreshold.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_PRINTCERTIFICATE);
            writer.WriteString(PrintCertificate.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_PRINTERONLY);
            writer.WriteString(PrinterOnly.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_PRINTRESULTDETAILS);
            // Stored as the enum number; FromXml also accepts true or false here.
            writer.WriteString(((int) PrintResultDetails).ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_RESULTCALCULATIONMODE);
            writer.WriteString(((int) ResultCalculationMode).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_SHOWPROGRESSBAR);
            writer.WriteString(ShowProgressBar.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_SHOWRESULTBULB);
            writer.WriteString(ShowResultBulb.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_SHOWRESULTS);
            writer.WriteString(ShowResults.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_SHOWREVISION);
            writer.WriteString(ShowRevision.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_SHOWSOLUTION);
            writer.WriteString(ShowSolution.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_SUMMARYPASSINGTHRESHOLD);
            writer.WriteString(SummaryPassingThreshold.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement(XML_TAG_USEGRADING);
            writer.WriteString(UseGrading.ToString());
            writer.WriteEndElement();

            // Parts come last, each written by TestSessionPart.ToXml.
            writer.WriteStartElement(XML_TAG_TESTPARTS);
            foreach (TestSessionPart testpart in Parts)
            {
                testpart.SerializeXMLWithTestSessionQuestions = this.SerializeXMLWithTestSessionQuestions;
                testpart.ToXml(writer, options);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        #endregion

        #region Public properties
        public Guid Id
        {
         get { return _id; }
         set { _id = value; }
        }

        /// <summary>
        /// Changing the state stamps times taken from DataLayer.DatabaseTime, but only when parts
        /// exist and the value differs from the current one; on an empty session, or for the same
        /// value, the state is just stored.
        /// </summary>
        public virtual TestSessionState State
        {
            get { return _state; }
            set
            {
                if (Parts.Count > 0 && (_state != value))
                {
                    //1208: realtime in db
                    DateTime time = Veldabex.BizObjects.Tas.DataLayers.DataLayer.DatabaseTime;
                    // Ready to Active opens the session and the current part with the same time.
                    if (_state == TestSessionState.Ready && 
                        value == TestSessionState.Active)
                    {
                        StartDate = time;
                        CurrentPart.StartDate = time;
                    }
                    // Entering Paused from any state closes the current part and opens its pause;
                    // going from Paused back to Active closes only the pause.
                    if (value == TestSessionState.Paused)
                    {
                        CurrentPart.EndDate = time;
                        CurrentPart.PauseStartDate = time;
                    }
                    if (_state == TestSessionState.Paused &&
                        value == TestSessionState.Active)
                    {
                        CurrentPart.PauseEndDate = time;
                    }
                    // Finished and FinishAnnounced both close the current part and the whole
                    // session with the same time.
                    if (value == TestSessionState.Finished ||
                        value == TestSessionState.FinishAnnounced)
                    {
                        CurrentPart.EndDate = time;
                        EndDate = time;
                    }
                }
                _state = value;
            }
        }

        [NotViewEquatableAttribute]
        public virtual TestSession CurrentTestSession
        {
            get
            {
                return this;
            }
        }

        public Guid TestId
        {
         get { return _testId; }
         set { _testId = value; }
        }

        public int TestVersion
        {
         get { return _testVersion; }
         set { _testVersion = value; }
        }

        public virtual Guid ModuleId
        {
         get { return _moduleId; }
         set { _moduleId = value; }
        }

        public virtual Guid EduOfferId
        {
           get { return _eduOfferId; }
           set { _eduOfferId = value; }
        }

        /// <summary>
        /// Time limit in seconds, null, if no time limit
        /// </summary>
        public double? TimeLimit
        {
            get { return _timeLimit; }
            set
            {
                // Negative limits are stored as 0, e.g. -30 becomes 0; null stays null.
                if (value != null && ((double) value) < 0)
                    value = 0;
                _timeLimit = value;
            }
        }

        /// <summary>
        /// Times in seconds or null, if unlimited, 0 when there isn't any time left
        /// </summary>
        public double? TimeRemaining
        {
            get
            {
                double? elapsedSeconds = null;
                
                //current part
                double? timeLimit = null;
                // With a current part that has its own limit and is running, what remains is that
                // limit minus the seconds since the part started: limit 600, started 250 seconds
                // ago, leaves 350.
                if (CurrentPart != null)
                {
                    timeLimit = CurrentPart.TimeLimit;
                    if (timeLimit != null
                     && CurrentPart.StartDate != null
                     && CurrentPart.EndDate == null)
                    {
                        DateTime now = DataLayers.DataLayer.DatabaseTime;
                        TimeSpan elapsedTime
                            = now.Subtract(CurrentPart.StartDate.Value);
                        elapsedSeconds = CurrentPart.TimeLimit.Value
                             - elapsedTime.TotalSeconds;
                    }
                }
                //running globally, only if the current part has no time limit of its own
                if (timeLimit == null)
                {
                    timeLimit = TimeLimit;
                    if (timeLimit != null)
                    {
                        timeLimit = TimeLimit;
                        // Starts from the session limit and subtracts the time of every started
                        // part: closed parts by end minus start, an open one up to now. Limit
                        // 1800, part 0 ran 500 seconds and part 1 has been open 200 seconds,
                        // leaves 1100.
                        elapsedSeconds = timeLimit.Value;
                        foreach(TestSessionPart part in Parts)
                        {
                            if (part.StartDate != null && part.EndDate != null)
                            {
                                TimeSpan elaspedLocal 
                                    = part.EndDate.Value.Subtract(part.StartDate.Value);
                                elapsedSeconds -= elaspedLocal.TotalSeconds;
                            }
                            else if (part.StartDate != null)
                            {
                                TimeSpan fromCurrentLocal
                                    = DataLayers.DataLayer.DatabaseTime.Subtract(part.StartDate.Value);
                                elapsedSeconds -= fromCurrentLocal.TotalSeconds;
                            }
                        }
                    }
                }
                // Time already over is reported as 0, never as a negative number.
                if (elapsedSeconds != null && elapsedSeconds <= 0)
                    return 0;
                return elapsedSeconds;
            }
        }

        public virtual int? UserId
        {
            get { return _user_id; }
            set { _user_id = value; }
        }

        public int LanguageId
        {
            get { return _language_id; }
            set { _language_id = value; }
        }

        public TestSessionMode Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        public DateTime? StartDate
        {
            get { return _startDate; }
            set { _startDate = value; }
        }

        public DateTime? EndDate
        {
            get { return _endDate; }
            set { _endDate = value; }
        }

        public bool GroupTest
        {
            get { return _groupTest; }
            set { _groupTest = value; }
        }

        public virtual int CurrentPartIndex
        {
            get { return _currentPartIndex; }
            set
            {
                //go to the next part? -> set end date and start date
                if (Parts.Count > 0 && (value != _currentPartIndex))
                {
                    //1208: realtime in db
                    DateTime time = DataLayers.DataLayer.DatabaseTime;
                    // Closing the old part and opening the new one each happen only while that
                    // date is empty, so returning to a visited part keeps its first start. With
                    // parts present both the old and the new index must be valid, since Parts is
                    // indexed with each before the field changes.
                    if (Parts[_currentPartIndex].EndDate == null)
                        Parts[_currentPartIndex].EndDate = time;
                    if (Parts[value].StartDate == null)
                        Parts[value].StartDate = time;
                }

                _currentPartIndex = value;
            }
        }

        public TestSessionPart CurrentPart
        {
            get
            {
                // An index outside Parts, including any on an empty session, is logged and yields
                // null rather than an exception; ToXml and FromXml check for that null.
                if (CurrentPartIndex < 0 || CurrentPartIndex >= Parts.Count)
                {
                    TestSession.log.Error(String.Format(
                        "TestSession.CurrentPart: CurrentPartIndex={0} out of range! Parts.Count={1}",
                        CurrentPartIndex, Parts.Count));
                    return null;
                }

                return Parts[CurrentPartIndex];
            }
        }

        public virtual List<TestSessionPart> Parts
        {
            get { return _parts; }
            set { _parts = value; }
        }

        /// <summary>
        /// Position of the current part's current question counted over all parts, matched by Id:
        /// with 5 questions in part 0 and the current question third in part 1 it is 7. Returns -1
        /// when no question matches.
        /// </summary>
        public int CurrentQuestionTestIndex
        {
            get
            {
                int index = 0;
                foreach (TestSessionPart part in Parts)
                {
                    foreach (TestSessionQuestion question in part.SessionQuestions)
                    {
                        if (CurrentPart.CurrentQuestion != null
                         && CurrentPart.CurrentQuestion.Id == question.Id)
                        {
                            return index;
                        }
                        index++;
                    }
                }
                return -1;
            }
        }

        public int RandomizeSeed
        {
            get { return _randomizeSeed; }
            set { _randomizeSeed = value; }
        }

        public bool IsPlaceHolder
        {
            get { return _isPlaceHolder; }
            set { _isPlaceHolder = value; }
        }

        public string TestTitle
        {
            get { return _testTitle; }
            set { _testTitle = value; }
        }

        public Questions.PlainMultilingualText TestDescription
        {
            get { return _testDescription; }
            set { _testDescription = value; }
        }

        public bool ShowSolution
        {
            get { return _showSolution; }
            set { _showSolution = value; }
        }

        public bool ShowProgressBar
        {
            get { return _showProgressBar; }
            set { _showProgressBar = value; }
        }

        public bool ShowResultBulb
        {
            get { return _showResultBulb; }
            set { _showResultBulb = value; }
        }

        public bool SaveStatisticalInformations
        {
            get { return _saveStatisticalInformations; }
            set { _saveStatisticalInformations = value; }
        }

        public bool EnableTopicSelection
        {
            get { return _enableTopicSelection; }
            set { _enableTopicSelection = value; }
        }

        public bool ShowRevision
        {
            get { return _showRevision; }
            set { _showRevision = value; }
        }

        public bool EnableResultPrinting
        {
            get { return _enableResultPrinting; }
            set { _enableResultPrinting = value; }
        }
        public bool ShowResults
        {
            get { return _showResults; }
            set { _showResults = value; }
        }

      public Test.EnumPrintResultDetails PrintResultDetails
        {
            get { return _printResultDetails; }
            set { _printResultDetails = value; }
        }

        public bool PrintCertificate
        {
          get { return _printCertificate; }
          set { _printCertificate = value; }
        }

        public bool PrinterOnly
        {
           get { return _printerOnly; }
           set { _printerOnly = value; }
        }

        public int? SummaryPassingThreshold
        {
            get { return _summaryPassingThreshold; }
            set
            {
                // Values outside 0..100 throw ArgumentOutOfRangeException; null is ignored and the
                // stored value stays.
                if (value != null)
                {
                    if (value < 0 || value > 100)
                        throw new ArgumentOutOfRangeException("SummaryPassingThreshold must be between 0 and 100, as it is a percentage value");
                    _summaryPassingThreshold = value;
                }
            }
        }

        public int? MainSubjectGroupThreshold
      {
         get { return _mainSubjectGroupThreshold; }
         set
         {
            // Same rule as SummaryPassingThreshold: outside 0..100 throws, null keeps the stored
            // value.
            if (value != null)
            {
               if (value < 0 || value > 100)
                  throw new ArgumentOutOfRangeException("MainSubjectGroupThreshold must be between 0 and 100, as it is a percentage value");
               _mainSubjectGroupThreshold = value;
            }
         }
      }

      public int? OtherSubjectGroupsThreshold
      {
         get { return _otherSubjectGroupsThreshold; }
         set
         {
            // Same rule again: outside 0..100 throws, null keeps the stored value.
            if (value != null)
            {
               if (value < 0 || value > 100)
                  throw new ArgumentOutOfRangeException("OtherSubjectGroupThreshold must be between 0 and 100, as it is a percentage value");
               _otherSubjectGroupsThreshold = value;
            }
         }
      }

      public TestResultCalulcationMode ResultCalculationMode
        {
            get { return _resultCalculationMode; }
            set { _resultCalculationMode = value; }
        }

        public bool UseGrading
        {
            get { return _useGrading; }
            set { _useGrading = value; }
        }

        public List<TestGrade> Grades
        {
            get { return _grades; }
            set { _grades = value; }
        }

        /// <summary>
        /// Column names of the status DataSet, in column order. GetQuestionStatusData has a type
        /// and a value branch for each, throws ArgumentException for a name it does not know, and
        /// accepts only these as sort column.
        /// </summary>
        public String[] SupportedDataSourceFields
        {
            get
            {
                return _supportedDataSourceFields;
            }
        }


        #endregion

        private readonly String[] _supportedDataSourceFields =
            new String[] { "QuestionId", "Number", "Marked", "State", "Topic", "TopicGroup", "Notes", "Name" };

        /// <summary>
        /// -1 until ImportGeneralSettings or FromXml sets a language.
        /// </summary>
        private int _navigationLanguageId = -1;

        public int NavigationLanguageId
        {
            get { return _navigationLanguageId; }
            set { _navigationLanguageId = value; }
        }

        public Guid TrainerId
        {
            get { return _trainerId; }
            set { _trainerId = value; }
        }

        public Guid TrainingId
        {
            get { return _trainingId; }
            set { _trainingId = value; }
        }

        public bool AnswerAttempt
        {
            get { return _answerAttempt; }
            set { _answerAttempt = value; }
        }

        #region private classes

        /// <summary>
        /// Pairs a sort key with the row's position in the unsorted table. CompareTo compares the
        /// keys only, and Index lets the sorted order be replayed onto the table's rows.
        /// </summary>
        private class SortStruct : IComparable
        {
            private IComparable _value;

            public IComparable Value
            {
                get { return _value; }
            }

            private int _index;

            public int Index
            {
                get { return _index; }
            }

            public SortStruct(IComparable value, int index)
            {
                _value = value;
                _index = index;
            }

            #region IComparable Members

            int IComparable.CompareTo(object obj)
            {
                return Value.CompareTo(((SortStruct)obj).Value);
            }

            #endregion
        }

        #endregion

        #region DataSet methods

        /// <summary>
        /// Typed columns, with topic and subject group names looked up through a new DataLayerDb.
        /// </summary>
        public System.Data.DataSet GetQuestionStatusDataRaw(String sortColumn)
      {
        return this.GetQuestionStatusData(new DataLayerDb(), sortColumn, false);
      }

        /// <summary>
        /// Every column as display text, with names looked up through a new DataLayerDb.
        /// </summary>
        public System.Data.DataSet GetQuestionStatusDataFormatted(String sortColumn)
      {
        return this.GetQuestionStatusData(new DataLayerDb(), sortColumn, true);
      }

        /// <summary>
        /// Lets the caller supply the data layer; formatted false gives the typed columns of
        /// GetQuestionStatusDataRaw.
        /// </summary>
        public System.Data.DataSet GetQuestionStatusDataFormatted(DataLayer dl, String sortColumn, Boolean formatted)
      { 
        return this.GetQuestionStatusData(dl, sortColumn, formatted);
      }
      
        /// <summary>
        /// German display texts for not seen, seen but not answered, and answered, with a text for
        /// unknown covering every other state.
        /// </summary>
        private String GetFormattedStringQuestionState(TestSessionQuestion.QuestionState questionState)
        {
            String result = "";
            switch (questionState)
            {
            case TestSessionQuestion.QuestionState.NotSeen:
                result = "noch nicht gesehen"; break;
            case TestSessionQuestion.QuestionState.Seen:
                result = "noch nicht beantwortet"; break;
            case TestSessionQuestion.QuestionState.Answered:
                result = "beantwortet"; break;
            default:
                result = "unbekannt"; break;
            }
            return result;
        }

        private String GetFormattedStringQuestionMarked(Boolean marked)
        {
            // A marked question shows an asterisk, an unmarked one nothing.
            if (marked)
                return "*";
            return "";
        }

        private String GetFormattedStringQuestionNotes(String notes)
        {
            // Null becomes empty, and text longer than 30 characters is cut to its first 30 plus
            // two dots, so a 45-character note shows as 32 characters.
            if (notes == null)
                return "";
            if (notes.Length > 30)
                return notes.Substring(0, 30) + "..";
            return notes;
        }

        /// <summary>
        /// Builds a Questions table with one row per question of the current part and can sort it
        /// by one column. Rows are first added in the part's question order; for sorting, a key per
        /// row goes into a SortStruct, the list is sorted and reversed for desc, and the rows are
        /// copied in that order into a new table that takes the original's place in the DataSet.
        /// </summary>
        private System.Data.DataSet GetQuestionStatusData(DataLayer dl, String sortColumn, Boolean formatted)
      {
          // Gives each supported field its raw column type; a field without a branch here throws,
          // so adding a name to _supportedDataSourceFields also needs a type here and a value
          // branch below.
          Dictionary<String, Type> fieldTypes = new Dictionary<string, Type>();
          foreach (String s in this.SupportedDataSourceFields)
          {
              Type fieldType = null;
              if (s == "QuestionId")
              {
                  fieldType = typeof(System.Guid);
              }
              else if (s == "Number")
              {
                  fieldType = typeof(int);
              }
              else if (s == "Marked")
              {
                  fieldType = typeof(Boolean);
              }
              else if (s == "State")
              {
                  fieldType = typeof(TestSessionQuestion.QuestionState);
              }
              else if (s == "Topic")
              {
                  fieldType = typeof(String);
              }
              else if (s == "TopicGroup")
              {
                  fieldType = typeof(String);
              }
              else if (s == "Notes")
              {
                  fieldType = typeof(String);
              }
              else if (s == "Name")
              {
                  fieldType = typeof(String);
              }
              else
              {
                  throw new ArgumentException("no type defined for field " + s);
              }
              fieldTypes[s] = fieldType;
          }
          {
              System.Data.DataSet returnDataSet = new System.Data.DataSet("StatusData");

              {
                  System.Data.DataTable questionsTable = returnDataSet.Tables.Add("Questions");
                  foreach (String field in this.SupportedDataSourceFields)
                    {
                        // Formatted output makes every column a string, so even the Guid and the
                        // number are stored as text.
                        if (!formatted)
                        {
                            questionsTable.Columns.Add(field, fieldTypes[field]);
                        }
                        else
                        {
                            questionsTable.Columns.Add(field, typeof(String));
                        }
                    }
                  {
                      string sortOrder = "asc";
                      // A trailing desc is split off along with the one character before it:
                      // "Number desc" becomes column Number, sorted descending. Any other column
                      // sorts ascending.
                      if (sortColumn != "" && sortColumn.Substring(sortColumn.Length - 4).ToLower() == "desc")
                      {
                          sortColumn = sortColumn.Substring(0, sortColumn.Length - 5);
                          sortOrder = "desc";
                      }
                      // Unknown columns are rejected before any row is built; an empty column
                      // means no sorting.
                      if (sortColumn != "" && !new System.Collections.ArrayList(this._supportedDataSourceFields).Contains(sortColumn))
                      {
                          throw new ArgumentException("unknown sort column: " + sortColumn);
                      }
                      {
                          {
                              System.Collections.ArrayList sortList = new System.Collections.ArrayList();
                              {
                                  int i = 0;
                                  {
                                      // Names are cached per call, so each topic or subject group
                                      // id reaches the data layer once however many questions
                                      // share it.
                                      System.Collections.Generic.Dictionary<System.Guid, String> topicsCache = new System.Collections.Generic.Dictionary<System.Guid, string>();
                                      {
                                          System.Collections.Generic.Dictionary<System.Guid, String> subjectGroupsCache = new System.Collections.Generic.Dictionary<System.Guid, string>();
                                          // Only the current part is listed, and CurrentPartIndex
                                          // must be a valid index because Parts is indexed
                                          // directly.
                                          foreach (TestSessionQuestion question in this.Parts[this.CurrentPartIndex].SessionQuestions)
                                          {
                                              // The shown number comes from
                                              // UnsortedQuestionIndexWithinPart when set, else
                                              // from the running position i; i itself stays the
                                              // row's position in questionsTable, which
                                              // SortStruct.Index relies on.
                                              int idx = i;
                                              if (question.UnsortedQuestionIndexWithinPart != null)
                                                  idx = (int)question.UnsortedQuestionIndexWithinPart;
                                              System.Data.DataRow row = questionsTable.NewRow();
                                              foreach (String attributeName in this.SupportedDataSourceFields)
                                              {
                                                  if (attributeName == "QuestionId")
                                                  {
                                                      if (!formatted)
                                                      {
                                                          row[attributeName] = question.Id;
                                                      }
                                                      else
                                                      {
                                                          row[attributeName] = question.Id.ToString();
                                                      }
                                                  }
                                                  else if (attributeName == "Number")
                                                  {
                                                      if (!formatted)
                                                      {
                                                          // Numbers are one-based: idx 0 shows as 1.
                                                          row[attributeName] = idx + 1;
                                                      }
                                                      else
                                                      {
                                                          row[attributeName] = (idx + 1).ToString();
                                                      }
                                                  }
                                                  else if (attributeName == "Marked")
                                                  {
                                                      if (!formatted)
                                                      {
                                                          row[attributeName] = question.Marked;
                                                      }
                                                      else
                                                      {
                                                          row[attributeName] = GetFormattedStringQuestionMarked(question.Marked);
                                                      }
                                                  }
                                                  else if (attributeName == "State")
                                                  {
                                                      if (!formatted)
                                                      {
                                                          row[attributeName] = question.State;
                                                      }
                                                      else
                                                      {
                                                          row[attributeName] = GetFormattedStringQuestionState(question.State);
                                                      }
                                                  }
                                                  else if (attributeName == "Topic")
                                                  {
                                                      // A question without a topic, or whose topic the
                                                      // data layer does not find, shows an empty name.
                                                      if (question.TopicId != System.Guid.Empty)
                                                      {
                                                          if (!topicsCache.ContainsKey(question.TopicId))
                                                          {
                                                              QuestionCategory topic = dl.GetSingleQuestionCategory(question.TopicId);
                                                              if (topic != null)
                                                                  topicsCache[question.TopicId] = topic.Name.GetText(new LanguagePrefs());
                                                              else
                                                                  topicsCache[question.TopicId] = "";
                                                          }
                                                          row[attributeName] = topicsCache[question.TopicId];
                                                      }
                                                      else
                                                      {
                                                          row[attributeName] = "";
                                                      }
                                                  }
                                                  else if (attributeName == "TopicGroup")
                                                  {
                                                      if (question.SubjectGroupId != System.Guid.Empty)
                                                      {
                                                          if (!subjectGroupsCache.ContainsKey(question.SubjectGroupId))
                                                          {
                                                              QuestionCategory subjectGroup = dl.GetSingleQuestionCategory(question.SubjectGroupId);
                                                              if (subjectGroup != null)
                                                                  subjectGroupsCache[question.SubjectGroupId] = subjectGroup.Name.GetText(new LanguagePrefs());
                                                              else
                                                                  subjectGroupsCache[question.SubjectGroupId] = "";
                                                          }
                                                          row[attributeName] = subjectGroupsCache[question.SubjectGroupId];
                                                      }
                                                      else
                                                      {
                                                          row[attributeName] = "";
                                                      }
                                                  }
                                                  else if (attributeName == "Notes")
                                                  {
                                                      row[attributeName] = question.Notes;
                                                      if (!formatted)
                                                      {
                                                          row[attributeName] = question.Notes;
                                                      }
                                                      else
                                                      {
                                                          row[attributeName] = GetFormattedStringQuestionNotes(question.Notes);
                                                      }
                                                  }
                                                  else if (attributeName == "Name")
                                                  {
                                                      if (!formatted)
                                                      {
                                                          // The raw name uses the session's LanguageId; the
                                                          // formatted one is also cut to 30 characters by the
                                                          // notes helper.
                                                          row[attributeName] = question.Question.Name.GetText(this.LanguageId);
                                                      }
                                                      else
                                                      {
                                                          row[attributeName] = GetFormattedStringQuestionNotes(question.Question.Name.GetText(this.LanguageId));
                                                      }
                                                  }
                                              }
                                              questionsTable.Rows.Add(row);
                                              // A row gets a sort key only when the sort column's
                                              // value type implements IComparable, as Guid, int,
                                              // bool, string and enum values do.
                                              if (sortColumn != "" && row[sortColumn].GetType().GetInterface(typeof(System.IComparable).ToString()) != null)
                                              {
                                                  // State sorts by a rank and then the number: within
                                                  // not seen, seen and answered, in that order, marked
                                                  // comes before unmarked, giving ranks 0 to 5, with
                                                  // any other state ranked 5. The number is padded to
                                                  // three digits so text order stays numeric: a seen,
                                                  // unmarked question with idx 7 gets 3007, an
                                                  // unmarked answered one with idx 42 gets 5042.
                                                  if (sortColumn == "State")
                                                  {
                                                      String val = "";
                                                      if (question.State == TestSessionQuestion.QuestionState.NotSeen && question.Marked)
                                                          val = "0";
                                                      else if (question.State == TestSessionQuestion.QuestionState.NotSeen)
                                                          val = "1";
                                                      else if (question.State == TestSessionQuestion.QuestionState.Seen && question.Marked)
                                                          val = "2";
                                                      else if (question.State == TestSessionQuestion.QuestionState.Seen)
                                                          val = "3";
                                                      else if (question.State == TestSessionQuestion.QuestionState.Answered && question.Marked)
                                                          val = "4";
                                                      else
                                                          val = "5";
                                                      if (idx < 100)
                                                          val += "0";
                                                      if (idx < 10)
                                                          val += "0";
                                                      val += idx.ToString();
                                                      System.IComparable cVal = val;
                                                      sortList.Add(new TestSession.SortStruct(cVal, i));
                                                  }
                                                  else if (sortColumn == "Number")
                                                  {
                                                      // Number sorts on the padded idx as text, e.g. idx 5
                                                      // becomes 005 and idx 12 becomes 012, so text order
                                                      // matches numeric order for indexes up to 999.
                                                      String val = "";
                                                      if (idx < 100)
                                                          val += "0";
                                                      if (idx < 10)
                                                          val += "0";
                                                      val += idx.ToString();
                                                      System.IComparable cVal = val;
                                                      sortList.Add(new TestSession.SortStruct(cVal, i));
                                                  }                                                
                                                  else
                                                  {
                                                      // Other columns sort on the cell value itself, which
                                                      // is text when the output is formatted.
                                                      System.IComparable cVal = row[sortColumn] as System.IComparable;
                                                      sortList.Add(new TestSession.SortStruct(cVal, i));
                                                  }
                                              }
                                              i++;
                                          }
                                          if (sortColumn != "")
                                          {
                                              // ArrayList.Sort compares through SortStruct's key;
                                              // descending order comes from reversing the sorted
                                              // list.
                                              sortList.Sort();
                                              if (sortOrder == "desc")
                                              {
                                                  sortList.Reverse();
                                              }
                                              // Copy then Clear keeps the columns and the table
                                              // name while dropping the rows, so the replacement
                                              // is also called Questions.
                                              System.Data.DataTable sortedQuestionsTable = questionsTable.Copy();
                                              sortedQuestionsTable.Clear();
                                              foreach (SortStruct ss in sortList)
                                              {
                                                  System.Data.DataRow row = sortedQuestionsTable.NewRow();
                                                  // Each entry copies the values of the original row
                                                  // at its Index.
                                                  row.ItemArray = (questionsTable.Rows[ss.Index].ItemArray.Clone() as object[]);
                                                  sortedQuestionsTable.Rows.Add(row);
                                              }
                                              // The unsorted table is removed before the copy is
                                              // added, since a DataSet cannot hold two tables of
                                              // the same name.
                                              returnDataSet.Tables.Remove(questionsTable);
                                              returnDataSet.Tables.Add(sortedQuestionsTable);
                                          }

                                          return returnDataSet;
                                      }
                                  }
                              }
                          }
                      }
                  }
              }
          }

      }
        #endregion
   }
}
