/*
 * Builds the splash text shown before a test session starts or while it is paused or between
 * parts. StartText is the single public entry: with no session yet it picks a message from the
 * context's test, flags and mode, and with a session it picks one from the session state. The
 * helpers fill a localized resource string, or the test's own start page text, with counts, time
 * limits, topics, trial counts and training details. Each helper that fills placeholders ends by
 * passing its text through RemoveUnusedPH. The static DataLayer instance is shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.Tas.ReactRendering
{
    /// <summary>
    /// Builds the text shown to the learner before a test session starts or between its parts.
    /// </summary>
    public class TestStart
    {
        /// <summary>
        /// Every placeholder token the helpers know. RemoveUnusedPH blanks any of these still left
        /// in the text, so a message never shows a raw token such as "[testpart-time7]" when the
        /// test has fewer parts. Per-part tokens are listed only for parts 1 to 9.
        /// </summary>
        private static string[] PLACEHOLDERS = new string[]
        {
            "{questionCount}", "{timeLimit}", "{minutes}", "{testparts}", "{testpart}",
            "[test name]", "[testmode]", "[topic]", "[number of questions]", "[testtime]", "[testparts]", "[number of trials]",
            "[testpart-time1]", "[testpart-time2]", "[testpart-time3]", "[testpart-time4]", "[testpart-time5]",
            "[testpart-time6]", "[testpart-time7]", "[testpart-time8]", "[testpart-time9]",
            "[testpart-questions1]", "[testpart-questions2]", "[testpart-questions3]", "[testpart-questions4]", "[testpart-questions5]",
            "[testpart-questions6]", "[testpart-questions7]", "[testpart-questions8]", "[testpart-questions9]",
            "[seminar title]", "[seminar trainerln]", "[seminar trainerfn]", "[seminar startDate]", "[seminar endDate]"
        };

        /// <summary>
        /// One database data layer shared by all callers. StartText passes it to the mode-specific
        /// helpers, and CreateTopicSelectionHtml uses it directly for category lookups.
        /// </summary>
        private static DataLayerDb DataLayer = new DataLayerDb();

        public TestStart()
        {
        }

        /// <summary>
        /// Returns the start (splash) text for the given execution context.
        /// </summary>
        public static string StartText(TestSessionContext executionContext)
        {
            StringBuilder html = new StringBuilder();

            // With no session yet, the first matching check below decides the text, so the order
            // of these branches sets their priority.
            if (executionContext.TestSession == null)
            {
                // A loaded test with zero questions shows the error message before any other
                // check.
                if (executionContext.Test != null && executionContext.Test.GetQuestionCount() == 0)
                {
                    html.Append(executionContext.AppUser.ResourceString("TasWebPlayer.NoQuestionsErrorMessage"));
                }
                else if (executionContext.CreateTestSessionNow || executionContext.IsGroupTest)
                {
                    html.Append(executionContext.AppUser.ResourceString("TasWebPlayer.LoadMessage"));
                }
                else if (executionContext.IsGroupTest)
                {
                    html.Append(CreateGroupTestHtml(executionContext));
                }
                else if (executionContext.Test == null || executionContext.Test.EnableTestPartSelection)
                {
                    html.Append(CreateTopicSelectionHtml(executionContext));
                }
                else if (executionContext.TestMode == TestSession.TestSessionMode.Poll)
                {
                    html.Append(CreatePollHtml(executionContext.Test, DataLayer, executionContext.AppUser as AppUser, null, null));
                }
                else if (executionContext.TestMode == TestSession.TestSessionMode.Feedback)
                {
                    html.Append(CreateFeedbackHtml(executionContext.Test, DataLayer, executionContext.AppUser as AppUser, executionContext.TrainingId, executionContext.TrainerId));
                }
                else
                {
                    html.Append(CreateNormalTestHtml(executionContext, DataLayer));
                }
            }
            else
            {
                // Once a session exists, its state alone picks the text. States without a case
                // here throw.
                switch (executionContext.TestSession.State)
                {
                    // A Ready session adds text only for group tests, so a ready single-user
                    // session yields an empty string.
                    case TestSession.TestSessionState.Ready:
                        if (executionContext.TestSession.GroupTest)
                        {
                            html.Append(CreateGroupTestHtml(executionContext));
                        }
                        break;

                    case TestSession.TestSessionState.Paused:
                        html.Append(executionContext.AppUser.ResourceString("TasWebPlayer.PauseBreak"));
                        // The countdown is shown only for a positive pause limit on the current
                        // part, and never for group tests.
                        if (executionContext.TestSession.CurrentPart != null
                            && executionContext.TestSession.CurrentPart.PauseTimeLimit.HasValue
                            && executionContext.TestSession.CurrentPart.PauseTimeLimit.Value > 0d
                            && !executionContext.TestSession.GroupTest)
                        {
                            html.Append("<br /><br />" + executionContext.AppUser.ResourceString("TasWebPlayer.PauseTextBeforeTimeLimit") + "&nbsp; <span id='timeLimit'></span> &nbsp;" + executionContext.AppUser.ResourceString("TasWebPlayer.PauseTextAfterTimeLimit"));
                            // The emitted script fills the timeLimit span by calling
                            // formatSeconds(timeLimit), so the page it lands in must define both.
                            html.Append("<script>document.getElementById('timeLimit').innerHTML = formatSeconds(timeLimit);</script>");
                        }
                        break;

                    case TestSession.TestSessionState.UserFinishedPart:
                        if (executionContext.TestSession.CurrentPart != null)
                        {
                            // The part is the last one when its index equals Count - 1. With 3
                            // parts, index 2 gets the last-part message and indexes 0 and 1 get
                            // the normal break message.
                            if (executionContext.TestSession.CurrentPartIndex == executionContext.TestSession.Parts.Count - 1)
                            {
                                html.Append(executionContext.AppUser.ResourceString("TasWebPlayer.UserFinishedLastPartBreak"));
                            }
                            else
                            {
                                html.Append(executionContext.AppUser.ResourceString("TasWebPlayer.UserFinishedPartBreak"));
                            }
                        }
                        break;

                    case TestSession.TestSessionState.FinishAnnounced:
                        html.Append(executionContext.AppUser.ResourceString("TasWebPlayer.FinishAnnounced"));
                        break;

                    // A finished session reuses the no-questions message.
                    case TestSession.TestSessionState.Finished:
                        html.Append(executionContext.AppUser.ResourceString("TasWebPlayer.NoQuestionsErrorMessage"));
                        break;

                    default:
                        throw new Exception("Incorrect session state for splash");
                }
            }

            return html.ToString();
        }

        /// <summary>
        /// Builds the standard ready message for a normal test by preparing a real session, so the
        /// question count and time limits come from the session's parts rather than the test
        /// definition. A test set not to use the standard text goes to CreateNormalTestSpecialHtml
        /// instead.
        /// </summary>
        private static string CreateNormalTestHtml(TestSessionContext executionContext, DataLayers.DataLayer dl)
        {
            // A null start page text is replaced with an empty string on the test object itself.
            if (executionContext.Test.StartPageText == null)
            {
                executionContext.Test.StartPageText = "";
            }

            // Here only UseStandardStartPageText decides, so even an empty custom text takes the
            // special path. The poll and feedback helpers also require the text to be non-empty.
            if (executionContext.Test != null && !executionContext.Test.UseStandardStartPageText)
            {
                return CreateNormalTestSpecialHtml(executionContext.Test, dl, executionContext.AppUser, executionContext.TrainingId, executionContext.TrainerId);
            }

            Test test;
            // The session is built only to read its question count and part time limits, and the
            // test out value is not used afterwards.
            TestSession session = TestSessionPreparer.CreateTestSession(dl, executionContext.AppUser.UserId, executionContext.TestId, executionContext.ModuleId, executionContext.EduOfferId, executionContext.TrainerId, executionContext.TrainingId, out test, null);

            string message = executionContext.AppUser.ResourceString("TasWebPlayer.ReadyMessage")
                .Replace("{questionCount}", session.GetQuestionCount().ToString())
                .Replace("[number of questions]", session.GetQuestionCount().ToString());

            // noTimeLimit stays true only if no part has a time limit value.
            bool noTimeLimit = true;
            foreach (TestSessionPart part in session.Parts)
            {
                if (part.TimeLimit.HasValue)
                {
                    noTimeLimit = false;
                }
            }

            if (noTimeLimit)
            {
                message = message.Replace("{timeLimit}", executionContext.AppUser.ResourceString("TasWebPlayer.NoTimeLimit"));
            }
            else if (session.Parts.Count == 1)
            {
                // With a single part, its limit is divided by 60d for {minutes}, so 5400 gives
                // "90" and 90 gives "1.5".
                message = message.Replace("{timeLimit}", executionContext.AppUser.ResourceString("TasWebPlayer.TimeLimit").Replace("{minutes}", (session.Parts[0].TimeLimit.Value / 60d).ToString()));
            }
            else
            {
                // With several parts, the text starts with the part-count sentence and gets one
                // segment per part, numbered from 1. For example, parts limited to 1800 and
                // unlimited give a "30" segment for part 1 and a no-limit segment for part 2.
                string partsText = executionContext.AppUser.ResourceString("TasWebPlayer.ReadyMessageTestparts").Replace("{testparts}", session.Parts.Count.ToString());
                int partNumber = 0;
                foreach (TestSessionPart part in session.Parts)
                {
                    partNumber++;
                    if (part.TimeLimit.HasValue)
                    {
                        partsText += executionContext.AppUser.ResourceString("TasWebPlayer.ReadyMessageTestpartTimeLimit").Replace("{testpart}", partNumber.ToString()).Replace("{minutes}", (part.TimeLimit.Value / 60d).ToString());
                    }
                    else
                    {
                        partsText += executionContext.AppUser.ResourceString("TasWebPlayer.ReadyMessageTestpartNoTimeLimit").Replace("{testpart}", partNumber.ToString());
                    }
                }
                message = message.Replace("{timeLimit}", partsText);
            }

            return RemoveUnusedPH(message);
        }

        /// <summary>
        /// Uses the test's custom start text only when it is non-empty and standard text is off.
        /// Otherwise it fills the poll message with the test's question count and does no
        /// placeholder cleanup.
        /// </summary>
        private static string CreatePollHtml(Test t, DataLayers.DataLayer dl, AppUser user, Guid? trainingId, Guid? trainerId)
        {
            if (!string.IsNullOrEmpty(t.StartPageText) && !t.UseStandardStartPageText)
            {
                return CreateNormalTestSpecialHtml(t, dl, user, trainingId, trainerId);
            }

            return user.ResourceString("TasWebPlayer.PollReadyMessage")
                .Replace("{questionCount}", t.GetQuestionCount().ToString())
                .Replace("[number of questions]", t.GetQuestionCount().ToString());
        }

        private static string CreateFeedbackHtml(Test t, DataLayers.DataLayer dl, AppUser user, Guid? trainingId, Guid? trainerId)
        {
            if (!string.IsNullOrEmpty(t.StartPageText) && !t.UseStandardStartPageText)
            {
                return CreateNormalTestSpecialHtml(t, dl, user, trainingId, trainerId);
            }

            return user.ResourceString("TasWebPlayer.FeedbackReadyMessage")
                .Replace("{questionCount}", t.GetQuestionCount().ToString())
                .Replace("[number of questions]", t.GetQuestionCount().ToString());
        }

        /// <summary>
        /// Same choice between custom and standard text, but this version builds the standard text
        /// from the test definition through CreateNormalTestHtmlBasicTest.
        /// </summary>
        private string CreateNormalTestHtml(Test t, TestSession ts, DataLayers.DataLayer dl, AppUser user)
        {
            if (!string.IsNullOrEmpty(t.StartPageText) && !t.UseStandardStartPageText)
            {
                return CreateNormalTestSpecialHtml(t, dl, user, null, null);
            }

            return CreateNormalTestHtmlBasicTest(t, ts, user);
        }

        private string CreateNormalTestHtmlBasicTest(Test t, TestSession ts, AppUser user)
        {
            List<TestPart> parts = t.TestParts;

            // A test-level limit is copied onto a lone part so the time-limit logic below sees it.
            // This changes that part.
            if (parts.Count == 1 && t.TimeLimit.HasValue)
            {
                parts[0].TimeLimit = t.TimeLimit;
            }

            // The session's question count replaces the test's count whenever a session is
            // supplied.
            int questionCount = t.GetQuestionCount();
            if (ts != null)
            {
                questionCount = ts.GetQuestionCount();
            }

            string message = user.ResourceString("TasWebPlayer.ReadyMessage")
                .Replace("{questionCount}", questionCount.ToString())
                .Replace("[number of questions]", questionCount.ToString());

            bool noTimeLimit = true;
            foreach (TestPart part in parts)
            {
                if (part.TimeLimit.HasValue)
                {
                    noTimeLimit = false;
                }
            }

            if (noTimeLimit)
            {
                message = message.Replace("{timeLimit}", user.ResourceString("TasWebPlayer.NoTimeLimit"));
            }
            else if (parts.Count == 1)
            {
                // Here the part limit is an integer divided by integer 60, so fractions are
                // dropped: 90 gives "1", not "1.5" as in the session-based variant.
                message = message.Replace("{timeLimit}", user.ResourceString("TasWebPlayer.TimeLimit").Replace("{minutes}", (parts[0].TimeLimit.Value / 60).ToString()));
            }
            else
            {
                string partsText = user.ResourceString("TasWebPlayer.ReadyMessageTestparts").Replace("{testparts}", parts.Count.ToString());
                int partNumber = 0;
                foreach (TestPart part in parts)
                {
                    partNumber++;
                    if (part.TimeLimit.HasValue)
                    {
                        partsText += user.ResourceString("TasWebPlayer.ReadyMessageTestpartTimeLimit").Replace("{testpart}", partNumber.ToString()).Replace("{minutes}", (part.TimeLimit.Value / 60).ToString());
                    }
                    else
                    {
                        partsText += user.ResourceString("TasWebPlayer.ReadyMessageTestpartNoTimeLimit").Replace("{testpart}", partNumber.ToString());
                    }
                }
                message = message.Replace("{timeLimit}", partsText);
            }

            return RemoveUnusedPH(message);
        }

        /// <summary>
        /// Fills the test's custom start page text with its mode, title, topics, question count,
        /// total and per-part times, trial count and optional training details, then blanks any
        /// leftover tokens.
        /// </summary>
        private static string CreateNormalTestSpecialHtml(Test t, DataLayers.DataLayer dl, IAppUser user, Guid? trainingId, Guid? trainerId)
        {
            string text = t.StartPageText;
            List<TestPart> parts = t.TestParts;

            // Any mode not listed leaves [testmode] replaced by an empty string.
            string modeText = string.Empty;
            switch (t.Mode)
            {
                case Test.TestMode.Exam:
                    modeText = user.ResourceString("Learner.Test.TestTypeExam");
                    break;
                case Test.TestMode.Exercise:
                    modeText = user.ResourceString("Learner.Test.TestTypeExercise");
                    break;
                case Test.TestMode.Poll:
                    modeText = user.ResourceString("Learner.Test.TestTypePoll");
                    break;
                case Test.TestMode.Feedback:
                    modeText = user.ResourceString("Learner.Test.TestTypeFeedback");
                    break;
            }

            text = text.Replace("[testmode]", modeText);
            text = text.Replace("[test name]", t.TitleForLearners);

            // Topic ids are collected once each across all parts and blocks, in first-seen order,
            // and then each is resolved to its category name in the user's language.
            StringBuilder topics = new StringBuilder();
            List<Guid> topicIds = new List<Guid>();
            foreach (TestPart part in parts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    if (!topicIds.Contains(block.TopicId))
                    {
                        topicIds.Add(block.TopicId);
                    }
                }
            }

            // A category that is missing or has no name adds no text for that topic.
            foreach (Guid topicId in topicIds)
            {
                if (topics.Length > 0)
                {
                    topics.Append(", ");
                }
                QuestionCategory category = dl.GetSingleQuestionCategory(topicId);
                if (category != null && category.Name != null)
                {
                    topics.Append(category.Name.GetText(user.LanguageId));
                }
            }

            text = text.Replace("[topic]", topics.ToString());
            text = text.Replace("[number of questions]", t.GetQuestionCount().ToString());

            // With more than one part, the total time is the sum of the part limits, ignoring
            // unlimited parts. Otherwise the test-level limit is used. Parts of 600 and 900 give
            // 1500.
            int totalSeconds = 0;
            if (parts.Count > 1)
            {
                foreach (TestPart part in parts)
                {
                    if (part.TimeLimit.HasValue)
                    {
                        totalSeconds += part.TimeLimit.Value;
                    }
                }
            }
            else if (t.TimeLimit.HasValue)
            {
                totalSeconds = t.TimeLimit.Value;
            }

            string testTime = string.Empty;
            // A total of zero, from no limits at all, shows the no-time-limit text instead of "0".
            if (totalSeconds == 0)
            {
                testTime = user.ResourceString("TasWebPlayer.NoTimeLimit");
            }
            else
            {
                // Integer division truncates: 1500 gives "25" and 150 gives "2".
                testTime = (totalSeconds / 60).ToString();
            }

            text = text.Replace("[testtime]", testTime);
            text = text.Replace("[testparts]", parts.Count.ToString());

            // The trial text counts the current attempt. With 2 earlier executions and a maximum
            // of 3, it reads "3. " followed by the TimespanStart text, "3" and the PossibleCalls
            // text. The count query needs the data layer to be a DataLayerDb.
            if (t.MaximumExecutions.HasValue)
            {
                DataLayerDb dataLayerDb = dl as DataLayerDb;
                int executionCount = dataLayerDb.GetTestExecutionCount(t.Id.Value, user.UserId);
                text = text.Replace("[number of trials]", string.Format("{0}. {1} {2} {3}",
                    executionCount + 1,
                    user.ResourceString("AdminTool.General.TimespanStart"),
                    t.MaximumExecutions.Value,
                    user.ResourceString("TasWebPlayer.PossibleCalls")));
            }
            else
            {
                text = text.Replace("[number of trials]", user.ResourceString("TasWebPlayer.Unlimited"));
            }

            // Per-part tokens are numbered from 1 in part order. Tokens for parts the test lacks
            // are left for RemoveUnusedPH.
            int partNumber = 1;
            foreach (TestPart part in parts)
            {
                if (part.TimeLimit.HasValue)
                {
                    text = text.Replace(string.Format("[testpart-time{0}]", partNumber), (part.TimeLimit.Value / 60).ToString());
                }
                else
                {
                    text = text.Replace(string.Format("[testpart-time{0}]", partNumber), user.ResourceString("TasWebPlayer.NoTimeLimit"));
                }
                text = text.Replace(string.Format("[testpart-questions{0}]", partNumber), part.GetQuestionCount().ToString());
                partNumber++;
            }

            // Training details are rendered only when both a training id and a trainer id are
            // present.
            if (trainingId.HasValue && trainerId.HasValue)
            {
                text = TestResultsRendering.RenderTrainingInfo(text, trainingId.Value, trainerId.Value, user);
            }

            return RemoveUnusedPH(text);
        }

        /// <summary>
        /// Blanks every token in PLACEHOLDERS that is still present. Text outside the listed tokens
        /// stays unchanged.
        /// </summary>
        private static string RemoveUnusedPH(string msg)
        {
            foreach (string placeholder in PLACEHOLDERS)
            {
                if (msg.Contains(placeholder))
                {
                    msg = msg.Replace(placeholder, "");
                }
            }
            return msg;
        }

        private static string CreateGroupTestHtml(TestSessionContext ExecutionContext)
        {
            return ExecutionContext.AppUser.ResourceString("TasWebPlayer.GroupTestReadyMessage");
        }

        /// <summary>
        /// Builds a table with one row per question block, showing the topic name and a select of
        /// how many questions to take from it. It returns an empty string when no test is loaded.
        /// </summary>
        private static string CreateTopicSelectionHtml(TestSessionContext ExecutionContext)
        {
            if (ExecutionContext.Test == null)
            {
                return string.Empty;
            }

            StringBuilder html = new StringBuilder();
            html.Append(ExecutionContext.AppUser.ResourceStringWithSeparator("TasWebPlayer.TopicSelectionReadyMessage"));
            html.Append("<br /><br /><table border='0' class=\"TasWebPlayer_SplashText\">");

            foreach (TestPart part in ExecutionContext.Test.TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    // The direct cast requires each block's category to be a topic. A null result
                    // skips the row.
                    QuestionCategoryTopic topic = (QuestionCategoryTopic)DataLayer.GetQuestionCategory(block.TopicId, new SerializeOptions(false, 0));
                    if (topic != null)
                    {
                        html.Append("<tr>");
                        html.Append("<td>");
                        if (topic.Name != null)
                        {
                            html.Append(topic.Name.GetText(ExecutionContext.AppUser.LanguageId));
                        }
                        html.Append("</td>");
                        html.Append("<td>");
                        // Each select is named by the topic id, so the submitted form carries one
                        // count per topic under that name.
                        html.Append("<select name='" + topic.Id.ToString() + "' style=\"width:50px\">");

                        // Options go up in steps of 5 below the block's count, with 0 selected. A
                        // count of 12 gives 0, 5 and 10.
                        int questionCount = block.GetQuestionCount();
                        for (int count = 0; count < questionCount; count += 5)
                        {
                            if (count == 0)
                            {
                                html.Append(string.Format("<option value='{0}' selected='selected'>{0}</option>", count));
                            }
                            else
                            {
                                html.Append(string.Format("<option value='{0}'>{0}</option>", count));
                            }
                        }
                        // The full count is always added last, so 12 gives 0, 5, 10, 12 and 10
                        // gives 0, 5, 10. A count of 0 yields a single "0" option that is not
                        // marked selected.
                        html.Append(string.Format("<option value='{0}'>{0}</option>", questionCount));
                        html.Append("</select>");
                        html.Append("</td>");
                        html.Append("</tr>");
                    }
                }
            }

            html.Append("</table>");
            return html.ToString();
        }
    }
}
