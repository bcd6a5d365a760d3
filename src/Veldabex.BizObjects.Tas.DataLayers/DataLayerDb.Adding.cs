/*
 * Database access for group-test state, permanent question deletion, removal of a question from
 * tests, resource texts and id lookups by creation id or tag. Each direct database call opens its
 * own DbAccess and closes it in a finally block. The lookups send a mandator id and a key to a
 * stored procedure and read the id column of the first row. They return an empty Guid? when the
 * key is empty, nothing is found or the read fails. Group-test state is addressed by test id and
 * module id, and SyncTestSessionWithGroupTestState copies it onto a live TestSession.
 */
using System;
using System.Collections.Generic;
using System.Data;
using WELRODOR.BizComponents.Tas;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Statistics;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Users;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// class to read and write the structure from the database
    /// </summary>
    public partial class DataLayerDb : DataLayer
    {
        /// <summary>
        /// Only acts when ts.GroupTest is set; the shared state row for the test and module then
        /// overwrites the session's State and part index. When the procedure returns no row, the
        /// session is left as it was. Exceptions from the read propagate, but the finally block
        /// closes the connection first.
        /// </summary>
        public void SyncTestSessionWithGroupTestState(TestSession ts)
        {
            if (ts.GroupTest)
            {
                DbAccess dbAcc = new DbAccess();

                List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
                sqlParams.Add(new System.Data.SqlClient.SqlParameter("@test_id", ts.TestId));
                sqlParams.Add(new System.Data.SqlClient.SqlParameter("@module_id", ts.ModuleId));

                try
                {
                    System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetTasGroupTestState", sqlParams);
                    if (dataReader.HasRows)
                    {
                        dataReader.Read();
                        ts.State = (TestSession.TestSessionState)dataReader["testSessionState"];
                        int theCurrentPartIndex = (int)dataReader["testPartIndex"];

                        
                        // The question index is taken over only when the part changes. The part
                        // index is assigned before CurrentPart is read, so the question index goes
                        // to the part CurrentPart returns for the new index. Example: a session at
                        // part 1 and a row with part 2, question 3 gives part 2, question 3; a row
                        // with part 1 keeps the session's question index.
                        if((ts.CurrentPartIndex != theCurrentPartIndex)){
                            ts.CurrentPartIndex = theCurrentPartIndex;
                            ts.CurrentPart.CurrentQuestionIndex = (int)dataReader["questionIndex"];
                        }
                        // Assigned in every case, so after any row the session's part index equals
                        // testPartIndex.
                        ts.CurrentPartIndex = (int)dataReader["testPartIndex"];
                    }
                }
                finally
                {
                    dbAcc.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Reads the same procedure as SyncTestSessionWithGroupTestState, but through a DataSet,
        /// and returns only the state; with no row it returns TestSessionState.Unknown.
        /// </summary>
        public TestSession.TestSessionState GetGroupTestState(Guid test_id, Guid module_id)
        {
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@test_id", test_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@module_id", module_id));

            try
            {
                DataTable dt = dbAcc.GetDataSetRows("sp_GetTasGroupTestState", sqlParams).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    // GetInt converts the column and is given 100 as its fallback argument; the
                    // integer is then cast straight to the enum.
                    return (TestSession.TestSessionState)CommonHelper.GetInt(dt.Rows[0]["testSessionState"], 100);

                }
            }
            finally
            {
                dbAcc.CloseConnection();
            }
            return Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionState.Unknown;
        }


        /// <summary>
        /// Executes the removal procedure for the test and module pair; failures propagate after
        /// the connection is closed.
        /// </summary>
        public void RemoveGroupTestState(Guid test_id, Guid module_id)
        {
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@test_id", test_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@module_id", module_id));

            try
            {
                dbAcc.Execute("sp_RemoveTasGroupTestState", sqlParams);
            }
            finally
            {
                dbAcc.CloseConnection();
            }


        }


        /// <summary>
        /// Same call pattern as RemoveGroupTestState, against sp_RemoveTasGroupTestSessions.
        /// </summary>
        public void RemoveGroupTestSessions(Guid test_id, Guid module_id)
        {
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@test_id", test_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@module_id", module_id));

            try
            {
                dbAcc.Execute("sp_RemoveTasGroupTestSessions", sqlParams);
            }
            finally
            {
                dbAcc.CloseConnection();
            }


        }

        /// <summary>
        /// Removes the Question from all test except those, which are currently running.
        /// For structure see AddQuestionToTest
        /// </summary>
        public void RemoveQuestionFromTests(Guid questionId, int userId)
        {
            // Nothing to do when no test references the question; a null table is treated the same
            // as an empty one.
            DataTable tests = GetTestTableByQuestion(questionId);
            if (tests == null || tests.Rows.Count == 0)
            {
                return;
            }
            // find path (structure from
            Question q = GetQuestion(questionId, new SerializeOptions());

            List<QuestionCategory> path = new List<QuestionCategory>();

            QuestionCategory localTree = null;

            // Searches the mandator's question tree two levels down: each chapter's children are
            // the candidates, and the first candidate that contains the question supplies the
            // path. Once localTree is set the remaining chapters are skipped, so a later match
            // never replaces the first. If no candidate contains the question, path stays an empty
            // list.
            foreach (QuestionCategory chapter in GetSpecialQuestionCategory(q.MandatorId, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, userId).Children)
            {
                if (localTree == null)
                {
                    foreach (QuestionCategory localTreeCand in chapter.Children)
                    {
                        QuestionCategory localBranch = localTreeCand.ContainsQuestionId(q.Id, true);
                        if (localBranch != null)
                        {
                            path = localTreeCand.GetPathToQuestion(q.Id);
                            localTree = localBranch;
                            break;
                        }
                    }
                }
            }

            foreach (DataRow row in tests.Rows)
            {
                string testIdStr = string.Empty;
                try
                {
                    testIdStr = row["id"].ToString();
                    Guid test_id = new Guid(testIdStr);
                    Test test = GetTest(test_id, SerializeOptions.Default);

                    // Removal is expressed as adding the question with AssignmentMode.Deleted
                    // along the path found above. A failure for one test is logged with its id,
                    // and the loop goes on with the next test.
                    test.AddQuestion(q.Id, path, QuestionPool.AssignmentMode.Deleted);
                }
                catch (Exception ex)
                {
                    log.Warn("ERROR in RemoveQuestionFromTest() TestID=" + testIdStr, ex);
                }
            }
        }

        /// <summary>
        /// Builds one multilingual text holding the resource value for key in every user language
        /// of the mandator; the first language creates the text and each further one is added to
        /// it. A mandator without user languages is replaced by its Default first. If that still
        /// yields no language, the key itself becomes the text under the default language id, e.g.
        /// key "X" gives text "X".
        /// </summary>
        private static PlainMultilingualText ResourceString(Guid mandatorId, string key)
        {
            Mandator m = BOMandator.GetMandator(mandatorId);
            PlainMultilingualText t = null;
            if (m.ResourceBundles.UserLanguages.Length == 0)
                m = m.Default;
            foreach (int lng in m.ResourceBundles.UserLanguages)
            {
                if (t == null)
                    t = PlainMultilingualText.New(m.ResourceString(lng, key), lng);
                else
                    t.AddText(m.ResourceString(lng, key), lng);
            }
            // if resource file is missing, use key
            if (t == null)
                t = PlainMultilingualText.New(key, m.DefaultLanguageId);
            return t;
        }

        /// <summary>
        /// Returns null without touching the database when creation_id is Guid.Empty. Otherwise the
        /// id column of the first row is parsed. No row, or any exception (logged as a warning),
        /// also yields null, so callers cannot tell a miss from a failure.
        /// </summary>
        public Guid? GetQuestionIdByCreationId(Guid mandator_id, Guid creation_id)
        {
            if (creation_id == Guid.Empty)
                return new Guid?();

            DbAccess dbAcc = new DbAccess();
            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@mandator_id", mandator_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@creation_id", creation_id));

            try
            {
                System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetTasQuestionIdByCreationId", sqlParams);
                if (dataReader.HasRows)
                {
                    dataReader.Read();
                    // The return inside try still runs the finally block, so the connection is
                    // closed on every path.
                    return new Guid(dataReader["id"].ToString());
                }
            }
            catch (Exception ex)
            {
                log.Warn("GetQuestionIdByCreationId() creation_id=" + creation_id.ToString(), ex);
            }
            finally
            {
                dbAcc.CloseConnection();
            }

            return new Guid?();
        }

        /// <summary>
        /// Same pattern as GetQuestionIdByCreationId, using the question category procedure.
        /// </summary>
        public Guid? GetQuestionCategoryIdByCreationId(Guid mandator_id, Guid creation_id)
        {
            if (creation_id == Guid.Empty)
                return new Guid?();

            DbAccess dbAcc = new DbAccess();
            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@mandator_id", mandator_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@creation_id", creation_id));

            try
            {
                System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetTasQuestionCategoryIdByCreationId", sqlParams);
                if (dataReader.HasRows)
                {
                    dataReader.Read();
                    return new Guid(dataReader["id"].ToString());
                }
            }
            catch (Exception ex)
            {
                log.Warn("GetQuestionCategoryIdByCreationId() creation_id=" + creation_id.ToString(), ex);
            }
            finally
            {
                dbAcc.CloseConnection();
            }

            return new Guid?();
        }

        /// <summary>
        /// Same pattern as GetQuestionIdByCreationId, using the test procedure.
        /// </summary>
        public Guid? GetTestIdByCreationId(Guid mandator_id, Guid creation_id)
        {
            if (creation_id == Guid.Empty)
                return new Guid?();

            DbAccess dbAcc = new DbAccess();
            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@mandator_id", mandator_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@creation_id", creation_id));

            try
            {
                System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetTasTestIdByCreationId", sqlParams);
                if (dataReader.HasRows)
                {
                    dataReader.Read();
                    return new Guid(dataReader["id"].ToString());
                }
            }
            catch (Exception ex)
            {
                log.Warn("GeTestIdByCreationId() creation_id=" + creation_id.ToString(), ex);
            }
            finally
            {
                dbAcc.CloseConnection();
            }

            return new Guid?();
        }

        /// <summary>
        /// A null or empty tag gives null without a query. The first row's id is returned, and a
        /// second Read only detects and logs a tag that matches more than one test; the first id
        /// still wins. Errors are logged and yield null.
        /// </summary>
        public Guid? GetTestIdByTag(Guid mandator_id, string tag)
        {
            if (string.IsNullOrEmpty(tag))
                return new Guid?();

            DbAccess dbAcc = new DbAccess();
            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@mandator_id", mandator_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@tag", tag));

            try
            {
                System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetTasTestIdByTag", sqlParams);
                if (dataReader.HasRows)
                {
                    dataReader.Read();
                    Guid test_id = new Guid(dataReader["id"].ToString());
                    if (dataReader.Read())
                    {
                        log.Warn("More than one row returned by GetTestIdByTag with tag = " + tag);
                    }
                    return test_id;
                }
            }
            catch (Exception ex)
            {
                log.Warn("GetTestIdByTag() tag=" + tag, ex);
            }
            finally
            {
                dbAcc.CloseConnection();
            }

            return new Guid?();
        }

        public void DeleteQuestionPermanent(Guid question_id)
        {
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@question_id", question_id));
            int deletePermanently = 1;
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@deletePermanently", deletePermanently));

            try
            {
                dbAcc.Execute("sp_DeleteTasQuestion", sqlParams);
            }
            finally
            {
                dbAcc.CloseConnection();
                // The eviction from DataLayerCache sits in finally, so the cached question is
                // dropped even when the procedure throws; the exception still propagates
                // afterwards.
                DataLayerCache.Instance.RemoveQuestion(question_id);
            }
        }

    }
}
