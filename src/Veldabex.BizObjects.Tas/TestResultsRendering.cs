/*
 * Turns a finished test session into an XHTML fragment of results and writes it, indented and
 * without an XML declaration, to a TextWriter. Callers pass a session id (and optionally a target
 * group id) to RenderObjectToWriter, which loads the session and hands it to RenderResults.
 * RenderResults stores the session, its test, the user and the navigation language in instance
 * state, then builds one DIV in an XmlDocument. Depending on the session mode and options, that
 * DIV holds a custom result page with placeholders filled in, or tables of user data, per-topic or
 * per-subject-group scores, a total and the pass/grade lines. The static table helpers at the end
 * create the TABLE, TR, TD and HR elements, and RenderWrongQuestions appends the list of wrongly
 * answered questions using the same stored state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Core.Interfaces;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Renderer for test results that derives from PrintRendering and overrides both
    /// RenderObjectToWriter overloads. An instance keeps per-render state (current test, session,
    /// target group, language) between calls, so one instance should not render two sessions at
    /// once.
    /// </summary>
    public class TestResultsRendering : PrintRendering
    {
        /// <summary>
        /// Shared log4net logger; only Debug messages are written, from the expiration lookup and
        /// from RenderTrainingInfo.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestResultsRendering));

        /// <summary>
        /// Public, static and not readonly, so any code can reassign it, and the change applies to
        /// every instance.
        /// </summary>
        public static string split_character = "~";

        /// <summary>
        /// Test of the session being rendered, loaded with SerializeOptions.NoContent in
        /// RenderResults; also read by TargetGroupId and RenderWrongQuestions.
        /// </summary>
        private Test _currentTest;

        /// <summary>
        /// Session being rendered; RenderWrongQuestions walks its parts, so RenderResults must set
        /// it first.
        /// </summary>
        private TestSession _currentTestSession;

        /// <summary>
        /// Set by RenderResults; reading it before a render returns null, and TargetGroupId then
        /// skips its lookup.
        /// </summary>
        public Test CurrentTest
        {
            get { return _currentTest; }
            set { _currentTest = value; }
        }

        /// <summary>
        /// Set by RenderResults before RenderWrongQuestions runs; RenderWrongQuestions dereferences
        /// it without a null check.
        /// </summary>
        public TestSession CurrentTestSession
        {
            get { return _currentTestSession; }
            set { _currentTestSession = value; }
        }

        /// <summary>
        /// When this is already non-empty, RenderResults keeps it and does not look up the target
        /// group row.
        /// </summary>
        public string TargetGroupName
        {
            get { return _targetGroupName; }
            set { _targetGroupName = value; }
        }

        /// <summary>
        /// Lazily resolved target group id. It can be preset from ids[1] in RenderObjectToWriter;
        /// otherwise it is fetched by test id, mandant and user.
        /// </summary>
        private string TargetGroupId
        {
            get
            {
                // The lookup runs only while the cached id is empty and the test, the app user and
                // a positive UserId are all known. If it finds no row, the id stays empty and the
                // lookup is tried again on the next read.
                if (string.IsNullOrEmpty(_targetGroupId) && CurrentTest != null && AppUser != null && UserId > 0)
                {
                    // The first returned row wins when several target groups match the test; its
                    // ATTR_ID column is cached as a string.
                    var dtTargetGroup = BOTargetGroup.SelectByTestID(CurrentTest.Id.Value, AppUser.MandantId, UserId);
                    if (dtTargetGroup != null && dtTargetGroup.Rows.Count > 0)
                        _targetGroupId = dtTargetGroup.Rows[0][ATTR_ID].ToString();
                }

                // An empty string, not null, means no target group is known; RenderResults
                // compares against String.Empty.
                return _targetGroupId;
            }
        }

        /// <summary>
        /// Starts empty so String.IsNullOrEmpty in RenderResults triggers a lookup by id.
        /// </summary>
        private string _targetGroupName = String.Empty;

        /// <summary>
        /// Starts empty so the TargetGroupId getter will attempt its database lookup.
        /// </summary>
        private string _targetGroupId = String.Empty;

        /// <summary>
        /// Language id for resource strings and date formats; -1 or below makes ResourceString and
        /// GetCultureInfo fall back to the app user.
        /// </summary>
        private int _navigationLanguage;

        /// <summary>
        /// RenderResults overwrites this from options.NavigationLanguageId, so setting it
        /// beforehand has no lasting effect on a render.
        /// </summary>
        public int NavigationLanguage
        {
            get { return _navigationLanguage; }
            set { _navigationLanguage = value; }
        }

        /// <summary>
        /// The data layer is passed to the base class; later code reads it as _dataLayer and checks
        /// whether it is a DataLayerDb to decide if database lookups are possible.
        /// </summary>
        public TestResultsRendering(DataLayer dataLayer)
            : base(dataLayer)
        {
        }

        /// <summary>
        /// Single-id overload: wraps the id in a one-element list so both entry points share the
        /// list-based path below.
        /// </summary>
        public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w,
                                                  LongTermOperationFeedbackDelegate feedback)
        {
            // With one element, ids[1] never exists, so no target group id is preset and
            // TargetGroupId falls back to its own lookup.
            var ids = new List<string> { id };
            RenderObjectToWriter(ids, languageId, options, w, feedback);
        }

        /// <summary>
        /// ids[0] is the test session id and the optional ids[1] is a target group id; any further
        /// entries are ignored.
        /// </summary>
        public override void RenderObjectToWriter(List<string> ids, int languageId, PrintOptions options, TextWriter w,
                                                  LongTermOperationFeedbackDelegate feedback)
        {
            // Options is stored before anything else because RenderResults and the helpers read
            // Options as well as the passed parameter.
            Options = options;
            // An empty list yields an empty id, so no session is loaded and RenderResults returns
            // without writing anything.
            string testSessionId = (ids.Count > 0) ? ids[0] : string.Empty;
            if (ids.Count > 1)
            {
                // Writing the backing field directly means the TargetGroupId getter sees a
                // non-empty value and skips its database lookup.
                _targetGroupId = ids[1];
            }

            TestSession ts = null;
            if (!string.IsNullOrEmpty(testSessionId))
            {
                var stringTestSessionId = testSessionId.ToString();
                // The empty Guid is treated as "no session"; any other string must be a valid
                // Guid, or the Guid constructor below throws a FormatException.
                if (stringTestSessionId != Guid.Empty.ToString())
                {
                    // A session id that finds nothing leaves ts null, which makes RenderResults
                    // return immediately.
                    ts = _dataLayer.GetTestSession(new Guid(testSessionId), new SerializeOptions());
                }
            }
            // Renders with the test name line on and headline, results and summary not skipped;
            // wrong questions are never listed through this entry point.
            RenderResults(ts, w, options, AppUser, true, false, false, false, false);
        }

        /// <summary>
        /// Builds the whole result fragment for one session and writes it to w. The skip flags only
        /// take effect when rendering for the TAS player (see the conditions around the results and
        /// summary sections), renderTestName adds the "mode: name" row, and displayWrongQuestions
        /// enables the wrong-answer list if the test allows it.
        /// </summary>
        public void RenderResults(TestSession testSession, TextWriter w, PrintOptions options, IAppUser appUser,
                                  bool renderTestName, bool skipHeadline, bool skipResults, bool skipSummary, bool displayWrongQuestions)
        {
            // A null session produces no output at all, not even the outer DIV.
            if (testSession == null)
                return;

            // Instance state is set first because ResourceString, GetCultureInfo, TargetGroupId
            // and RenderWrongQuestions all read these fields instead of taking parameters.
            Options = options;
            CurrentTestSession = testSession;
            // NoContent loads only the test itself; the test reloaded below with QuickTestInfo is
            // the one whose result page settings are checked.
            CurrentTest = _dataLayer.GetTest(testSession, SerializeOptions.NoContent);
            // AppUser must be set before any ResourceString or GetCultureInfo call, since both
            // fall back to it.
            AppUser = appUser;

            // UserId keeps its previous value when the session has no user, which matters when one
            // instance is reused.
            if (testSession.UserId != null)
                UserId = testSession.UserId.Value;

            NavigationLanguage = options.NavigationLanguageId;
            // Preference list with only the navigation language, used to pick topic names for the
            // [topic] placeholder.
            var langPref = new LanguagePrefs();
            langPref.AddPreferredLanguage(NavigationLanguage);

            string userDienstvorschrift = string.Empty;
            string userChefKennung = string.Empty;
            string userArea = string.Empty;

            string userName = string.Empty;
            // User details come from the database only with a DataLayerDb; other data layers fall
            // through to the app user's name.
            if (testSession.UserId != null && _dataLayer is DataLayerDb)
            {
                var userRow = BOUser.SelectByID(testSession.UserId.Value);
                if (userRow != null)
                {
                    userChefKennung = userRow["descUserCn"].ToString();

                    userDienstvorschrift = userRow["division"].ToString();

                    userArea = userRow["area"].ToString();

                    // A loaded row always gives at least " " here, so the fallback below only
                    // applies when no row was loaded.
                    userName = userRow["firstname"].ToString() + " " + userRow["lastname"].ToString();
                }
            }
            // Without a database user row the name of the app user doing the rendering is shown
            // instead.
            if (userName == string.Empty)
            {
                userName = appUser.Name;
            }

            DataRow targetGroupRow;
            // Reading TargetGroupId can trigger its database lookup; a name set by the caller wins
            // over any lookup.
            if (String.IsNullOrEmpty(TargetGroupName) && TargetGroupId != String.Empty)
            {
                targetGroupRow = BOTargetGroup.SelectByID(TargetGroupId);
                if (targetGroupRow != null)
                {
                    // The learner-facing title is preferred; the plain title is used only when
                    // that one is empty.
                    TargetGroupName = targetGroupRow["titleForLearners"].ToString();
                    if (TargetGroupName == String.Empty)
                        TargetGroupName = targetGroupRow["title"].ToString();
                }
            }
            testSession.GetNumberOfExecutionCount(_dataLayer);

            bool isTest = false;
            bool useResultPageText = false;

            Test test = null;

            string resultText = string.Empty;

            // Holds "- Passed"/"- NotPassed" text for scored tests; its hyphens are removed
            // wherever it is displayed.
            var seperator = "";
            // Date text for the "test date" row; it is inserted as XML later, so it may contain
            // the markup added below.
            string testEnd = string.Empty;

            var testName = string.Empty;
            var testResult = string.Empty;
            var testGrade = string.Empty;

            var correctQuestionNumber = string.Empty;

            var questionCount = string.Empty;

            var scoringPercentage = string.Empty;

            if (testSession != null)
            {
                if (testSession.EndDate != null)
                {
                    // The leading space comes from concatenating onto the empty string, e.g. "
                    // 03.05.2024" with the "d" short date pattern of the navigation culture.
                    testEnd = testEnd + " " + testSession.EndDate.Value.ToString("d",
                        GetCultureInfo(NavigationLanguage));
                }

                if (testSession.UserId != null && _dataLayer is DataLayerDb)
                {
                    try
                    {
                        // Rows[0] throws when the user has no entry for this test; the catch below
                        // treats that as "no expiration" and only logs it.
                        DataRow foundTestRow =
                            BOExpiredItems.GetItemsForExpiration(GetMandator, testSession.TestId, testSession.UserId.Value).Rows[0];
                        if (!foundTestRow.IsNull("expirationDate"))
                        {
                            // The resource text is a format string whose {0} receives the raw
                            // expirationDate value; the result is wrapped in a red span that
                            // survives because testEnd is later added with addValueAsXML.
                            string expirationDateMessage = string.Format(appUser.ResourceString("TestResultsRendering.ExpirationDate"), foundTestRow["expirationDate"]);
                            testEnd = testEnd + " <span style=\"color:#FF0000;\">" + expirationDateMessage + "</span>";
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception in the expiration lookup is swallowed at Debug level, so
                        // rendering continues without the expiration note.
                        log.Debug("Caught exception; probably user had no entry for given test in tblStatusUserItemOverride", e);
                    }
                }
            }

            var cellStyle = string.Empty;

            // create xhtml table

            var xhtml = new XmlDocument();
            // Every rendered element is appended under this DIV, which becomes the only root of
            // the document when it is appended at the end.
            var mainDiv = xhtml.CreateElement("DIV");

            mainDiv.SetAttribute(ATTR_CLASS, "TestResultContent");

            // Sessions that are not finished skip every branch below, so the output is just the
            // empty TestResultContent DIV.
            if (testSession.State == TestSession.TestSessionState.Finished)
            {
                // Polls and feedback sessions have no score; they show either the test's own
                // result page text or a fixed final message.
                if (testSession.Mode == TestSession.TestSessionMode.Poll || testSession.Mode == TestSession.TestSessionMode.Feedback)
                {
                    // QuickTestInfo is needed here because ResultPageText and
                    // UseStandardResultPageText are read from this object, not from CurrentTest.
                    test = _dataLayer.GetTest(testSession, SerializeOptions.QuickTestInfo);
                    if (test != null && !test.UseStandardResultPageText && !String.IsNullOrEmpty(test.ResultPageText))
                    {
                        //Special handling of Poll Final Messages
                        string results = test.ResultPageText.Replace("[correct questions]", correctQuestionNumber);

                        // Each placeholder is replaced by plain string substitution, so every
                        // occurrence of the bracketed token in the page text is replaced.
                        results = results.Replace("[number of questions]",
                            testSession.GetQuestionCount().ToString());
                        // The user name is escaped because the finished text is parsed as XML
                        // below; a name like "A & B" becomes "A &amp; B" instead of breaking the
                        // parse.
                        results = results.Replace("[name]", System.Security.SecurityElement.Escape(userName));

                        // If the current part has no end date, the [date] token is left in the
                        // text as is.
                        if (testSession.CurrentPart.EndDate.HasValue)
                        {
                            results = results.Replace("[date]",
                                testSession.CurrentPart.EndDate.Value.ToString("d",
                                    GetCultureInfo(NavigationLanguage)));
                        }

                        var topicString = new StringBuilder();

                        var topicList = new List<Guid>();
                        // Collects distinct topic ids in order of first appearance across all
                        // parts; null question slots are skipped.
                        foreach (TestSessionPart testSessionPart in testSession.Parts)
                        {
                            foreach (TestSessionQuestion tsq in testSessionPart.SessionQuestions)
                            {
                                if (tsq == null)
                                    continue;

                                if (topicList.Contains(tsq.TopicId))
                                    continue;

                                topicList.Add(tsq.TopicId);
                            }
                        }

                        // Topic names are joined with ", " in the navigation language; a topic
                        // that no longer loads adds nothing, but the separator before it is still
                        // appended.
                        foreach (Guid topicId in topicList)
                        {
                            if (topicString.Length > 0)
                                topicString.Append(", ");
                            var topic = _dataLayer.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                            if (topic != null)
                                topicString.Append(topic.Name.GetText(langPref));
                        }
                        // The joined topic names are escaped for the same reason as the user name.
                        results = results.Replace("[topic]", System.Security.SecurityElement.Escape(topicString.ToString()));

                        var resultElement = xhtml.CreateElement("P");

                        //Replace Wordspace. Columns and Rows caused problems for Mozilla based browsers. Therefore they are replaced here.
                        results = results.Replace("o:p>", "p>");

                        // Fills the seminar placeholders from the session's training and trainer
                        // before the text is parsed.
                        results = RenderTrainingInfo(results, testSession.TrainingId, testSession.TrainerId, this.AppUser);
                        // The page text must be a well-formed XML fragment at this point;
                        // otherwise InnerXml throws and the render fails.
                        resultElement.InnerXml = results;

                        mainDiv.AppendChild(resultElement);
                    }
                    else
                    {
                        // Without custom page text, a fixed message chosen by mode is stored in
                        // resultText.
                        if (testSession.Mode == TestSession.TestSessionMode.Feedback)
                            resultText = ResourceString(NavigationLanguage, "Learner.Test.FeedbackFinalMessage");
                        else
                            resultText = ResourceString(NavigationLanguage, "Learner.Test.PollFinalMessage");
                    }
                }
                else
                {
                    // When results are hidden for the session, learner and player views get only a
                    // "results final" message; other views still see full results.
                    if (!testSession.ShowResults && (options.RenderForLearnerView || options.RenderForTasPlayer))
                    {
                        resultText = ResourceString(NavigationLanguage,
                                                    options.RenderForLearnerView
                                                        ? "Learner.Test.ResultsFinalMessage"
                                                        : "AdminTool.Test.ResultsFinalMessage");

                        // The style is stored in cellStyle, which is only used for the sub-title
                        // cell of the headline table.
                        cellStyle += "width: 100%; valign: middle; TEXT-ALIGN: center";
                        mainDiv.AppendChild(xhtml.CreateElement("BR"));
                        mainDiv.AppendChild(xhtml.CreateElement("BR"));
                        mainDiv.AppendChild(xhtml.CreateElement("BR"));
                        mainDiv.AppendChild(xhtml.CreateElement("BR"));
                    }
                    else
                    {
                        // isTest switches on the info, results and summary sections further down.
                        isTest = true;
                        // Reloaded with QuickTestInfo for the result page settings, while the name
                        // shown comes from CurrentTest.
                        test = _dataLayer.GetTest(testSession, SerializeOptions.QuickTestInfo);
                        testName = (CurrentTest != null) ? CurrentTest.TitleForLearners : string.Empty;

                        // The mode label prefixes the test name in the optional test name row;
                        // modes other than exam and exercise get no label.
                        if (testSession.Mode == TestSession.TestSessionMode.Exam)
                        {
                            testResult = ResourceString(NavigationLanguage, "TasWebPlayerResults.Exam") + ": ";
                        }
                        else if (testSession.Mode == TestSession.TestSessionMode.Exercise)
                        {
                            testResult = ResourceString(NavigationLanguage, "TasWebPlayerResults.Exercise") + ": ";
                        }

                        // A custom result page replaces the standard headline; resultText then
                        // holds just the test name.
                        if (test != null && !String.IsNullOrEmpty(test.ResultPageText) && !test.UseStandardResultPageText)
                        {
                            useResultPageText = true;
                            resultText = testName;
                        }
                        else
                        {
                            resultText = ResourceString(NavigationLanguage, "TasWebPlayer.ResultHeadline");
                            // Standard headline, e.g. headline text followed by "\"Safety
                            // Basics\"" in quotes; the quoted part is left out when there is no
                            // name.
                            resultText += testName != string.Empty ? " \"" + testName + "\"" : string.Empty;
                        }

                        // Percentage as returned by the session, e.g. "- <label>: 80%".
                        scoringPercentage = "- " + ResourceString(NavigationLanguage, "TasWebPlayer.ResultPercentage") + ": " + testSession.GetScoringPercentage() + "%";

                        // Passed is decided by the session with access to the data layer; the text
                        // is built the same way for both outcomes.
                        if (testSession.Passed(_dataLayer))
                        {
                            seperator = "- " + ResourceString(NavigationLanguage, "TasWebPlayer.Passed");
                        }
                        else
                        {
                            seperator = "- " + ResourceString(NavigationLanguage, "TasWebPlayer.NotPassed");
                        }

                        // Both counts are kept as strings because they are only used to replace
                        // placeholders in a custom result page.
                        correctQuestionNumber = testSession.GetCorrectQuestionCount().ToString();

                        questionCount = testSession.GetQuestionCount().ToString();

                        // A grade line is produced only when grading is on and the session returns
                        // a grade with a name; otherwise testGrade stays empty and no grade
                        // paragraph is added.
                        if (testSession.UseGrading)
                        {
                            var testGradeFound = testSession.GetGrade();
                            if (testGradeFound != null && testGradeFound.Name != null)
                            {
                                testGrade = ResourceString(NavigationLanguage, "AdminTool.Test.Grade") + ": " + testGradeFound.Name.GetText(NavigationLanguage);
                            }
                            else
                            {
                                testGrade = string.Empty;
                            }
                        }
                        else
                        {
                            testGrade = string.Empty;
                        }
                    }
                }
            }

            // The headline table is drawn only for tests that use the standard result page text;
            // it is skipped when skipHeadline is set or no test was loaded.
            if (!skipHeadline && test != null && test.UseStandardResultPageText)
            {
                // test name as headline
                XmlElement resultTable = CreateTable(xhtml, string.Empty, "100%", string.Empty);
                mainDiv.AppendChild(resultTable);

                XmlElement valueRow = ValueRow(xhtml);
                resultTable.AppendChild(valueRow);

                // Single cell holding resultText, styled as the headline.
                XmlElement cell = ValueColumn(xhtml, 0, ResultStyles.HeadlineCSS, string.Empty, resultText);
                valueRow.AppendChild(cell);


                // test name as headline
                if (useResultPageText)
                {
                    XmlElement valueRow2 = ValueRow(xhtml);
                    resultTable.AppendChild(valueRow2);

                    XmlElement cell2 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, cellStyle,
                                                   ResourceString(NavigationLanguage,
                                                                  options.RenderForLearnerView
                                                                      ? "TasWebPlayer.ResultsSubTitle"
                                                                      : "AdminTool.Test.ResultsSubTitle"));
                    valueRow2.AppendChild(cell2);
                }

                // Spacer row of colspan 5 and 15px height separating the headline from what
                // follows.
                resultTable.AppendChild(EmptyRow(xhtml, "", 5, 15));
            }

            // Only scored sessions (exam, exercise and other non-poll modes with visible results)
            // reach the sections below.
            if (isTest)
            {
                // The full user-data table is shown unless the test uses its own result page text.
                if (test == null || !useResultPageText)
                {
                    // test information
                    XmlElement testInfoTable = CreateTable(xhtml, ResultStyles.UserDataTableCSS, string.Empty, string.Empty);
                    mainDiv.AppendChild(testInfoTable);

                    // The name row is left out when no name could be determined.
                    if (!String.IsNullOrEmpty(userName))
                    {
                        // user name
                        XmlElement infoRow0 = ValueRow(xhtml);
                        testInfoTable.AppendChild(infoRow0);

                        XmlElement infoCell = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS,
                                                          "margin: 0px;width: 50px;",
                                                          ResourceStringWithSeparator("AdminTool.General.Label.Name"));
                        infoRow0.AppendChild(infoCell);

                        infoCell = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, string.Empty, userName);
                        infoRow0.AppendChild(infoCell);
                    }

                    testInfoTable.AppendChild(EmptyRow(xhtml, "", 5, 15));
                    // The target group row appears only when a name was supplied or found above.
                    if (!String.IsNullOrEmpty(TargetGroupName))
                    {
                        // target group name
                        XmlElement infoRow00 = ValueRow(xhtml);
                        testInfoTable.AppendChild(infoRow00);

                        XmlElement infoCell = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS,
                                                          "width: 50px;",
                                                          ResourceStringWithSeparator("AdminTool.General.Label.TargetGroup"));
                        infoRow00.AppendChild(infoCell);

                        infoCell = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, string.Empty, TargetGroupName);
                        infoRow00.AppendChild(infoCell);
                    }

                    // test date
                    XmlElement infoRow1 = ValueRow(xhtml);
                    testInfoTable.AppendChild(infoRow1);

                    XmlElement infoCell1 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS,
                                                       "width: 50px;",
                                                       ResourceStringWithSeparator("TestResultsRendering.TestDate"));
                    infoRow1.AppendChild(infoCell1);

                    // testEnd is passed with addValueAsXML so the red expiration span stays markup
                    // instead of escaped text.
                    infoCell1 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS,
                                                 string.Empty, testEnd, string.Empty, true);
                    infoRow1.AppendChild(infoCell1);

                    // 30px spacer separating the user data from the test name or results.
                    testInfoTable.AppendChild(EmptyRow(xhtml, "", 5, 30));

                    if (renderTestName)
                    {
                        // test name
                        XmlElement infoRow3 = ValueRow(xhtml);
                        testInfoTable.AppendChild(infoRow3);

                        // colspan 2 lets the mode label and test name span both columns of the
                        // info table, e.g. "Exam:  Safety Basics".
                        XmlElement infoCell3 = ValueColumn(xhtml, 2, ResultStyles.UserDataCSS, "white-space: normal;",
                                                           testResult + " " + testName);
                        infoRow3.AppendChild(infoCell3);

                        testInfoTable.AppendChild(EmptyRow(xhtml, "", 5, 15));
                    }
                }
                else
                {
                    // On the TAS player, a custom result page is filled with the scores and shown
                    // instead of the info table; other views get a reduced info table.
                    if (Options.RenderForTasPlayer & useResultPageText)
                    {
                        // Same substitution as for polls, but here [correct questions] and [number
                        // of questions] hold the counts computed above.
                        string results = test.ResultPageText.Replace("[correct questions]", correctQuestionNumber);
                        results = results.Replace("[number of questions]", questionCount);
                        results = results.Replace("[name]", System.Security.SecurityElement.Escape(userName));

                        if (testSession.CurrentPart.EndDate.HasValue)
                        {
                            results = results.Replace("[date]",
                                testSession.CurrentPart.EndDate.Value.ToString("d",
                                    GetCultureInfo(NavigationLanguage)));
                        }

                        var topicString = new StringBuilder();

                        var topicList = new List<Guid>();
                        foreach (TestSessionPart testSessionPart in testSession.Parts)
                        {
                            foreach (TestSessionQuestion tsq in testSessionPart.SessionQuestions)
                            {
                                if (tsq == null)
                                    continue;

                                if (topicList.Contains(tsq.TopicId))
                                    continue;

                                topicList.Add(tsq.TopicId);
                            }
                        }

                        foreach (Guid topicId in topicList)
                        {
                            if (topicString.Length > 0)
                                topicString.Append(", ");
                            var topic = _dataLayer.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                            if (topic != null)
                                topicString.Append(topic.Name.GetText(langPref));
                        }
                        results = results.Replace("[topic]", System.Security.SecurityElement.Escape(topicString.ToString()));

                        // e.g. a session percentage of 80 gives "80%".
                        results = results.Replace("[percentage]",
                                                  testSession.GetScoringPercentage() + "%");
                        // Removes every hyphen, so "- Passed" becomes " Passed", with the leading
                        // space kept; hyphens inside the resource text are removed as well.
                        results = results.Replace("[test result]", seperator.Replace("-", "").ToString());

                        //Replace Wordspace. Columns and Rows caused problems for Mozilla based browsers. Therefore they are replaced here.
                        XmlElement resultElement = xhtml.CreateElement("P");
                        // Same prefix rewrite as above, needed before InnerXml parses the text.
                        results = results.Replace("o:p>", "p>");

                        // Seminar placeholders are filled last, just before the parse.
                        results = RenderTrainingInfo(results, testSession.TrainingId, testSession.TrainerId, this.AppUser);
                        resultElement.InnerXml = results;
                        mainDiv.AppendChild(resultElement);
                    }
                    else
                    {
                        // test information
                        XmlElement testInfoTable = CreateTable(xhtml, ResultStyles.UserDataTableCSS, string.Empty, string.Empty);
                        mainDiv.AppendChild(testInfoTable);

                        XmlElement infoRow1 = ValueRow(xhtml);
                        testInfoTable.AppendChild(infoRow1);

                        XmlElement infoCell1 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS,
                                                           "margin-top: 30px; margin-bottom: 0px;width: 50px;",
                                                           ResourceStringWithSeparator("AdminTool.General.Label.Name"));
                        infoRow1.AppendChild(infoCell1);

                        infoCell1 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, string.Empty, userName);
                        infoRow1.AppendChild(infoCell1);

                        // Height 0 makes EmptyRow fill the cell with &nbsp; instead of setting a
                        // pixel height.
                        testInfoTable.AppendChild(EmptyRow(xhtml, "", 5, 0));

                        // test date
                        XmlElement infoRow3 = ValueRow(xhtml);
                        testInfoTable.AppendChild(infoRow3);

                        XmlElement infoCell3 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, string.Empty,
                                                           ResourceStringWithSeparator("TestResultsRendering.TestDate"));
                        infoRow3.AppendChild(infoCell3);

                        infoCell3 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, string.Empty,
                                                testEnd);
                        infoRow3.AppendChild(infoCell3);

                        testInfoTable.AppendChild(EmptyRow(xhtml, "", 5, 0));

                        if (renderTestName)
                        {
                            // test name
                            XmlElement infoRow4 = ValueRow(xhtml);
                            testInfoTable.AppendChild(infoRow4);

                            XmlElement infoCell4 = ValueColumn(xhtml, 2, ResultStyles.UserDataCSS, "white-space: normal;",
                                                               testResult + " " + testName);
                            infoRow4.AppendChild(infoCell4);

                            testInfoTable.AppendChild(EmptyRow(xhtml, "", 5, 0));
                        }
                    }
                }

                var seList = new List<TestSession>();

                {
                    // test results
                    XmlElement resultTable = CreateTable(xhtml, ResultStyles.ContentDataTableCSS, "100%", string.Empty);
                    {
                        // Running totals for the summary line: in ByTopic mode both come from the
                        // topic rows, in BySubjectGroup mode scoring comes from the group sums and
                        // scoringMax from the topic rows.
                        var scoring = 0;
                        var scoringMax = 0;

                        // Results are shown for every view that is not the TAS player; on the
                        // player only when not skipped and no custom result page is used.
                        if ((!skipResults && !useResultPageText) || !Options.RenderForTasPlayer)
                        {
                            {
                                var resultRow = ValueRow(xhtml);

                                // Header row: topic, points, percentage; the two value headers
                                // share the TestResultHeaderCSS style.
                                var column = ValueColumn(xhtml, 0, ResultStyles.ResultsCSS, string.Empty,
                                                       ResourceString("TestResultsRendering.Topic"));
                                resultRow.AppendChild(column);

                                column = ValueColumn(xhtml, 0, ResultStyles.TestResultHeaderCSS, string.Empty,
                                                             ResourceString("TestResultsRendering.Points"));
                                resultRow.AppendChild(column);

                                column = ValueColumn(xhtml, 0, ResultStyles.TestResultHeaderCSS, string.Empty,
                                                             ResourceString("TestResultsRendering.Percentage"));
                                resultRow.AppendChild(column);

                                resultTable.AppendChild(resultRow);

                                resultTable.AppendChild(EmptyRow(xhtml, "", 5, 0));
                            }

                            // With any calculation mode other than ByTopic or BySubjectGroup, only
                            // the header row is rendered and the totals stay 0.
                            if (testSession.ResultCalculationMode == TestSession.TestResultCalulcationMode.ByTopic)
                            {
                                // Per-topic dictionaries keyed by topic id; every lookup below
                                // assumes the score, max and percentage collections contain each
                                // key of topicQuestion.
                                var topicQuestion = testSession.GetTopicsQuestionCount();
                                var topicCorrect = testSession.GetTopicsCorrectQuestionCount();
                                var topicScoreMax = testSession.GetTopicScoreMax();
                                var topicScore = testSession.GetTopicScore();

                                var topicPercentage = testSession.GetTopicsScorePercentage();

                                // One row per topic in the key order of topicQuestion.
                                foreach (Guid topicId in topicQuestion.Keys)
                                {
                                    XmlElement valueRow = ValueRow(xhtml);
                                    string topicName = string.Empty;
                                    // The empty Guid stands for questions without a topic and gets
                                    // a blank name; a topic id that no longer loads is labelled
                                    // with the "topic deleted" text.
                                    if (topicId != Guid.Empty)
                                    {
                                        var topic = _dataLayer.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                                        if (topic != null)
                                            topicName = topic.Name.GetText(NavigationLanguage);
                                        else
                                            topicName = ResourceString(NavigationLanguage, "AdminTool.Test.TopicDeleted");
                                    }
                                    XmlElement cell = ValueColumn(xhtml, 0, ResultStyles.TopicColumnCSS, string.Empty,
                                                                  topicName);
                                    cell.SetAttribute("nowrap", "true");
                                    valueRow.AppendChild(cell);

                                    // e.g. score 3 and max 5 render as "3 <of> 5" with the
                                    // localized "of" word.
                                    string topicPoints = topicScore[topicId] + " " +
                                                         ResourceString(NavigationLanguage,
                                                                        "TasWebPlayer.ResultOf") + " " +
                                                         topicScoreMax[topicId];

                                    cell = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, string.Empty, topicPoints,
                                                       string.Empty);
                                    valueRow.AppendChild(cell);

                                    var topicPercentageValue = string.Empty;

                                    // GetInt turns the value into an int with 0 as the fallback,
                                    // so a value it cannot convert adds nothing to the totals.
                                    scoring += WELRODOR.Utils.CommonHelper.GetInt(topicScore[topicId], 0);
                                    scoringMax += WELRODOR.Utils.CommonHelper.GetInt(topicScoreMax[topicId], 0);

                                    // e.g. a topic percentage of 60 renders as "60 % ".
                                    topicPercentageValue = topicPercentage[topicId] + " % ";

                                    cell = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, string.Empty,
                                                       topicPercentageValue, string.Empty);
                                    valueRow.AppendChild(cell);

                                    resultTable.AppendChild(valueRow);
                                }
                                // A 1px rule spanning three columns closes the topic list.
                                resultTable.AppendChild(HrRow(xhtml, 3, 1));
                            }
                            else if (testSession.ResultCalculationMode == TestSession.TestResultCalulcationMode.BySubjectGroup)
                            {
                                // Maps each subject group id to its distinct topic ids, in the
                                // order the questions first name them.
                                var topicListDictionary = new Dictionary<Guid, List<Guid>>();
                                testSession.GetTopicsQuestionCount();
                                testSession.GetTopicsCorrectQuestionCount();
                                var topicScorePercentage = testSession.GetTopicsScorePercentage();
                                var subjectScorePercentage = testSession.GetSubjectGroupScorePercentage();
                                var topicScoreMax = testSession.GetTopicScoreMax();
                                var topicScore = testSession.GetTopicScore();

                                // Unlike the topic loop above, null question slots are not skipped
                                // here, so every entry of SessionQuestions must be a question.
                                foreach (TestSessionPart testSessionPart in testSession.Parts)
                                {
                                    foreach (TestSessionQuestion tsq in testSessionPart.SessionQuestions)
                                    {
                                        if (topicListDictionary.ContainsKey(tsq.SubjectGroupId))
                                        {
                                            if (!topicListDictionary[tsq.SubjectGroupId].Contains(tsq.TopicId))
                                                topicListDictionary[tsq.SubjectGroupId].Add(tsq.TopicId);
                                        }
                                        else
                                        {
                                            topicListDictionary[tsq.SubjectGroupId] = new List<Guid>();
                                            topicListDictionary[tsq.SubjectGroupId].Add(tsq.TopicId);
                                        }
                                    }
                                }

                                // For each subject group: a header row with the group name, one
                                // indented row per topic, a rule, then a sum row for the group.
                                foreach (Guid subjectGroupId in topicListDictionary.Keys)
                                {
                                    // topicCount starts at 1 so the group header is written only
                                    // before the first topic of each group.
                                    var topicCount = 1;
                                    var subjectGroupScoring = 0;
                                    var subjectGroupScoringMax = 0;

                                    foreach (Guid topicId in topicListDictionary[subjectGroupId])
                                    {
                                        XmlElement valueRow = ValueRow(xhtml);

                                        string topicName = string.Empty;

                                        if (topicListDictionary.Keys.Count >= 1)
                                        {
                                            // A subject group that cannot be loaded gets no header
                                            // row, but its topic rows are still rendered.
                                            var subjectGroup = _dataLayer.GetSingleQuestionCategory(subjectGroupId);
                                            if (subjectGroup != null && topicCount == 1)
                                            {
                                                topicName = subjectGroup.Name.GetText(NavigationLanguage) + ":";

                                                XmlElement valueRowSubjectGroup = ValueRow(xhtml);
                                                // colspan 4 lets the group name, e.g. "Fire
                                                // safety:", run across the whole row.
                                                XmlElement cellSubjectGroup = ValueColumn(xhtml, 4, ResultStyles.TopicColumnCSS, string.Empty,
                                                                              topicName);

                                                valueRowSubjectGroup.AppendChild(cellSubjectGroup);

                                                resultTable.AppendChild(valueRowSubjectGroup);
                                            }
                                        }

                                        var topicNameString = string.Empty;
                                        if (topicId != Guid.Empty)
                                        {
                                            var topic = _dataLayer.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                                            if (topic != null)
                                                topicNameString = topic.Name.GetText(NavigationLanguage);
                                            else
                                                topicNameString = ResourceString(NavigationLanguage, "AdminTool.Test.TopicDeleted");
                                        }

                                        XmlElement cell = ValueColumn(xhtml, 0, ResultStyles.TopicColumnCSS, "padding-left: 10px;", topicNameString);
                                        cell.SetAttribute("nowrap", "true");

                                        valueRow.AppendChild(cell);

                                        string topicPoints = "" + topicScore[topicId] + " " +
                                                             ResourceString(NavigationLanguage,
                                                                            "TasWebPlayer.ResultOf") + " " +
                                                             topicScoreMax[topicId];

                                        cell = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, string.Empty, topicPoints,
                                                           string.Empty);
                                        valueRow.AppendChild(cell);

                                        string topicPercentageValue = topicScorePercentage[topicId] + " % ";

                                        topicPercentageValue = topicScorePercentage[topicId] + " % ";

                                        cell = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, string.Empty,
                                                           topicPercentageValue, string.Empty);
                                        valueRow.AppendChild(cell);

                                        // Group sums use the raw topic values, while the overall
                                        // max below goes through GetInt like in the ByTopic
                                        // branch.
                                        subjectGroupScoring += topicScore[topicId];
                                        subjectGroupScoringMax += topicScoreMax[topicId];

                                        scoringMax += WELRODOR.Utils.CommonHelper.GetInt(topicScoreMax[topicId], 0);

                                        ++topicCount;
                                        resultTable.AppendChild(valueRow);
                                    }


                                    resultTable.AppendChild(HrRow(xhtml, 3, 1));
                                    {
                                        XmlElement valueRow = ValueRow(xhtml);
                                        // Sum label chosen by view, e.g. "Sum:", indented to line
                                        // up with the topic rows.
                                        XmlElement cell = ValueColumn(xhtml, 0, ResultStyles.TopicColumnCSS, "padding-left: 10px;",
                                                                      ResourceString(NavigationLanguage,
                                                                                     options.RenderForLearnerView ? "Learner.Test.Sum" : "AdminTool.Test.Sum") +
                                                                      ":");
                                        valueRow.AppendChild(cell);

                                        // e.g. topics with 3 of 5 and 4 of 4 give "7 <of> 9".
                                        cell = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, string.Empty,
                                                           subjectGroupScoring + " " + ResourceString(NavigationLanguage, "TasWebPlayer.ResultOf") + " " +
                                                           subjectGroupScoringMax, string.Empty);
                                        valueRow.AppendChild(cell);

                                        // The group percentage comes from the session, not from
                                        // the sums above.
                                        cell = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, string.Empty,
                                            subjectScorePercentage[subjectGroupId] + " %", string.Empty);
                                        valueRow.AppendChild(cell);

                                        resultTable.AppendChild(valueRow);

                                        resultTable.AppendChild(EmptyRow(xhtml, "", 5, 30));

                                        // Only the group sum is added to the overall score; the
                                        // max has already been added topic by topic.
                                        scoring += subjectGroupScoring;
                                    }
                                }
                                // A 3px rule closes all subject groups before the total row.
                                resultTable.AppendChild(HrRow(xhtml, 3, 3));
                            }

                            mainDiv.AppendChild(resultTable);
                        }
                        // Same visibility rule as for the results section, using skipSummary.
                        if ((!skipSummary && !useResultPageText) || !Options.RenderForTasPlayer)
                        {
                            // Despite its name this is a TR row, appended to resultTable below.
                            XmlElement summaryTable = ValueRow(xhtml);

                            string currentDate;

                            // A missing end date becomes DateTime.MinValue, which selects the
                            // total text without a date.
                            DateTime endDate = testSession.EndDate.GetValueOrDefault(DateTime.MinValue);
                            if (endDate != DateTime.MinValue)
                                currentDate = string.Format(ResourceString(NavigationLanguage, "TasWebPlayer.TotalResultDate"),
                                                            endDate.ToString("d",
                                                                         GetCultureInfo(NavigationLanguage)));
                            else
                                currentDate =
                                    string.Format(ResourceString(NavigationLanguage, "TasWebPlayer.TotalResult"));


                            XmlElement summaryResult = ValueColumn(xhtml, 0, ResultStyles.ResultsCSS, "margin-top: 30px; margin-bottom: 0px;", currentDate + ":");
                            summaryTable.AppendChild(summaryResult);

                            // Without any maximum score only the label cell is shown; the guard
                            // also keeps Decimal.Divide from dividing by zero.
                            if (scoringMax > 0)
                            {
                                summaryResult = ValueColumn(xhtml, 0, ResultStyles.TestResultHeaderCSS, string.Empty, scoring.ToString() + " " +
                                                ResourceString(NavigationLanguage, "TasWebPlayer.ResultOf") + " " + scoringMax, string.Empty);
                                summaryTable.AppendChild(summaryResult);

                                // Rounded to two decimals before scaling, with ties to even: 7 of
                                // 9 gives 0.7777… → 0.78 → 78, and 1 of 8 gives 0.125 → 0.12 → 12.
                                double percentage = (double)(Math.Round(Decimal.Divide(scoring, scoringMax), 2, MidpointRounding.ToEven) * 100);
                                summaryResult = ValueColumn(xhtml, 0, ResultStyles.TestResultHeaderCSS, string.Empty, percentage + " %", string.Empty);
                                summaryTable.AppendChild(summaryResult);
                            }
                            resultTable.AppendChild(summaryTable);

                            XmlElement testPassedTextParagraph = xhtml.CreateElement("P");
                            testPassedTextParagraph.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                            testPassedTextParagraph.SetAttribute(ATTR_CLASS, ResultStyles.UserDataCSS);

                            // InnerText escapes the text, e.g. "<passed text>  Passed." with the
                            // hyphen removed from the separator.
                            testPassedTextParagraph.InnerText = ResourceString(NavigationLanguage,
                                                                        "TestResultsRendering.TestWasPassed")
                                                          + " " + seperator.Replace("-", "") + ".";

                            mainDiv.AppendChild(testPassedTextParagraph);

                            // The grade paragraph follows only when a named grade was found, after
                            // a line break.
                            if (!String.IsNullOrEmpty(testGrade))
                            {
                                mainDiv.AppendChild(xhtml.CreateElement("BR"));

                                var testGradeTextParagraph = xhtml.CreateElement("P");
                                testGradeTextParagraph.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                                testGradeTextParagraph.SetAttribute(ATTR_CLASS, ResultStyles.UserDataCSS);
                                testGradeTextParagraph.InnerText = testGrade;

                                mainDiv.AppendChild(testGradeTextParagraph);
                            }
                        }

                        // show wrong question on tasPlayer
                        if (displayWrongQuestions && CurrentTest != null && CurrentTest.ShowWrongQuestions)
                        {
                            RenderWrongQuestions(xhtml, mainDiv);
                        }
                    }
                }
            }

            // The DIV becomes the document root only now, after all children are in place.
            xhtml.AppendChild(mainDiv);

            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "  ";
            // No XML declaration, so the output can be embedded in a page; two-space indentation.
            settings.OmitXmlDeclaration = true;

            var v = new StringBuilder();
            // The whole fragment is written to a StringBuilder first and then to w in a single
            // Write call.
            using (var writer = XmlWriter.Create(v, settings))
            {
                xhtml.WriteTo(writer);
                writer.Flush();
                w.Write(v.ToString());
            }
        }

        /// <summary>
        /// Replaces the seminar placeholders in msg with the training's title and dates and the
        /// trainer's names; static, so it can be used by other renderers with their own user.
        /// </summary>
        public static string RenderTrainingInfo(string msg, Guid trainingId, Guid trainerId, IAppUser user)
        {
            try
            {
                // Seminar title and dates are filled only when a training is set; otherwise those
                // tokens stay in the text.
                if (trainingId != Guid.Empty)
                {
                    var trainingRow = BOTraining.Select(user.MandantId, trainingId);
                    // The title is escaped because callers parse the result as XML.
                    msg = msg.Replace("[seminar title]", System.Security.SecurityElement.Escape(trainingRow["title"].ToString()));
                    // Dates use the "d" short pattern of the user's culture, not the navigation
                    // language used elsewhere.
                    msg = msg.Replace("[seminar startDate]", Convert.ToDateTime(trainingRow["startDate"]).ToString("d", user.CultureInfo.DateTimeFormat));
                    msg = msg.Replace("[seminar endDate]", Convert.ToDateTime(trainingRow["endDate"]).ToString("d", user.CultureInfo.DateTimeFormat));
                }
                if (trainerId != Guid.Empty)
                {
                    // GetTrainerOrUser is asked for a row by id; the first and last names are
                    // escaped for the XML parse.
                    var trainerRow = BOTrainers.GetTrainerOrUser(trainerId);
                    msg = msg.Replace("[seminar trainerfn]", System.Security.SecurityElement.Escape(trainerRow["firstName"].ToString()));
                    msg = msg.Replace("[seminar trainerln]", System.Security.SecurityElement.Escape(trainerRow["lastName"].ToString()));
                }
                else
                {
                    // Without a trainer, the name tokens become "---" so they never show up as raw
                    // placeholders.
                    msg = msg.Replace("[seminar trainerfn]", "---");
                    msg = msg.Replace("[seminar trainerln]", "---");
                }
            }
            catch (IndexOutOfRangeException e)
            {
                log.Debug(string.Format("Failure in RenderTrainingInfo(--, {0}, {1}, {2})", trainingId, trainerId, user.Name), e);

            }
            // Returns the text with whatever replacements succeeded.
            return msg;
        }

        /// <summary>
        /// Appends a headline and one entry per incorrectly answered question of CurrentTestSession
        /// to mainDiv; entries are links or plain paragraphs depending on the mandator setting.
        /// </summary>
        private void RenderWrongQuestions(XmlDocument xhtml, XmlElement mainDiv)
        {
            // show wrong answers
            var wrongQNumber = 0;
            var wrongDiv = xhtml.CreateElement("P");
            var wrongNativeDiv = xhtml.CreateElement("P");

            //rendering summary for wrong answers
            foreach (TestSessionPart tsp in CurrentTestSession.Parts)
            {
                var incorrectIds = new List<Guid>();
                var quests = new List<TestSessionQuestion>();
                // The part decides which of its questions are incorrect; matching is by the
                // question's Id.
                incorrectIds = tsp.GetIncorrectQuestionIds();

                foreach (TestSessionQuestion tsq in tsp.SessionQuestions)
                {
                    string _text = "";
                    if (incorrectIds.Contains(tsq.Id))
                    {
                        // On the first wrong question the headline paragraph is added and the
                        // initial paragraph is styled for use by the first plain entry.
                        if (wrongQNumber == 0)
                        {
                            wrongDiv.SetAttribute(ATTR_STYLE, "margin-top: 30px; margin-bottom: 0px");
                            wrongDiv.SetAttribute(ATTR_CLASS, ResultStyles.TestNameCSS);
                            wrongDiv.InnerText =
                                ResourceString(NavigationLanguage, "TasWebPlayer.WrongAnswersOverview");
                            mainDiv.AppendChild(wrongDiv);

                            wrongNativeDiv.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                            wrongNativeDiv.SetAttribute(ATTR_CLASS, ResultStyles.ContentCSS);
                        }
                        // Question text in the navigation language, set through InnerText and
                        // therefore escaped.
                        _text = tsq.Question.Name.GetText(NavigationLanguage);
                        Mandator m = null;
                        // The mandator can only be loaded with a DataLayerDb; with other data
                        // layers entries are always plain paragraphs.
                        if (_dataLayer is DataLayerDb)
                            m = BOMandator.GetMandator(AppUser.MandantId);
                        // With the mandator's TestsystemTestergebnisLinkFalscheAntworten flag set,
                        // each entry becomes a link that opens a popup with the answer details.
                        if (m != null && m.TestsystemTestergebnisLinkFalscheAntworten)
                        {
                            wrongNativeDiv = xhtml.CreateElement("a");
                            wrongNativeDiv.SetAttribute(ATTR_CLASS, ResultStyles.ContentCSS);
                            var url =
                                string.Format(
                                    "javascript:void(window.open('{0}LearnerDesktop/WrongAnswersDetails.aspx?question_id={1}', 'popup', 'height=400,width=500,location=no,scrollbars=no,resizable=yes'));",
                                    Options.RootUrl,
                                    tsq.Id);
                            wrongNativeDiv.SetAttribute("href", url);

                            wrongNativeDiv.InnerText = _text;
                            mainDiv.AppendChild(wrongNativeDiv);

                            // An empty styled paragraph follows each link, which puts the next
                            // entry on its own line.
                            wrongNativeDiv = xhtml.CreateElement("P");
                            wrongNativeDiv.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                            wrongNativeDiv.SetAttribute(ATTR_CLASS, ResultStyles.ContentCSS);

                            mainDiv.AppendChild(wrongNativeDiv);
                        }
                        else
                        {
                            wrongNativeDiv.InnerText = _text;
                            mainDiv.AppendChild(wrongNativeDiv);
                        }

                        // A fresh styled paragraph is prepared for the next entry, because the
                        // previous one is already attached to mainDiv.
                        wrongNativeDiv = xhtml.CreateElement("P");
                        wrongNativeDiv.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                        wrongNativeDiv.SetAttribute(ATTR_CLASS, ResultStyles.ContentCSS);

                        ++wrongQNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the part maxima over every part of every session in the list; an empty list gives
        /// 0.
        /// </summary>
        public int GetScoringMax(List<TestSession> tsList)
        {
            int scoringMax = 0;

            foreach (TestSession testSession in tsList)
            {
                foreach (TestSessionPart tsp in testSession.Parts)
                {
                    scoringMax += tsp.GetScoringMax();
                }
            }

            return scoringMax;
        }

        /// <summary>
        /// Adds the part scores over every part of every session in the list; an empty list gives
        /// 0.
        /// </summary>
        public int GetScoring(List<TestSession> tsList)
        {
            int scoring = 0;

            foreach (TestSession testSession in tsList)
            {
                foreach (TestSessionPart tsp in testSession.Parts)
                {
                    // Question score
                    scoring += tsp.GetScoring();
                }
                
            }

            return scoring;
        }

        /// <summary>
        /// Overall percentage for several sessions, rounded like the summary line: score 7 of max 9
        /// gives 78; a max of 0 gives 0.
        /// </summary>
        public decimal GetScoringPercentage(List<TestSession> tsList)
        {
            decimal percentage = 0;

            // The max is computed twice, once for the check and once for the division, each time
            // walking all parts.
            if (GetScoringMax(tsList) > 0)
                percentage = Decimal.Divide(GetScoring(tsList), GetScoringMax(tsList));

            return Math.Round(percentage, 2, MidpointRounding.ToEven) * 100;
        }

        /// <summary>
        /// Creates a TABLE with border, cellpadding and cellspacing set to 0; an empty class, width
        /// or height leaves that attribute out.
        /// </summary>
        protected static XmlElement CreateTable(XmlDocument xhtml, string CSS, string width, string height)
        {
            var resultTable = xhtml.CreateElement("TABLE");

            if (CSS != string.Empty)
                resultTable.SetAttribute(ATTR_CLASS, CSS);

            resultTable.SetAttribute("border", "0");
            resultTable.SetAttribute("cellpadding", "0");
            resultTable.SetAttribute("cellspacing", "0");

            if (width != string.Empty)
                resultTable.SetAttribute("width", width);
            if (height != string.Empty)
                resultTable.SetAttribute("height", height);

            return resultTable;
        }

        /// <summary>
        /// Every row gets width 100%, including the spacer and rule rows built from it.
        /// </summary>
        protected static XmlElement ValueRow(XmlDocument xhtml)
        {
            XmlElement valueRow = xhtml.CreateElement("TR");
            valueRow.SetAttribute("width", "100%");
            return valueRow;
        }

        /// <summary>
        /// Shortcut with no alignment and the value added as escaped text.
        /// </summary>
        protected static XmlElement ValueColumn(XmlDocument xhtml, int colspan, string css, string style, string value)
        {
            return ValueColumn(xhtml, colspan, css, style, value, string.Empty);
        }

        /// <summary>
        /// Shortcut with the value added as escaped text.
        /// </summary>
        protected static XmlElement ValueColumn(XmlDocument xhtml, int colspan, string css, string style, string value,
                                              string align)
        {
            return ValueColumn(xhtml, colspan, css, style, value, align, false);
        }

        /// <summary>
        /// Builds a TD; colspan is set only when above 0, and empty align, css or style strings are
        /// left out.
        /// </summary>
        protected static XmlElement ValueColumn(XmlDocument xhtml, int colspan, string css, string style,
                                                string value, string align, bool addValueAsXML)
        {
            XmlElement cell = xhtml.CreateElement("TD");

            if (colspan > 0)
            {
                cell.SetAttribute("colspan", colspan.ToString());
            }

            if (align != string.Empty)
            {
                cell.SetAttribute("align", align);
            }

            if (css != string.Empty)
            {
                cell.SetAttribute(ATTR_CLASS, css);
            }

            // With addValueAsXML the value is parsed as markup and must be well formed; otherwise
            // InnerText escapes it, e.g. "a<b" stays literal text.
            if (addValueAsXML)
            {
                cell.InnerXml = value;
            }
            else
            {
                cell.InnerText = value;
            }

            if (style != string.Empty)
            {
                cell.SetAttribute(ATTR_STYLE, style);
            }

            return cell;
        }

        /// <summary>
        /// Spacer row with one cell; a positive height becomes a style such as "height: 15px;",
        /// otherwise the cell gets &amp;nbsp; as content.
        /// </summary>
        protected static XmlElement EmptyRow(XmlDocument xhtml, string css, int colspan, int height)
        {
            XmlElement emptyRow = ValueRow(xhtml);
            XmlElement valueCell = xhtml.CreateElement("TD");
            emptyRow.AppendChild(valueCell);

            if (colspan > 0)
            {
                valueCell.SetAttribute("colspan", colspan.ToString());
            }

            if (css != string.Empty)
            {
                valueCell.SetAttribute(ATTR_CLASS, css);
            }


            if (height > 0)
            {
                valueCell.SetAttribute(ATTR_STYLE, string.Format("height: {0}px;", height));
            }
            else
            {
                valueCell.InnerXml = "&nbsp;";
            }

            return emptyRow;
        }

        /// <summary>
        /// Spacer row without a height, i.e. the &amp;nbsp; variant.
        /// </summary>
        protected static XmlElement EmptyRow(XmlDocument xhtml, string css, int colspan)
        {
            return EmptyRow(xhtml, css, colspan, 0);
        }

        /// <summary>
        /// DIV spacer that always contains &amp;nbsp;; a positive height also sets its height
        /// style.
        /// </summary>
        protected static XmlElement EmptyLine(XmlDocument xhtml, string css, int height)
        {
            XmlElement valueCell = xhtml.CreateElement("DIV");

            if (css != string.Empty)
            {
                valueCell.SetAttribute(ATTR_CLASS, css);
            }

            if (height > 0)
            {
                valueCell.SetAttribute(ATTR_STYLE, string.Format("height: {0}px;", height));
            }

            valueCell.InnerXml = "&nbsp;";

            return valueCell;
        }

        /// <summary>
        /// Row with one cell holding an HR; the height is used for both border width and height,
        /// e.g. 3 gives "border-width: 3px;height:3px".
        /// </summary>
        private static XmlElement HrRow(XmlDocument xhtml, int colspan, int height)
        {
            XmlElement hr = ValueRow(xhtml);

            // The cell spans colspan columns so the rule crosses the whole table.
            XmlElement cell = ValueColumn(xhtml, colspan, string.Empty, string.Empty, string.Empty);
            XmlElement hrRow = xhtml.CreateElement("HR");

            hrRow.SetAttribute(ATTR_STYLE, string.Format("border-width: {0}px;height:{0}px", height));
            cell.AppendChild(hrRow);

            hr.AppendChild(cell);

            return hr;
        }

        /// <summary>
        /// With a DataLayerDb and a language id of 0 or more, the text comes from the mandator's
        /// resources in that language; otherwise from the app user's resources in the user's own
        /// language.
        /// </summary>
        private string ResourceString(int language_id, string key)
        {
            if (_dataLayer is DataLayerDb)
            {
                var mandator = BOMandator.GetMandator(AppUser.MandantId);
                {
                    if (language_id > -1)
                        return mandator.ResourceString(language_id, key);
                }
            }
            return AppUser.ResourceString(key);
        }

        /// <summary>
        /// Culture for date formatting: the navigation language when its id is 0 or more, otherwise
        /// the app user's language.
        /// </summary>
        private System.Globalization.CultureInfo GetCultureInfo(int language_id)
        {
            if (language_id > -1)
                return new System.Globalization.CultureInfo(LanguagePrefs.GetLanguageStringByLanguageId(language_id));
            return new System.Globalization.CultureInfo(LanguagePrefs.GetLanguageStringByLanguageId(AppUser.LanguageId));
        }
    }
}
