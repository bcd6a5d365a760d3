/*
 * Writes test sessions and their statistics to the database through named stored procedures, and
 * reads back lists of sessions. Each method builds a fresh list of SqlParameter objects and runs
 * one or more procedures on a DbAccess instance. The connection is closed in a finally block after
 * each call. SaveTestSessionStatistics and SaveMissingTestSessionStatistics walk the same tree:
 * session, then part, then question, then choice question part, then answer part. They write one
 * row per question and one row per answer part, then call sp_CommitTestStats. SaveTestSession
 * serializes the whole session to XML and stores it, then saves each question and updates
 * DataLayerCache. The question-category methods forward to wider SaveQuestionCategory overloads
 * that are declared elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Xml;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.DataAccess;
using log4net;
using Veldabex.BizObjects.Tas.Mandators;
using Veldabex.BizObjects.Tas.Attendance;
using Persistence.Contracts;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// DataLayerDB is the concrete implementation of the data layer for tas
    /// </summary>
    public partial class DataLayerDb : DataLayer
    {
        /// <summary>
        /// Stores the statistics for one session in stages: the session row, a row per session
        /// question, question-level and answer-part rows when the mode allows them, then
        /// sp_CommitTestStats and the user's test status. A null session writes nothing. If the
        /// session row or sp_UpdateTasStatsQuestions throws, the exception ends the method and the
        /// later stages are skipped. Failures of the other per-row calls are only logged.
        /// </summary>
        public void SaveTestSessionStatistics(TestSession ts)
        {
            if (ts == null)
                return;

            // The same DbAccess instance is used for every procedure call below, and its
            // connection is closed after each one.
            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();

            // passed stays null when the session has no questions. In that case @passed is sent as
            // DBNull, and UpdateUserTestStatus also receives null.
            int? passed = null;
            if (ts.GetQuestionCount() > 0)
            {
                // Evaluate is called only when there is at least one question, and always before
                // Passed() is read.
                ts.Evaluate();
                // Any mode whose enum value is at or above TrainingLevel1 is stored as passed
                // without calling Passed(). For lower modes, Passed() chooses between 1 and 0.
                if (ts.Mode >= TestSession.TestSessionMode.TrainingLevel1)
                {
                    passed = 1;
                }
                else if (ts.Passed())
                {
                    passed = 1;
                }
                else
                {
                    passed = 0;
                }
            }

            // @visible is 0 only for an Exam session whose SaveStatisticalInformations flag is
            // false. Every other mode and flag combination writes 1.
            int saveOK = 1;
            if (!ts.SaveStatisticalInformations && ts.Mode == TestSession.TestSessionMode.Exam)
            {
                saveOK = 0;
            }

            // save test session information
            parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testsession_id", ts.Id));
            parameterList.Add(new SqlParameter("@test_id", ts.TestId));
            parameterList.Add(new SqlParameter("@test_version", ts.TestVersion));
            parameterList.Add(new SqlParameter("@user_id", ts.UserId));
            if (passed == null)
                parameterList.Add(new SqlParameter("@passed", DBNull.Value));
            else
                parameterList.Add(new SqlParameter("@passed", (int)passed));
            // A session without an end date is stamped with DatabaseTime. The same percentage from
            // GetScoringPercentage is passed again to UpdateUserTestStatus at the end.
            parameterList.Add(new SqlParameter("@endDate", ts.EndDate ?? DatabaseTime));
            parameterList.Add(new SqlParameter("@pctQuestions", ts.GetScoringPercentage()));
            parameterList.Add(new SqlParameter("@visible", saveOK));

            // There is no catch here. If the session row fails, the exception leaves the method
            // after the connection closes, and no question rows are written.
            try
            {
                // save the test session information
                db.Execute("sp_SaveTasStatsTestSession", parameterList);
            }
            finally
            {
                db.CloseConnection();
            }

            // save the questions inside the test session
            int sortOrder = 0;
            foreach (TestSessionPart tsp in ts.Parts)
            {
                foreach (TestSessionQuestion tsq in tsp.SessionQuestions)
                {
                    // convert is correctly answered to int
                    int isCorrectlyAnswered = 0;
                    // A question in any state other than Answered is stored as 0.
                    // IsCorrectlyAnswered is read only for answered questions.
                    if (tsq.State == TestSessionQuestion.QuestionState.Answered)
                    {
                        if ((bool)tsq.IsCorrectlyAnswered)
                        {
                            isCorrectlyAnswered = 1;
                        }
                    }

                    // A new parameter list is built for each call, because a SqlParameter added to
                    // one list is not reused in another here.
                    parameterList = new List<SqlParameter>();
                    parameterList.Add(new SqlParameter("@testsession_id", ts.Id));
                    parameterList.Add(new SqlParameter("@testpart_id", tsq.TopicId));
                    parameterList.Add(new SqlParameter("@question_id", tsq.Id));
                    parameterList.Add(new SqlParameter("@correct", isCorrectlyAnswered));
                    parameterList.Add(new SqlParameter("@sortOrder", sortOrder));
                    // If this row fails, the error is logged with the session, part and question
                    // ids, and processing continues with the question-level statistics.
                    try
                    {
                        db.Execute("sp_SaveTasStatsTestSessionQuestions", parameterList);
                    }
                    catch (Exception e)
                    {
                        log.Warn(
                            string.Format("sp_SaveTasStatsTestSessionQuestions failed! testSessionId={0}, testPartId={1}, questionId={2}",
                                ts.Id.ToString(),
                                tsq.TopicId.ToString(),
                                tsq.Id.ToString()), e);
                    }
                    finally
                    {
                        db.CloseConnection();
                    }


                    // save the question higherDegree information
                    if (ts.Mode != default(TestSession.TestSessionMode) && (ts.Mode != TestSession.TestSessionMode.Exam || ts.SaveStatisticalInformations))
                    {
                        parameterList = new List<SqlParameter>();
                        parameterList.Add(new SqlParameter("@question_id", tsq.Id));
                        parameterList.Add(new SqlParameter("@name_resource_id", DBNull.Value));
                        parameterList.Add(new SqlParameter("@questiontype_id", (int)tsq.Question.Type));
                        parameterList.Add(new SqlParameter("@correct", isCorrectlyAnswered));

                        // There is no catch here. An exception ends the method and skips the
                        // answer rows, sp_CommitTestStats and UpdateUserTestStatus.
                        try
                        {
                            // The first call passes a null name resource. A result of 2 affected
                            // rows is treated as a fresh insert. In that case a resource holding
                            // the question's name is created and the procedure runs again with its
                            // id. For example, when a question's statistics row is first created
                            // the count is 2 and the second call follows; any other count creates
                            // no resource.
                            int affectedRows = db.Execute("sp_UpdateTasStatsQuestions", parameterList);
                            if (affectedRows == 2) // if we had performed an insert
                            {
                                parameterList = new List<SqlParameter>();
                                parameterList.Add(new SqlParameter("@question_id", tsq.Id));
                                Guid resourceId = Guid.NewGuid();
                                CreateResources(resourceId, tsq.Question.Name);
                                parameterList.Add(new SqlParameter("@name_resource_id", resourceId));
                                parameterList.Add(new SqlParameter("@questiontype_id", (int)tsq.Question.Type));
                                parameterList.Add(new SqlParameter("@correct", isCorrectlyAnswered));
                                db.Execute("sp_UpdateTasStatsQuestions", parameterList);
                            }
                        }
                        finally
                        {
                            db.CloseConnection();
                        }

                        // save the question parts and answersInformation
                        Stack<Question> stack = new Stack<Question>();
                        stack.Push(tsq.Question);
                        while (stack.Count > 0)
                        {
                            foreach (QuestionElement qe in stack.Pop().QuestionElements)
                            {
                                if (qe is Question)
                                    stack.Push(qe as Question);
                                if (qe is QuestionPartChoice)
                                {
                                    QuestionPartChoice qpc = qe as QuestionPartChoice;

                                    // partCount is incremented before it is used, so @answer_index
                                    // starts at 1. For example, a part with three answer parts
                                    // writes indices 1, 2 and 3.
                                    int partCount = 0;

                                    // get count of the answer parts for this specific question part
                                    foreach (AnswerPartChoice answerPart in qpc.AnswerParts)
                                    {
                                        partCount++;

                                        // get which answer part is selected by the user
                                        int isSelected = 0;
                                        // An answer part counts as selected if any of the user's
                                        // answers for this part carries its AnswerPartId. Matching
                                        // several answers still gives 1.
                                        foreach (Answer answer in qpc.Answers)
                                        {
                                            if (((AnswerChoice)answer).AnswerPartId == answerPart.Id)
                                            {
                                                isSelected = 1;
                                            }
                                        }

                                        // get if the question was answered correctly
                                        bool isAnswerCorrect = false;
                                        // Correctness comes from the first
                                        // AnswerChoiceSpecification whose AnswerChoice has this
                                        // answer part's id. If no specification matches, the part
                                        // is stored as not correct.
                                        foreach (AnswerSpecification answerSpec in qpc.AnswerSpecifications)
                                        {
                                            if (answerSpec is AnswerChoiceSpecification)
                                            {
                                                AnswerChoiceSpecification answerChoiceSpec = (AnswerChoiceSpecification)answerSpec;
                                                if (answerChoiceSpec.Answer is AnswerChoice)
                                                {
                                                    AnswerChoice answerChoice = (AnswerChoice)answerChoiceSpec.Answer;
                                                    if (answerChoice.AnswerPartId == answerPart.Id)
                                                    {
                                                        isAnswerCorrect = answerChoiceSpec.IsCorrectAnswer(answerChoice);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        // Each row is keyed by session, question, question part
                                        // and answer part. It records whether the part was
                                        // selected, its position and whether it is correct.
                                        parameterList = new List<SqlParameter>();
                                        parameterList.Add(new SqlParameter("@testsession_id", ts.Id));
                                        parameterList.Add(new SqlParameter("@question_id", tsq.Id));
                                        parameterList.Add(new SqlParameter("@questionpart_id", qpc.Id));
                                        parameterList.Add(new SqlParameter("@answerpart_id", answerPart.Id));
                                        parameterList.Add(new SqlParameter("@selected", isSelected));
                                        parameterList.Add(new SqlParameter("@answer_index", partCount));
                                        parameterList.Add(new SqlParameter("@answer_correct", isAnswerCorrect ? 1 : 0));

                                        // If one answer-part row fails, the error is logged and
                                        // the next answer part is still processed.
                                        try
                                        {
                                            db.Execute("sp_UpdateTasStatsQuestionsChoice", parameterList);
                                        }
                                        catch (Exception e)
                                        {
                                            log.Warn(
                                                string.Format("sp_UpdateTasStatsQuestionsChoice failed! testSessionId={0}, questionpart_id={1}, questionId={2}",
                                                    ts.Id.ToString(),
                                                    qpc.Id.ToString(),
                                                    tsq.Id.ToString()), e);
                                        }
                                        finally
                                        {
                                            db.CloseConnection();
                                        }
                                    }
                                }
                            }
                        }

                        // This increment is the only place sortOrder changes, so it counts only
                        // questions that passed the mode check.
                        sortOrder++;
                    }
                }
            }

            // update the count and usage information
            parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testsession_id", ts.Id));
            try
            {
                db.Execute("sp_CommitTestStats", parameterList);
            }
            catch (Exception e)
            {
                log.Warn(
                    string.Format("sp_CommitTestStats failed! testSessionId={0}",
                        ts.Id.ToString()), e);
            }
            finally
            {
                db.CloseConnection();
            }

            // Receives the same passed value, which may be null, that was written to the session
            // row.
            UpdateUserTestStatus(ts.UserId, ts.TestId, ts.Id, passed, ts.GetScoringPercentage());
        }

        /// <summary>
        /// Repeats the question and answer stages of SaveTestSessionStatistics and then
        /// sp_CommitTestStats. It does not write the session row, evaluate the session or update
        /// the user's test status. A null session writes nothing.
        /// </summary>
        public void SaveMissingTestSessionStatistics(TestSession ts)
        {
            if (ts == null)
                return;

            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();

            // save the questions inside the test session
            int sortOrder = 0;
            foreach (TestSessionPart tsp in ts.Parts)
            {
                foreach (TestSessionQuestion tsq in tsp.SessionQuestions)
                {
                    // convert is correctly answered to int
                    int isCorrectlyAnswered = 0;
                    if (tsq.State == TestSessionQuestion.QuestionState.Answered)
                    {
                        if ((bool)tsq.IsCorrectlyAnswered)
                        {
                            isCorrectlyAnswered = 1;
                        }
                    }

                    parameterList = new List<SqlParameter>();
                    parameterList.Add(new SqlParameter("@testsession_id", ts.Id));
                    parameterList.Add(new SqlParameter("@testpart_id", tsq.TopicId));
                    parameterList.Add(new SqlParameter("@question_id", tsq.Id));
                    parameterList.Add(new SqlParameter("@correct", isCorrectlyAnswered));
                    parameterList.Add(new SqlParameter("@sortOrder", sortOrder));
                    try
                    {
                        // A result of 3 affected rows is treated as the question row already
                        // existing. The continue moves to the next question and skips its
                        // question-level rows, answer rows and sortOrder increment. The finally
                        // block still closes the connection first.
                        int numberRowsAffected = db.Execute("sp_SaveTasStatsTestSessionQuestions", parameterList);

                        
                        // If the test session question already exists, no further processing is allowed
                        if (numberRowsAffected == 3)
                        {
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        // If the call throws, nothing is skipped: the error is logged and the
                        // detail rows for this question are still attempted.
                        log.Warn(
                            string.Format("sp_SaveTasStatsTestSessionQuestions failed! testSessionId={0}, testPartId={1}, questionId={2}",
                                ts.Id.ToString(),
                                tsq.TopicId.ToString(),
                                tsq.Id.ToString()), e);
                    }
                    finally
                    {
                        db.CloseConnection();
                    }


                    // save the question higherDegree information
                    if (ts.Mode != default(TestSession.TestSessionMode) && (ts.Mode != TestSession.TestSessionMode.Exam || ts.SaveStatisticalInformations))
                    {
                        parameterList = new List<SqlParameter>();
                        parameterList.Add(new SqlParameter("@question_id", tsq.Id));
                        parameterList.Add(new SqlParameter("@name_resource_id", DBNull.Value));
                        parameterList.Add(new SqlParameter("@questiontype_id", (int)tsq.Question.Type));
                        parameterList.Add(new SqlParameter("@correct", isCorrectlyAnswered));

                        try
                        {
                            int affectedRows = db.Execute("sp_UpdateTasStatsQuestions", parameterList);
                            if (affectedRows == 2) // if we had performed an insert
                            {
                                parameterList = new List<SqlParameter>();
                                parameterList.Add(new SqlParameter("@question_id", tsq.Id));
                                Guid resourceId = Guid.NewGuid();
                                CreateResources(resourceId, tsq.Question.Name);
                                parameterList.Add(new SqlParameter("@name_resource_id", resourceId));
                                parameterList.Add(new SqlParameter("@questiontype_id", (int)tsq.Question.Type));
                                parameterList.Add(new SqlParameter("@correct", isCorrectlyAnswered));
                                db.Execute("sp_UpdateTasStatsQuestions", parameterList);
                            }
                        }
                        finally
                        {
                            db.CloseConnection();
                        }

                        // save the question parts and answersInformation
                        Stack<Question> stack = new Stack<Question>();
                        stack.Push(tsq.Question);
                        while (stack.Count > 0)
                        {
                            foreach (QuestionElement qe in stack.Pop().QuestionElements)
                            {
                                if (qe is Question)
                                    stack.Push(qe as Question);
                                if (qe is QuestionPartChoice)
                                {
                                    QuestionPartChoice qpc = qe as QuestionPartChoice;

                                    int partCount = 0;

                                    // get count of the answer parts for this specific question part
                                    foreach (AnswerPartChoice answerPart in qpc.AnswerParts)
                                    {
                                        partCount++;

                                        // get which answer part is selected by the user
                                        int isSelected = 0;
                                        foreach (Answer answer in qpc.Answers)
                                        {
                                            if (((AnswerChoice)answer).AnswerPartId == answerPart.Id)
                                            {
                                                isSelected = 1;
                                            }
                                        }

                                        // get if the question was answered correctly
                                        bool isAnswerCorrect = false;
                                        foreach (AnswerSpecification answerSpec in qpc.AnswerSpecifications)
                                        {
                                            if (answerSpec is AnswerChoiceSpecification)
                                            {
                                                AnswerChoiceSpecification answerChoiceSpec = (AnswerChoiceSpecification)answerSpec;
                                                if (answerChoiceSpec.Answer is AnswerChoice)
                                                {
                                                    AnswerChoice answerChoice = (AnswerChoice)answerChoiceSpec.Answer;
                                                    if (answerChoice.AnswerPartId == answerPart.Id)
                                                    {
                                                        isAnswerCorrect = answerChoiceSpec.IsCorrectAnswer(answerChoice);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        parameterList = new List<SqlParameter>();
                                        parameterList.Add(new SqlParameter("@testsession_id", ts.Id));
                                        parameterList.Add(new SqlParameter("@question_id", tsq.Id));
                                        parameterList.Add(new SqlParameter("@questionpart_id", qpc.Id));
                                        parameterList.Add(new SqlParameter("@answerpart_id", answerPart.Id));
                                        parameterList.Add(new SqlParameter("@selected", isSelected));
                                        parameterList.Add(new SqlParameter("@answer_index", partCount));
                                        // Here @answer_correct is sent as a bool, which
                                        // SqlParameter types as a bit instead of an int.
                                        parameterList.Add(new SqlParameter("@answer_correct", isAnswerCorrect));

                                        try
                                        {
                                            db.Execute("sp_UpdateTasStatsQuestionsChoice", parameterList);
                                        }
                                        catch (Exception e)
                                        {
                                            log.Warn(
                                                string.Format("sp_UpdateTasStatsQuestionsChoice failed! testSessionId={0}, questionpart_id={1}, questionId={2}",
                                                    ts.Id.ToString(),
                                                    qpc.Id.ToString(),
                                                    tsq.Id.ToString()), e);
                                        }
                                        finally
                                        {
                                            db.CloseConnection();
                                        }
                                    }
                                }
                            }
                        }

                        sortOrder++;
                    }
                }
            }

            // update the count and usage information
            parameterList = new List<SqlParameter>();
            // Runs even when every question was skipped as already existing. A failure is only
            // logged.
            parameterList.Add(new SqlParameter("@testsession_id", ts.Id));
            try
            {
                db.Execute("sp_CommitTestStats", parameterList);
            }
            catch (Exception e)
            {
                log.Warn(
                    string.Format("sp_CommitTestStats failed! testSessionId={0}",
                        ts.Id.ToString()), e);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Passes the module, test and test element ids to sp_ApplyTasProceedTestSessions. Any
        /// exception propagates after the connection is closed.
        /// </summary>
        public void ProceedTestSessions(Guid module_id, Guid test_id, Guid testelement_id)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@module_id", module_id));
            parameterList.Add(new SqlParameter("@test_id", test_id));
            parameterList.Add(new SqlParameter("@testelement_id", testelement_id));

            try
            {
                db.Execute("sp_ApplyTasProceedTestSessions", parameterList);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Collects session ids from sp_GetGroupTestsActiveTestSessions. Any exception is logged as
        /// an error, and the ids read so far are returned, so the caller sees a failure as a
        /// shorter or empty list.
        /// </summary>
        public List<Guid> GetGroupTestsActiveTestSessions(Guid module_id, Guid test_id)
        {
            List<Guid> list = new List<Guid>();
            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@module_id", module_id));
            parameterList.Add(new SqlParameter("@test_id", test_id));

            try
            {
                SqlDataReader reader = db.GetDataRows("sp_GetGroupTestsActiveTestSessions", parameterList);
                while (reader.Read())
                {
                    // The id column is read as text and converted. Rows that convert to Guid.Empty
                    // are left out.
                    Guid testSessionId = WELRODOR.Utils.CommonHelper.GetGuid(reader["id"].ToString());
                    if (testSessionId != Guid.Empty)
                        list.Add(testSessionId);
                }
            }
            catch (Exception e)
            {
                log.Error(
                    string.Format("GetGroupTestsActiveTestSessions failed! module_id={0}, test_id={1}",
                        module_id.ToString(),
                        test_id.ToString()), e);
            }
            finally
            {
                db.CloseConnection();
            }

            return list;
        }

        /// <summary>
        /// Stores the session as one XML row through sp_SaveTasTestSession, then saves its
        /// questions unless options.WithoutQuestions is set, then updates DataLayerCache. ts must
        /// not be null, because its Id is read by the first log call.
        /// </summary>
        public override void SaveTestSession(TestSession ts, SerializeOptions options)
        {
            log.Debug("DataLayerDb.SaveTestSession(" + ts.Id.ToString() + ") started...");
            StopWatch sw = new StopWatch();

            DbAccess db = new DbAccess();

            // The XML goes into a StringWriter so its text can be sent either as plain text or as
            // compressed bytes.
            StringWriter sw1 = new StringWriter();
            XmlTextWriter tw = new XmlTextWriter(sw1);
            // When the session embeds its questions in the XML, an info entry with the current
            // stack trace is logged before serializing.
            if (ts.SerializeXMLWithTestSessionQuestions)
            {
                 log.InfoFormat("SaveTestSession TS is serialized with TSQs, Stack:{0}", Environment.StackTrace);
            }
            ts.ToXml(tw, options);
            tw.Flush();
            sw1.Flush();

            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@testSession_id", ts.Id));
            parameterList.Add(new SqlParameter("@test_id", ts.TestId));
            parameterList.Add(new SqlParameter("@test_version", ts.TestVersion));
            parameterList.Add(new SqlParameter("@module_id", ts.ModuleId));
            parameterList.Add(new SqlParameter("@eduOffer_id", ts.EduOfferId));
            parameterList.Add(new SqlParameter("@user_id", ts.UserId));
            parameterList.Add(new SqlParameter("@testSessionState", (int)ts.State));
            parameterList.Add(new SqlParameter("@testPartIndex", ts.CurrentPartIndex));
            parameterList.Add(new SqlParameter("@lastPing", DatabaseTime));
            parameterList.Add(new SqlParameter("@timeLimit", ts.TimeLimit));
            // For an active session, @partTimeLimit is the current part's TimeLimit. For a paused
            // session it is the PauseTimeLimit. In any other state, or when there is no current
            // part, the parameter's value is null.
            if (ts.State == TestSession.TestSessionState.Active && ts.CurrentPart != null)
            {
                parameterList.Add(new SqlParameter("@partTimeLimit", ts.CurrentPart.TimeLimit));
            }
            else if (ts.State == TestSession.TestSessionState.Paused && ts.CurrentPart != null)
            {
                parameterList.Add(new SqlParameter("@partTimeLimit", ts.CurrentPart.PauseTimeLimit));
            }
            else
            {
                parameterList.Add(new SqlParameter("@partTimeLimit", null));
            }

            byte[] testSessionXmlBytes = null;
            // With compression on, the bytes go into @testSessionXmlBytes and @testSessionXml is
            // sent as an empty string. If compression is off, or CompressField returns null, no
            // bytes parameter is added and the plain XML text goes into @testSessionXml.
            if (CompressTestSessionXML)
            {
                testSessionXmlBytes = CompressField(sw1.ToString());
                parameterList.Add(new SqlParameter("@testSessionXmlBytes", testSessionXmlBytes));
            }

            if (CompressTestSessionXML == false || testSessionXmlBytes == null) // in case of an old database
            {
                parameterList.Add(new SqlParameter("@testSessionXml", sw1.ToString()));
            }
            else
            {
                parameterList.Add(new SqlParameter("@testSessionXml", string.Empty));
            }

            // set trainer or trainingId to null if not given
            if (ts.TrainerId != Guid.Empty)
                parameterList.Add(new SqlParameter("@trainer_id", ts.TrainerId));
            else
                parameterList.Add(new SqlParameter("@trainer_id", null));

            if (ts.TrainingId != Guid.Empty)
                parameterList.Add(new SqlParameter("@training_id", ts.TrainingId));
            else
                parameterList.Add(new SqlParameter("@training_id", null));

            // Start and end dates are added only when they are set. Otherwise the parameters are
            // left out of the call.
            if (ts.StartDate != null)
                parameterList.Add(new SqlParameter("@startDate", ts.StartDate));

            if (ts.EndDate != null)
                parameterList.Add(new SqlParameter("@endDate", ts.EndDate));

            // The writers are closed only after their text has been copied into the parameters.
            tw.Close();
            sw1.Close();


            parameterList.Add(new SqlParameter("@createdReason_id", (int)TestSession.TestSessionCreatedReason.CurrentBehaviour));
            try
            {
                // On any exception, the procedure is called a second time with the same parameter
                // list.
                try
                {
                    db.Execute("sp_SaveTasTestSession", parameterList);
                }
                catch (Exception e)
                {
                    log.Warn("Error in sp_SaveTasTestSession, probably just a key constraint issue, retrying", e);
                    db.Execute("sp_SaveTasTestSession", parameterList);
                }
            }
            catch (Exception e)
            {
                log.Warn(
                    string.Format("sp_SaveTasTestSession failed twice! testSessionId={0}",
                        ts.Id.ToString()), e);
                // Last resort, if there was still a key constraint error, reset the ModeuleId and try once more
                if (ts.ModuleId != Guid.Empty)
                {
                    ts.ModuleId = Guid.Empty;
                    SaveTestSession(ts, options);
                    return;
                }
                else
                {
                    // we definitely tried two times, stop here
                    throw e;
                }
            }
            finally
            {
                db.CloseConnection();
            }

            // perform the SaveTestSessionQuestion only if the flag "WithoutQuestions" is disabled
            if (options.WithoutQuestions == false)
            {
                // save testsession questions
                foreach (TestSessionPart tsp in ts.Parts)
                {
                    // count tracks each question's position within its part. It fills
                    // IndexWithinPart only where none is set and keeps existing indices. For
                    // example, with questions A (null), B (5) and C (null), A gets 0, B keeps 5
                    // and C gets 2.
                    int count = 0;
                    foreach (TestSessionQuestion tsq in tsp.SessionQuestions)
                    {
                        if (tsq.IndexWithinPart == null)
                        {
                            tsq.IndexWithinPart = count;
                        }
                        // Each question is saved with the session id and its part's id, using the
                        // same options.
                        SaveTestSessionQuestion(tsq, ts.Id, tsp.Id, options);
                        count++;
                    }
                }
            }

            // The cache is updated after the database writes, including when WithoutQuestions
            // skipped the question saves.
            DataLayerCache.Instance.UpdateTestSession(ts, options);
            log.Debug(sw.EndTick("DataLayerDb.SaveTestSession(" + ts.Id.ToString() + ") took: "));
        }

        /// <summary>
        /// Physically deletes unused sessions through sp_DeleteUnusedTestSessionsPhysical and
        /// returns the procedure's result. A zero or negative result is returned as 0. Exceptions
        /// propagate after the connection is closed.
        /// </summary>
        public int DeleteUnusedTestSessionsPhysical()
        {
            log.Debug("DataLayerDb.DeleteUnusedTestSessions() started...");
            StopWatch sw = new StopWatch();

            DbAccess db = new DbAccess();
            List<SqlParameter> parameterList = new List<SqlParameter>();

            int status = 0;

            try
            {
                status = db.Execute("sp_DeleteUnusedTestSessionsPhysical", parameterList);
            }
            finally
            {
                db.CloseConnection();
            }

            log.Debug(sw.EndTick("DataLayerDb.DeleteUnusedTestSessions() took: "));
            if (status > 0)
                return status;
            else
                return 0;
        }

        /// <summary>
        /// Returns the first table produced by sp_GetOldOpenTestSessions for the given ageDays.
        /// Exceptions propagate after the connection is closed.
        /// </summary>
        public DataTable GetOldOpenTestSessions(int ageDays)
        {
            log.Debug("DataLayerDb.GetOldTestSessions() started...");
            StopWatch sw = new StopWatch();

            DbAccess db = new DbAccess();
            DataTable dt = null;
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@ageDays", ageDays));

            try
            {
                dt = db.GetDataSetRows("sp_GetOldOpenTestSessions", parameterList).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }

            log.Debug(sw.EndTick("DataLayerDb.GetOldTestSessions() took: "));
            return dt;
        }

        public DataTable GetClosedTestSessionsWithoutStats(Guid? mandatorId)
        {
            DbAccess db = new DbAccess();
            DataTable dt = null;
            List<SqlParameter> parameters = new List<SqlParameter>();
            if(mandatorId != null)
            {
                parameters.Add(new SqlParameter("@mandatorId", mandatorId));
            }

            try
            {
                dt = db.GetDataSetRows("sp_GetClosedTestSessionsWithoutStats", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
            return dt;
        }

        public DataTable GetStatsTestSessionsWithMissingQuestionStats(Guid? mandatorId)
        {
            DbAccess db = new DbAccess();
            DataTable dt = null;
            List<SqlParameter> parameters = new List<SqlParameter>();
            if (mandatorId != null)
            {
                parameters.Add(new SqlParameter("@mandatorId", mandatorId));
            }

            try
            {
                dt = db.GetDataSetRows("sp_GetStatsTestSessionsWithMissingQuestionStats", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
            return dt;
        }

        /// <summary>
        /// Writes one question's index within its part through sp_UpdateTestSessionQuestionOrder.
        /// Exceptions propagate after the connection is closed.
        /// </summary>
        public void UpdateTestSessionQuestionOrder(Guid testSessionId, Guid testPartId, Guid questionId, int questionIndexWithinPart)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@testSessionId", testSessionId));
            parameters.Add(new SqlParameter("@testPartId", testPartId));
            parameters.Add(new SqlParameter("@questionId", questionId));
            parameters.Add(new SqlParameter("@questionIndexWithinPart", questionIndexWithinPart));

            try
            {
                db.Execute("sp_UpdateTestSessionQuestionOrder", parameters);
            }
            finally
            {
                db.CloseConnection();
            }

        }


        // resets the indices, so ReadModules will read the default order of test questions on initialization
        public void UnSortTestPart(Guid testSessionId, Guid testPartId)
        {
            // Sends only the session and part ids. Any exception from sp_UnsortTestSessionPart
            // propagates after the connection is closed.
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@testSessionId", testSessionId));
            parameters.Add(new SqlParameter("@testPartId", testPartId));

            try
            {
                db.Execute("sp_UnsortTestSessionPart", parameters);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        // create Resource for category
        // create category node
        // recursive saveCategory with depth
        // create business obj from data with depth
        // write xml for business obj
        // save L1 & Xml in database
        public override void SaveQuestionCategory(QuestionCategory c, SerializeOptions options, int? userId)
        {
            // The public entry point starts the recursion at sort order 0.
            SaveQuestionCategory(c, options, 0, userId);
        }

        public void SaveQuestionCategoryWithProgress(QuestionCategory c, SerializeOptions options, int userId)
        {
            // The shared _maxProgressCount field is set to the recursive count of real questions
            // before the save runs, so it has to come before the call. The int userId is passed on
            // as an int?.
            _maxProgressCount = c.RealQuestionCountRecursively();
            SaveQuestionCategory(c, options, 0, userId);
        }

        /// <summary>
        /// Copies every question of source into target as a new locked question, then recurses into
        /// the children, pairing them by index. target must have at least as many children as
        /// source, in matching order, or the index lookup throws.
        /// </summary>
        public void CopyQuestionCategoryQuestions(QuestionCategory source, QuestionCategory target, int currentUserId)
        {
            foreach (Guid questionId in source.QuestionIds)
            {
                // Each copy is a clone of the loaded question. It gets the next free question
                // number for the source's mandator, is marked locked and is saved before being
                // added to target.
                var question = GetQuestion(questionId, new SerializeOptions()).Clone() as Question;
                question.NumberSuffix = GetNextFreeQuestionNumber(source.MandatorId);
                question.Locked = true;
                SaveQuestion(question, new SerializeOptions(), currentUserId);
                target.AddQuestion(question);
            }

            for (var i = 0; i < source.Children.Count; i++)
            {
                CopyQuestionCategoryQuestions(source.Children[i], target.Children[i], currentUserId);
            }
        }

        /// <summary>
        /// Forwards to the five-argument overload, passing true as its last argument.
        /// </summary>
        public void SaveQuestionCategory(QuestionCategory c, SerializeOptions options, int sortOrder, int? userId)
        {
            SaveQuestionCategory(c, options, sortOrder, userId, true);
        }
    }
}
