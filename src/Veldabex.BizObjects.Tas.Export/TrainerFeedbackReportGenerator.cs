/*
 * Produces a trainer feedback report as an xlsx file. Web controls are built in memory, filled and
 * then handed to the exporter. BindFeedbackResultsToControls counts the participants matching the
 * filters and loads their feedback sessions. It then renders each distinct feedback test, either
 * aggregated through FeedbackEvaluation or per user. The header table holds the assigned and
 * participated counts, and the contents table holds a no-feedback message and a cell that receives
 * the rendered results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Export;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Export;

public class TrainerFeedbackReportGenerator
{
    private readonly TrainerFeedbackParameters _parameters;
    private readonly DataLayerDb _dataLayer;

    public TrainerFeedbackReportGenerator(TrainerFeedbackParameters parameters, DataLayerDb dataLayer)
    {
        _parameters = parameters;
        _dataLayer = dataLayer;
    }

    public Guid GenerateAndExportFeedbackResults()
    {
        var tableHeader = new HtmlTable();
        var lbAssignedUserCount = new Label();
        var lbParticipatedUserCount = new Label();
        // Each row pairs a caption label with the label that Bind fills with a count.
        tableHeader.Rows.Add(CreateRow(new Label[] { new Label { Text = _parameters.RequestingUser.ResourceStringWithSeparator("AdminTool.Stats.EventFeedback.AssignedUsers") }, lbAssignedUserCount }));
        tableHeader.Rows.Add(CreateRow(new Label[] { new Label { Text = _parameters.RequestingUser.ResourceStringWithSeparator("AdminTool.Stats.EventFeedback.ParticipatedUserTrainings") }, lbParticipatedUserCount }));

        var contents = new HtmlTable();
        var noFeedbackMessage = new Label { Text = _parameters.RequestingUser.ResourceString("AdminTool.Stats.EventFeedback.NoFeedback") };
        var contentsContainer = new HtmlTableCell();
        contents.Rows.Add(CreateRow(new[] { noFeedbackMessage }));
        contents.Rows.Add(CreateRow(new[] { contentsContainer }));
        // The two labels must be the ones placed in tableHeader, and contentsContainer the cell
        // inside contents, so that the bound values end up in the exported tables.
        BindFeedbackResultsToControls(lbAssignedUserCount, lbParticipatedUserCount, noFeedbackMessage, tableHeader, contents,
            contentsContainer);
        var exporter = new Exporter(_parameters.RequestingUser);
        exporter.InitExportToXLS("TrainerFeedbackReport.xlsx");
        if (tableHeader.Visible)
        {
            exporter.ExportHTMLcontrolToXLS(tableHeader);    
        }
        exporter.ExportHTMLcontrolToXLS(contents);
        return exporter.FinishExportToXLSAndGetFileId();
    }

    public void BindFeedbackResultsToControls(Label lbAssignedUserCount, Label lbParticipatedUserCount, Control noFeedbackMessage, Control resultsHeader, Control resultsContainer, Control questionResults)
    {
        // The number of assigned users is the row count of the active-participant query under the
        // same filters.
        int? assignedUserCount = BOTraining.GetActiveParticipants(_parameters.RequestingUser.UserId, trainingId: null, _parameters.TrainingEventId, _parameters.TrainingTitleId, _parameters.TrainerId, _parameters.Department, _parameters.FromDate, _parameters.ToDate, null, false, null, true, true).Rows.Count;
        // With no assigned users, only the message is made visible, and no counts or results are
        // filled in.
        if (assignedUserCount == 0)
        {
            noFeedbackMessage.Visible = true;
            return;
        }

        resultsHeader.Visible = true;
        resultsContainer.Visible = true;
        lbAssignedUserCount.Text = assignedUserCount.ToString();

        DataTable feedbackSessions = BOTraining.GetFeedbackSessions(trainingId: null, _parameters.TrainingEventId, _parameters.TrainingTitleId, _parameters.TrainerId, _parameters.Department, _parameters.FromDate, _parameters.ToDate);
        
        // Collects each distinct non-empty test id from the sessions, in first-seen order.
        var tests = new List<Guid>();
        foreach (DataRow row in feedbackSessions.Rows)
        {
            Guid testId = CommonHelper.GetGuid(row["test_id"]);
            if (testId != Guid.Empty && !tests.Contains(testId))
            {
                tests.Add(testId);
            }
        }

        // Counts session rows and not distinct users, so a user with two sessions counts twice.
        lbParticipatedUserCount.Text = feedbackSessions.Rows.Count.ToString();
        noFeedbackMessage.Visible = feedbackSessions.Rows.Count == 0;

        var feedbackEval = new FeedbackEvaluation(_parameters.RequestingUser);
        foreach (Guid testId in tests)
        {
            Test t = _dataLayer.GetTest(testId, SerializeOptions.Default);
            // Test titles are shown only to separate the results when more than one feedback test
            // is present.
            if (tests.Count > 1)
            {
                questionResults.Controls.Add(FeedbackEvaluation.CreateLabel(t.Title, true));
                questionResults.Controls.Add(new LiteralControl("<br>"));
                questionResults.Controls.Add(new LiteralControl("<br>"));
            }
            if (_parameters.IsAggregate)
            {
                feedbackEval.RenderTestAgregated(t, feedbackSessions, questionResults, dl: _dataLayer, hideValueAnswers: false);
            }
            else
            {
                RenderTestPerUser(t, feedbackSessions, questionResults);
            }

            questionResults.Controls.Add(new LiteralControl("<br>"));
        }
    }

    private void RenderTestPerUser(Test t, DataTable feedbackSessions, Control questionResults)
    {
        // Sessions of this test only, reduced to distinct positive user ids in first-seen order.
        DataRow[] testSessions = feedbackSessions.Select($"test_id='{t.Id}'");
        var userIds = new List<int>();
        foreach (DataRow row in testSessions)
        {
            int userId = CommonHelper.GetInt(row["user_id"], 0);
            if (userId > 0 && !userIds.Contains(userId))
            {
                userIds.Add(userId);
            }
        }
        // Stays null unless the test considers excluding questions. Then the same list instance is
        // passed for every block and every user.
        List<Guid> excludingQuestions = null;
        if (t.ConsiderExcludingQuestions)
        {
            excludingQuestions = new List<Guid>();
        }
        var feedbackEval = new FeedbackEvaluation(_parameters.RequestingUser);
        int userIndex = 0;
        foreach (int userId in userIds)
        {
            userIndex++;
            // Users are shown anonymously by position, for example the second distinct user gets
            // the label "User 2".
            questionResults.Controls.Add(FeedbackEvaluation.CreateLabel($"{_parameters.RequestingUser.ResourceStringWithSeparator("AdminTool.Stats.EventFeedback.User")} {userIndex}", true));
            questionResults.Controls.Add(new LiteralControl("<br>"));
            questionResults.Controls.Add(new LiteralControl("<br>"));

            testSessions = feedbackSessions.Select($"test_id='{t.Id}' and user_id={userId}");
            // Reset for each user, so topic headings repeat per user. Within one user, a topic is
            // headed once and numbered in Roman numerals by first appearance, for example the
            // third new topic gets III.
            var viewedTopics = new List<Guid>();
            foreach (TestPart part in t.TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    List<TestSessionQuestion> questions = block.GetSessionQuestions(excludingQuestions, _dataLayer, true, _parameters.RequestingUser.Mandator.Id, (TestSession.TestSessionMode) t.Mode, t.QuestionOrdering);
                    foreach (TestSessionQuestion testQuestion in questions)
                    {
                        QuestionCategory topic = _dataLayer.GetQuestionCategory(testQuestion.TopicId, SerializeOptions.Default);
                        if (topic != null)
                        {
                            if (!viewedTopics.Contains(@topic.Id))
                            {
                                viewedTopics.Add(topic.Id);
                                Label lbCategory = FeedbackEvaluation.CreateLabel($"{FeedbackEvaluation.NumberToRoman(viewedTopics.Count)}. ", true);
                                lbCategory.Text += topic.Name.GetText(_parameters.RequestingUser.LanguageId);
                                questionResults.Controls.Add(lbCategory);
                            }
                        }

                        // Gathers this user's answered copy of the question from each of their
                        // sessions. Sessions without that question are skipped.
                        var sessionQuestionResults = new List<Question>();
                        foreach (DataRow testSession in testSessions)
                        {
                            Guid sessionid = CommonHelper.GetGuid(testSession["id"]);
                            TestSessionQuestion sessionQuestion = _dataLayer.GetTestSessionQuestion(sessionid, testQuestion.Question.Id, SerializeOptions.Default);
                            if (sessionQuestion != null && sessionQuestion.Question != null)
                            {
                                sessionQuestionResults.Add(sessionQuestion.Question);
                            }
                        }
                        questionResults.Controls.Add(feedbackEval.RenderQuestionResult(testQuestion.Question, sessionQuestionResults, true, false, true, true, "FeedbackQuestionResult"));
                        questionResults.Controls.Add(new LiteralControl("<br>"));
                    }
                }
            }
        }
        // Column widths are calculated once, after all users have been rendered.
        feedbackEval.CalculateColumnWidth(questionResults);
    }

    /// <summary>
    /// Wraps each control in its own cell, in order, and builds the row from those cells.
    /// </summary>
    private HtmlTableRow CreateRow(IEnumerable<Control> cellcontents)
    {
        return CreateRow(cellcontents.Select(c => new HtmlTableCell { Controls = { c } }));
    }

    private HtmlTableRow CreateRow(IEnumerable<HtmlTableCell> cells)
    {
        var row = new HtmlTableRow();
        foreach (var cell in cells)
        {
            row.Cells.Add(cell);
        }
        return row;
    }
}    
    
/// <summary>
/// Filters passed to the BOTraining participant and feedback-session queries. IsAggregate chooses
/// between the aggregated and the per-user rendering.
/// </summary>
public class TrainerFeedbackParameters
{
    public AppUser RequestingUser { get; set; }
    public Guid TrainerId { get; set; }
    public Guid TrainingTitleId { get; set; }
    public Guid TrainingEventId { get; set; }
    public string Department { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool IsAggregate { get; set; }
}
