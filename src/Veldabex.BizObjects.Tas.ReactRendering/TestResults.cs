/*
 * Builds the data for a finished test's result page from a TestSession. It produces a list of
 * wrongly answered questions with optional detail-popup links, the test's result text with its
 * placeholders filled in, and per-topic or per-subject-group point rows. The three static methods
 * keep no state of their own. Each one walks the session's parts and questions, resolves category
 * names through the supplied DataLayer, and localizes text through the AppUser's language id and
 * resource strings. The returned LinkContext, GroupResultContext and TopicResultContext objects
 * carry ready-made strings.
 */
using System;
using WELRODOR;
using WELRODOR.Data;
using WELRODOR.Utils;
using System.Data.SqlClient;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Orders;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.Core.DTO;
using Veldabex.Core.DTO.TasPlayer;
using Veldabex.Utils.String;
using System.Collections.Generic;
using System.Text;

namespace Veldabex.BizObjects.Tas.ReactRendering
{
    public class TestResults
    {
        /// <summary>
        /// Needed for the WrongQuestions-list on the result page.
        /// </summary>
        public static List<LinkContext> WrongQuestions(TestSession ts, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, AppUser user, string appPathRoot)
        {
            // Links come out in part order and, within each part, in question order.
            List<LinkContext> result = new List<LinkContext>();
            int i = 0;
            foreach (TestSessionPart part in ts.Parts)
            {

                List<Guid> lstIncorrectQuestionIds = new List<Guid>();
                // Incorrect ids are fetched per part, and only that part's questions are checked
                // against them.
                lstIncorrectQuestionIds = part.GetIncorrectQuestionIds();

                foreach (TestSessionQuestion question in part.SessionQuestions)
                {
                    string title = "";
                    //If the question is not answered correctly.
                    if (lstIncorrectQuestionIds.Contains(question.Id))
                    {
                        // The link text is the question name in the user's language.
                        title = question.Question.Name.GetText(user.LanguageId);
                        Veldabex.Core.DTO.TasPlayer.LinkContext _link = new Veldabex.Core.DTO.TasPlayer.LinkContext()
                        {
                            title = title
                        };
                        Mandator _mandator = null;
                        // The mandator is looked up only when the data layer is a DataLayerDb;
                        // with any other DataLayer the link is added without a url.
                        if (dl is Veldabex.BizObjects.Tas.DataLayers.DataLayerDb)
                        {
                            _mandator = BOMandator.GetMandator(user.MandantId);
                        }

                        if (_mandator != null)
                        {
                            // The mandator's setting decides whether a wrong question links to its
                            // answer details.
                            if (_mandator.TestsystemTestergebnisLinkFalscheAntworten)
                            {
                                // Builds a javascript: url that opens WrongAnswersDetails.aspx for
                                // this question id in a 500 by 400 window named popup. appPathRoot
                                // is concatenated directly in front of LearnerDesktop, so it needs
                                // its trailing slash.
                                string url = "javascript:void(window.open('" + appPathRoot + "LearnerDesktop/WrongAnswersDetails.aspx?question_id="
                                    + question.Id + "', " + "'popup', 'height=400,width=500,location=no,scrollbars=no,resizable=yes'));";
                                _link.url = url;
                                                
                            }
                        }
                        result.Add(_link);
                        i++;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Return the percentage display properly based on wheter test has the result.
        /// </summary>
        public static string CustomTestResult(TestSession ts, Test testInfo, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, AppUser user)
        {
            // Placeholders are filled with plain string Replace, which is case-sensitive and
            // substitutes every occurrence. Example: '[correct questions] of [number of
            // questions]' with 7 correct out of 10 questions becomes '7 of 10'.
            string pageText = testInfo.ResultPageText;
            string s = "[correct questions]";

            int questionCount = ts.GetCorrectQuestionCount();
            string converted = pageText.Replace(s, questionCount.ToString());
            s = "[number of questions]";
            questionCount = ts.GetQuestionCount();
            converted = converted.Replace(s, questionCount.ToString());
            // [name] is resolved from the session's user id within the test's mandator.
            converted = converted.Replace("[name]", BOUser.GetUserName(ts.UserId.GetInt(0), testInfo.MandatorId));
            converted = converted.Replace("[test name]", testInfo.TitleForLearners);
            // Without an end date on the current part, the [date] placeholder stays in the text
            // unchanged. Otherwise the date is formatted with the user's ShortDateFormatString
            // resource.
            if (ts.CurrentPart.EndDate.HasValue)
            {
                converted = converted.Replace("[date]", ts.CurrentPart.EndDate.Value.ToString(user.ResourceString("ShortDateFormatString")));
            }
            // Topic(s) on result page
            StringBuilder sb = new StringBuilder();
            // Collects the distinct topic ids of all parts in first-seen order; a List keeps that
            // order, and the Contains check prevents duplicates.
            List<Guid> lstTopics = new List<Guid>();
            foreach (TestSessionPart part in ts.Parts)
            {
                foreach (TestSessionQuestion question in part.SessionQuestions)
                {
                    if (question != null)
                    {
                        Guid topicId = question.TopicId;
                        if (!lstTopics.Contains(question.TopicId))
                        {
                            lstTopics.Add(question.TopicId);
                        }
                    }
                }
            }
            foreach (Guid topicId in lstTopics)
            {
                // A comma separator goes before every name after the first.
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                QuestionCategoryTopic topic = dl.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                // An id that does not resolve to a QuestionCategoryTopic adds no name.
                if (topic != null)
                {
                    sb.Append(topic.Name.GetText(user.LanguageId));
                }
            }

            converted = converted.Replace("[topic]", sb.ToString());

            // If they're passed or not, and may be if they have training certificate link in the text

            if (ts.Mode < TestSession.TestSessionMode.Poll)
            {
                // Only modes ordered before Poll in TestSessionMode get a percentage and a passed
                // or not-passed text; Poll and any later mode have both placeholders removed. The
                // percentage gets a % sign appended, so 80 becomes '80%'.
                converted = converted.Replace("[percentage]", ts.GetScoringPercentage().ToString() + "%");
                string passedResult = "";

                if (ts.Passed(dl))
                {
                    // The leading space separates the passed text from whatever precedes the
                    // placeholder.
                    passedResult = " " + user.ResourceString("LearnerDesktop.Tests.TestResults.Passed");
                }
                else
                {
                    passedResult = " " + user.ResourceString("LearnerDesktop.Tests.TestResults.NotPassed");
                }

                converted = converted.Replace("[test result]", passedResult);
            }
            else
            {
                converted = converted.Replace("[percentage]", "");
                converted = converted.Replace("[test result]", "");
            }

            Guid trainingId = ts.TrainingId;
            // Training-related content is rendered by TestResultsRendering from the session's
            // training and trainer ids.
            converted = TestResultsRendering.RenderTrainingInfo(converted, trainingId, ts.TrainerId, user);
            // [grade] is filled only when grading is on and a grade with a name exists; otherwise
            // the placeholder is removed.
            if (ts.UseGrading && ts.GetGrade() != null && ts.GetGrade().Name != null)
            {
                converted = converted.Replace("[grade]", user.ResourceString("LearnerDesktop.Tests.TestResults.Grade") + ": " + ts.GetGrade().Name.GetText(user.LanguageId));
            }
            else
            {
                converted = converted.Replace("[grade]", "");
            }
            return converted;
        }

        /// <summary>
        /// Gets the points and percentage for each topic. Topic can be under several SubjectGroups
        /// </summary>
        public static List<GroupResultContext> PointResult(TestSession ts, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, AppUser user)
        {
            // Stays empty for any ResultCalculationMode other than ByQuestion or BySubjectGroup.
            List<GroupResultContext> result = new List<GroupResultContext>();

            int points = 0;
            int pointsMax = 0;
            // The per-topic dictionaries are indexed by the same topic ids below. Each must hold
            // every topic used, or the indexer throws KeyNotFoundException.
            Dictionary<Guid, int> topicQuestionCount = ts.GetTopicsQuestionCount();
            Dictionary<Guid, int> topicCorrectQuestionCount = ts.GetTopicsCorrectQuestionCount();
            Dictionary<Guid, double> topicPercentage = ts.GetTopicsScorePercentage();
            Dictionary<Guid, int> pointsperTopicMax = ts.GetTopicScoreMax();
            Dictionary<Guid, int> pointsperTopic = ts.GetTopicScore();



            if (ts.ResultCalculationMode == TestSession.TestResultCalulcationMode.ByQuestion)
            {
                //Lists of all the topics
                List<TopicResultContext> lstTopics = new List<TopicResultContext>();

                // ByQuestion produces a single untitled group with empty points, and the loop
                // below fills its topic list.
                result.Add(new GroupResultContext()
                {
                    title = "",
                    points = "",
                    topicresults = lstTopics
                });

                //iterate through the topics
                foreach (Guid topicId in topicQuestionCount.Keys)
                {

                    //Get the topic name
                    string topicName = String.Empty;
                    // A Guid.Empty topic id gets an empty name with no lookup, while an id that no
                    // longer resolves gets the TopicDeleted resource text.
                    if (topicId != Guid.Empty)
                    {
                        QuestionCategoryTopic topic = dl.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                        if (topic != null)
                        {
                            topicName = topic.Name.GetText(user.LanguageId);
                        }
                        else
                        {
                            topicName = user.ResourceString("AdminTool.Test.TopicDeleted");
                        }
                    }

                    //Show the percentage and points for the topic
                    string pointResult = pointsperTopic[topicId].ToString() + " " + user.ResourceString("TasWebPlayer.ResultOf") + " " +
                        pointsperTopicMax[topicId].ToString() + " " + user.ResourceString("Learner.Test.ResultsPoints");
                    string percent = "";
                    points += pointsperTopic[topicId].GetInt(0);
                    pointsMax += pointsperTopicMax[topicId].GetInt(0);
                    double percentage = (double)(Math.Round(decimal.Divide(topicCorrectQuestionCount[topicId], topicQuestionCount[topicId]), 2, MidpointRounding.ToEven) * 100);
                    // Each row reads points, ResultOf, maximum and ResultsPoints, followed by the
                    // session's stored topic percentage. Example: 6 of 8 points at 75 gives '6
                    // <ResultOf> 8 <ResultsPoints> (75 % )', with the words in angle brackets
                    // taken from resources.
                    percent = topicPercentage[topicId].ToString() + " % ";
                    lstTopics.Add(new TopicResultContext()
                    {
                        title = topicName,
                        points = pointResult + " (" + percent + ")"
                    });

                }
            }
            else if (ts.ResultCalculationMode == TestSession.TestResultCalulcationMode.BySubjectGroup)
            {
                // Must contain every subject group id found in the questions, because each one is
                // indexed when its row is built.
                Dictionary<Guid, double> subjectGroupPercentage = ts.GetSubjectGroupScorePercentage();
                Dictionary<Guid, List<Guid>> topicsPerSubjectGroup = new Dictionary<Guid, List<Guid>>();
                // Groups topic ids by the subject group of each question, in first-seen order and
                // without duplicates inside a group. A topic used in several subject groups is
                // listed under each of them, with its full per-topic points every time.
                foreach (TestSessionPart part in ts.Parts)
                {
                    foreach (TestSessionQuestion question in part.SessionQuestions)
                    {
                        if (topicsPerSubjectGroup.ContainsKey(question.SubjectGroupId))
                        {
                            if (!topicsPerSubjectGroup[question.SubjectGroupId].Contains(question.TopicId))
                            {
                                topicsPerSubjectGroup[question.SubjectGroupId].Add(question.TopicId);
                            }
                        }
                        else
                        {
                            topicsPerSubjectGroup[question.SubjectGroupId] = new List<Guid>();
                            topicsPerSubjectGroup[question.SubjectGroupId].Add(question.TopicId);
                        }
                    }
                }


                foreach (Guid subjectGroupId in topicsPerSubjectGroup.Keys)
                {
                    int indexCounter = 1;
                    int subjectGroupPoints = 0;
                    int subjectGroupPointsMax = 0;
                    GroupResultContext groupResultContext = new GroupResultContext();
                    result.Add(groupResultContext);
                    // A subject group id that does not resolve leaves the group's title unset.
                    Veldabex.BizObjects.Tas.Categories.QuestionCategory subjectGroup = dl.GetSingleQuestionCategory(subjectGroupId);

                    if (subjectGroup != null)
                    {
                        groupResultContext.title = subjectGroup.Name.GetText(user.LanguageId);
                    }

                    List<TopicResultContext> lstTopics = new List<TopicResultContext>();
                    groupResultContext.topicresults = lstTopics;

                    foreach (Guid topicId in topicsPerSubjectGroup[subjectGroupId])
                    {

                        string name = string.Empty;
                        if (topicId != Guid.Empty)
                        {
                            QuestionCategoryTopic topic = dl.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                            if (topic != null)
                            {
                                name = topic.Name.GetText(user.LanguageId);
                            }
                            else
                            {
                                name = user.ResourceString("AdminTool.Test.TopicDeleted");
                            }
                        }
                        
                        //Display the points and the percentage for the topics
                        string pointResult = pointsperTopic[topicId].ToString() + " " + user.ResourceString("TasWebPlayer.ResultOf") + " " +
                            pointsperTopicMax[topicId].ToString() + " " + user.ResourceString("Learner.Test.ResultsPoints");
                        string percent = topicPercentage[topicId].ToString() + " % ";

                        // Group totals are the sums of their topics' points and maxima, so topics
                        // with 3 of 4 and 5 of 6 give a group row of 8 of 10. The bracketed group
                        // percent, however, comes from GetSubjectGroupScorePercentage, not from
                        // these sums.
                        subjectGroupPoints += pointsperTopic[topicId];
                        subjectGroupPointsMax += pointsperTopicMax[topicId];

                        pointsMax += pointsperTopicMax[topicId].GetInt(0);

                        indexCounter++;

                        lstTopics.Add(new TopicResultContext()
                        {
                            title = name,
                            points = pointResult + " (" + percent + ")"
                        });

                    }
                    // Subject group score rows:
                    string scoreResult = subjectGroupPoints.ToString() + " " + user.ResourceString("TasWebPlayer.ResultOf") + " " +
                                subjectGroupPointsMax.ToString() + " " + user.ResourceString("Learner.Test.ResultsPoints");
                    string subjectGroupPercent = subjectGroupPercentage[subjectGroupId].ToString() + " % ";

                    // The group's points text is set only after all its topics have been summed.
                    groupResultContext.points = scoreResult + " (" + subjectGroupPercent + ")";
                    points += subjectGroupPoints;
                }

            }

            return result;
        }
    }
}
