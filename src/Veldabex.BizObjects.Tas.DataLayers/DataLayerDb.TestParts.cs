/*
 * Reads, writes and removes the database rows for tests and their nested parts, and manages which
 * seminars (modules) and edu offers a test is assigned to, all through named stored procedures and
 * functions. Each method creates its own DbAccess, builds a list of SqlParameters, runs one call
 * and closes the connection in a finally block, so no connection state is shared between methods.
 * Loading runs top-down: GetTestParts reads the parts of a test and calls GetQuestionBlocks for
 * each part, which loads each block's base pool. Saving follows the same order, with SaveTestPart
 * writing a part row and then calling SaveQuestionBlock for each block, which replaces that
 * block's pool. Physical deletes run bottom-up instead: pool, then block, then part.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Tas.Questions;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb : DataLayer
    {
        #region test

        public override void DeleteTest(Guid test_id, int currentUserId)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// Only removes the test from the DataLayerCache singleton; no database call is made here,
        /// so a later read has to go past the cache to get the test again.
        /// </summary>
        public void RemoveTestFromCache(Guid test_id)
        {
            DataLayerCache.Instance.RemoveTest(test_id);
        }

        /// <summary>
        /// deletes the test with the given id
        /// remark: delete is a physical one, i.e. everything related is also deleted ..
        /// </summary>
        /// <param name="id"></param>
        public void DeleteTestPhysical(Guid id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams = new List<SqlParameter> { new SqlParameter("@id", id) };

            try
            {
                // The procedure's result decides the outcome: a result of 1 is taken to mean no
                // test with this id exists, and an ArgumentException is raised. The finally block
                // still closes the connection before the exception leaves the method.
                if (dbAccess.Execute("sp_DeleteTasTestPhysical", reqParams) == 1)
                    throw new ArgumentException(string.Format("Test with id {0} does not exist!", id));
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        #region testpart
        /// <summary>
        /// all referenced/used questions will be queried and set in the structure
        /// </summary>
        /// <param name="test_id"></param>
        private List<TestPart> GetTestParts(Guid test_id, bool poll)
        {
            // Builds the part list in the order the procedure returns rows. Each part gets its
            // question blocks at once, so one call loads the whole part, block and pool tree for
            // the test.
            log.Debug("DataLayerDb.GetTestParts(" + test_id.ToString() + "," + poll.ToString() + " ) started");
            StopWatch sw = new StopWatch();

            List<TestPart> testParts = new List<TestPart>();

            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> reqParams = new List<SqlParameter> { new SqlParameter("@test_id", test_id) };
            try
            {

                // The reader is read to the end inside the try, so the finally block closes the
                // connection only after every part and its nested blocks have been loaded.
                SqlDataReader reader = dbAccess.GetDataRows("sp_GetTasTestParts", reqParams);

                while (reader.Read())
                {
                    TestPart testPart = TestPart.New();
                    // The id column is read through its string form; a null id would become an
                    // empty string, and new Guid would then throw a FormatException.
                    testPart.Id = new Guid(reader["id"].ToString());
                    // A database NULL comes back as DBNull, whose ToString() gives an empty
                    // string, so an empty string here means no limit. For example, NULL gives
                    // TimeLimit = null, and a stored 30 gives TimeLimit = 30 by unboxing the int.
                    if (reader["timeLimit"].ToString() == "")
                        testPart.TimeLimit = null;
                    else
                        testPart.TimeLimit = (int?)reader["timeLimit"];
                    // Same NULL check as for timeLimit: an empty string leaves the pause limit
                    // null, otherwise the stored int is unboxed.
                    if (reader["pauseTimeLimit"].ToString() == "")
                        testPart.PauseTimeLimit = null;
                    else
                        testPart.PauseTimeLimit = (int?)reader["pauseTimeLimit"];
                    // These two bit columns are cast directly with no DBNull check, so the
                    // procedure must return a value for both; a NULL would throw
                    // InvalidCastException.
                    testPart.PauseIsSkipable = (bool)reader["pauseIsSkipable"];
                    testPart.HasPause = (bool)reader["hasPause"];
                    // GetQuestionBlocks opens its own DbAccess, separate from the one whose reader
                    // is still open in this loop, and passes the poll flag through unchanged.
                    testPart.QuestionBlocks = GetQuestionBlocks(testPart.Id, poll);
                    testParts.Add(testPart);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            log.Debug(sw.EndTick("DataLayerDb.GetTestParts(" + test_id.ToString() + "," + poll.ToString() + " ) took:"));
            return testParts;
        }
        #endregion

        #region question block

        /// <summary>
        /// get querry all referenced/used questions and fills the test(parts) submitted
        /// </summary>
        /// <param name="testpart_id">the testpart to fill</param>
        private List<QuestionBlock> GetQuestionBlocks(Guid testpart_id, bool poll)
        {
            // Same pattern as GetTestParts, one level down: one row per block, each turned into a
            // QuestionBlock with its base pool loaded.
            log.Debug("DataLayerDb.GetQuestionBlocks(" + testpart_id.ToString() + ",..) started");
            StopWatch sw = new StopWatch();

            List<QuestionBlock> qbs = new List<QuestionBlock>();

            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams = new List<SqlParameter> { new SqlParameter("@testpart_id", testpart_id) };

            try
            {
                SqlDataReader reader = dbAccess.GetDataRows("sp_GetTasQuestionBlocks", reqParams);

                while (reader.Read())
                {
                    QuestionBlock qb = QuestionBlock.New();
                    qb.Id = new Guid(reader["id"].ToString());
                    qb.TopicId = new Guid(reader["topic_id"].ToString());
                    // The base pool is loaded in full by GetQuestionPool from the basepool_id
                    // column, with the poll flag and default SerializeOptions. Each block triggers
                    // its own pool query while this reader is still open.
                    qb.BasePool = GetQuestionPool(new Guid(reader["basepool_id"].ToString()), poll, new SerializeOptions());
                    qbs.Add(qb);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            log.Debug(sw.EndTick("DataLayerDb.GetQuestionBlocks(" + testpart_id.ToString() + ",..) took: "));
            return qbs;
        }
        #endregion

        #region save

        /// <summary>
        /// Writes one block of a part, with its list position as the sort value, and then rebuilds
        /// the block's base pool. keepOrder is turned into 1 or 0 for SaveQuestionPool.
        /// </summary>
        private void SaveQuestionBlock(TestPart tp, int elementIndex, bool keepOrder, SerializeOptions options)
        {
            log.Debug("DataLayerDb.SaveQuestionBlock(" + tp.Id.ToString() + "," + elementIndex.ToString() + ") started...");
            StopWatch sw = new StopWatch();
            DbAccess dbAccess = new DbAccess();
            QuestionBlock questionBlock = tp.QuestionBlocks[elementIndex];
            // A block without a base pool is skipped completely, so no block row is written for
            // it; only blocks that have a pool reach the database.
            if (questionBlock.BasePool == null)
                return;

            // @sort is the block's index in tp.QuestionBlocks; for example, the third block in the
            // list is stored with sort 2, which keeps the list order when the blocks are read
            // back.
            List<SqlParameter> reqParams =
                        new List<SqlParameter> {
                            new SqlParameter("@id", questionBlock.Id),
                            new SqlParameter("@testpart_id", tp.Id),
                            new SqlParameter("@topic_id", questionBlock.TopicId),
                            new SqlParameter("@subjectgroup_id", Guid.Empty),
                            new SqlParameter("@basepool_id", questionBlock.BasePool.Id),
                            new SqlParameter("@sort", elementIndex) };
            try
            {
                // The block row is written before its pool is touched, so the block exists even if
                // the pool steps that follow throw.
                dbAccess.Execute("sp_SaveTasQuestionBlock", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            //save the connected basepool and its subpools/questions...
            DeleteTasQuestionPoolPhysical(questionBlock.BasePool.Id);
            // The stored pool is deleted physically first and then written again from the
            // in-memory BasePool, so the saved pool matches the object exactly. The pool is always
            // fully rewritten, even when nothing in it changed.
            SaveQuestionPool(questionBlock.BasePool, options, keepOrder ? 1 : 0);
            log.Debug(sw.EndTick("DataLayerDb.SaveQuestionBlock(" + tp.Id.ToString() + "," + elementIndex.ToString() + ") took: "));
        }

        /// <summary>
        /// Saves the part at elementIndex of the test, with that index as its sort value, and then
        /// saves each of its question blocks in list order.
        /// </summary>
        private void SaveTestPart(Test t, int elementIndex, SerializeOptions options)
        {
            log.Debug("DataLayerDb.SaveTestPart(" + t.Id.ToString() + "," + elementIndex.ToString() + ") started...");
            StopWatch sw = new StopWatch();
            DbAccess dbAccess = new DbAccess();
            TestPart tp = t.TestParts[elementIndex];

            // TimeLimit and PauseTimeLimit are nullable ints passed as they are; the other values
            // are plain fields of the part.
            List<SqlParameter> reqParams =
                new List<SqlParameter> {
                    new SqlParameter("@id", tp.Id),
                    new SqlParameter("@test_id", t.Id),
                    new SqlParameter("@timeLimit", tp.TimeLimit),
                    new SqlParameter("@hasPause", tp.HasPause),
                    new SqlParameter("@pauseTimeLimit", tp.PauseTimeLimit),
                    new SqlParameter("@pauseIsSkipable", tp.PauseIsSkipable),
                    new SqlParameter("@sort", elementIndex) };

            try
            {
                dbAccess.Execute("sp_SaveTasTestPart", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            // Blocks are saved only after the part row is written, each with its own index as
            // sort. Order is kept for every block when the test is a poll or uses manual ordering;
            // for example, an exam with ManualOrdering false passes keepOrder false to all of its
            // blocks.
            for (int i = 0; i < tp.QuestionBlocks.Count; i++)
            {
                SaveQuestionBlock(tp, i, t.Mode == Test.TestMode.Poll || t.ManualOrdering, options);
            }
            log.Debug(sw.EndTick("DataLayerDb.SaveTestPart(" + t.Id.ToString() + "," + elementIndex.ToString() + ") took: "));
        }
        #endregion


        #region delete test


        /// <summary>
        /// Deletes one part bottom-up: each block (and its pool) first, then the part row itself. A
        /// null part does nothing.
        /// </summary>
        private void DeleteTasTestPartPhysical(TestPart tp)
        {
            if (tp == null)
                return;
            log.Debug("DataLayerDb.DeleteTasTestPartPhysical(" + tp.Id.ToString() + ") started...");
            StopWatch sw = new StopWatch();

            // Removing the blocks before the part row means no block or pool row still refers to
            // the part when its own row is deleted.
            foreach (QuestionBlock qb in tp.QuestionBlocks)
            {
                DeleteTasQuestionBlockPhysical(qb);
            }
            // The DbAccess is created only after the block deletes are done, since each block
            // delete uses its own DbAccess.
            DbAccess dbAccess = new DbAccess();
            {
                List<SqlParameter> reqParams
                    = new List<SqlParameter> { new SqlParameter("@id", tp.Id) };
                try
                {
                    dbAccess.Execute("sp_DeleteTasTestPartPhysical", reqParams);
                }
                finally
                {
                    dbAccess.CloseConnection();
                }
                log.Debug(sw.EndTick("DataLayerDb.DeleteTasTestPartPhysical(" + tp.Id.ToString() + ") took: "));
            }
        }

        /// <summary>
        /// Removes every part row of a test in one procedure call by test id. Unlike
        /// DeleteTasTestPartPhysical, it does not walk the blocks or pools first.
        /// </summary>
        private void DeleteAllTasTestPartsPhysical(Guid test_id)
        {
            log.Debug("DataLayerDb.DeleteAllTasTestPartsPhysical(" + test_id.ToString() + ") started...");
            StopWatch sw = new StopWatch();
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter> { new SqlParameter("@test_id", test_id) };
            try
            {
                //remark: questions itself have to be deleted separately!!!
                dbAccess.Execute("sp_DeleteTasTestAllPartsPhysical", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            log.Debug(sw.EndTick("DataLayerDb.DeleteAllTasTestPartsPhysical(" + test_id.ToString() + ") took: "));
        }

        /// <summary>
        /// Deletes a block's base pool (if it has one) and then the block row. A null block does
        /// nothing.
        /// </summary>
        private void DeleteTasQuestionBlockPhysical(QuestionBlock b)
        {
            if (b == null)
                return;
            log.Debug("DataLayerDb.DeleteTasQuestionBlockPhysical(" + b.Id.ToString() + ") started...");
            StopWatch sw = new StopWatch();
            // The pool goes first, so the block row is never removed while its pool is still
            // stored. A block without a pool skips straight to the row delete.
            if (b.BasePool != null)
                DeleteTasQuestionPoolPhysical(b.BasePool.Id);

            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams
                = new List<SqlParameter> { new SqlParameter("@id", b.Id) };
            try
            {
                dbAccess.Execute("sp_DeleteTasQuestionBlockPhysical", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            log.Debug(sw.EndTick("DataLayerDb.DeleteTasQuestionBlockPhysical(" + b.Id.ToString() + ") took: "));
        }
        #endregion

        #region methods for test assignment

        /// <summary>
        /// returns all tests belonging to the specified module
        /// </summary>
        /// <param name="module_id"></param>
        /// <returns></returns>
        public DataTable GetTestTableByModule(Guid module_id, bool sortAscending)
        {
            // Asks for all three modes, so the result holds the module's exams, exercises and
            // polls together.
            List<Test.TestMode> testModes = new List<Test.TestMode>();
            testModes.Add(Test.TestMode.Exam);
            testModes.Add(Test.TestMode.Exercise);
            testModes.Add(Test.TestMode.Poll);

            return GetTasTestsByModule(module_id, testModes, sortAscending);
        }

        /// <summary>
        /// Overload without user counts; it passes fillUserCount = false.
        /// </summary>
        public DataTable GetTasTestsByModule(Guid module_id, List<Test.TestMode> modes, bool sortAscending)
        {
            return GetTasTestsByModule(module_id, modes, sortAscending, false);
        }

        /// <summary>
        /// Runs the procedure once per requested mode and merges the result tables into the first
        /// one. If modes is empty, no call is made and null is returned.
        /// </summary>
        public DataTable GetTasTestsByModule(Guid module_id, List<Test.TestMode> modes, bool sortAscending, bool fillUserCount)
        {
            DbAccess dbAccess = new DbAccess();
            DataTable ret = null;

            // The same DbAccess is reused for every mode and closed after each call, so each
            // iteration starts with its own procedure call.
            foreach (Test.TestMode mode in modes)
            {
                List<SqlParameter> reqParams =
                            new List<SqlParameter> {
                                new SqlParameter("@module_id", module_id),
                                new SqlParameter("@testMode", (int)mode),
                                new SqlParameter("@sortAscending", sortAscending),
                                new SqlParameter("@fillUserCount", fillUserCount)
                };

                try
                {
                    // DataTable.Merge adds the rows of later tables to the first table, or updates
                    // matching rows if a primary key is set. For example, modes [Exam, Poll] give
                    // one table with the exam rows first and the poll rows after them, so
                    // sortAscending orders rows only within each mode's group.
                    DataTable tests = dbAccess.GetDataSetRows("sp_GetTasTestsByModule", reqParams).Tables[0];
                    if (ret == null)
                        ret = tests;
                    else
                        ret.Merge(tests);
                }
                finally
                {
                    dbAccess.CloseConnection();
                }
            }
            return ret;
        }

        public DataTable GetExercisesExamsBySeminarAndUser(Guid module_id, int user_id, int language_id)
        {
            DbAccess dbAccess = new DbAccess();
            DataTable ret = null;

            List<SqlParameter> reqParams =
                        new List<SqlParameter> {    new SqlParameter("@module_id", module_id),
                                                    new SqlParameter("@user_id", user_id),
                                                    new SqlParameter("@language_id", language_id)};
            try
            {
                // Returns the first result table of the procedure for this module, user and
                // language.
                ret = dbAccess.GetDataSetRows("sp_GetExercisesExamsBySeminarAndUser", reqParams).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return ret;
        }

        /// <summary>
        /// retrieves test information like name, inactive and template specific attributes via a direkt DB hit
        /// </summary>
        /// <param name="test_id"></param>
        /// <returns></returns>
        public DataRow GetTestInfo(Guid test_id)
        {
            // Returns the first row of the info table, or null when the test has no row. The
            // finally block closes the connection even when the row is returned from inside the
            // try.
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter> { new SqlParameter("@test_id", test_id) };
            try
            {
                DataTable ret = dbAccess.GetDataSetRows("sp_GetTasTestInfo", reqParams).Tables[0];
                if (ret.Rows.Count > 0)
                {
                    return ret.Rows[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// retrieves test information (extended) via a direct DB call
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="current_user_id"></param>
        /// <returns></returns>
        public DataRow GetTestInfoEx(Guid test_id, int current_user_id, bool showFrozen)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> reqParams = new List<SqlParameter> { new SqlParameter("@test_id", test_id) };
            // The user id parameter is given an explicit Int type and its value is set through the
            // initializer; showFrozen is sent as @frozen_test_session.
            reqParams.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });
            reqParams.Add(new SqlParameter("@frozen_test_session", showFrozen));
            try
            {
                // As in GetTestInfo, only the first row is returned, and null when there are none.
                DataTable ret = dbAccess.GetDataSetRows("sp_GetTasTest", reqParams).Tables[0];
                if (ret.Rows.Count > 0)
                {
                    return ret.Rows[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// retrieves grade information for the test (for test editing and sequence number creation)
        /// </summary>
        /// <param name="test_id"></param>
        /// <returns></returns>
        public DataTable GetTestGradesInfo(Guid test_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter> { new SqlParameter("@test_id", test_id) };
            try
            {
                // The table is returned from inside the try; the finally block still closes the
                // connection before the caller gets it.
                return dbAccess.GetDataSetRows("sp_GetTasTestGrades", reqParams).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// returns a list of those tests that are assigned to the supplied target group
        /// </summary>
        /// <param name="targetGroupId">id of relevant target group</param>
        /// <returns></returns>
        public DataTable GetTestsByTargetGroup(int targetGroupId)
        {
            DbAccess dbAccess = new DbAccess();
            DataTable ret = null;

            List<SqlParameter> reqParams =
                            new List<SqlParameter> { new SqlParameter("@targetGroupId", targetGroupId) };
            try
            {
                // Returns the procedure's first table of tests for this target group.
                ret = dbAccess.GetDataSetRows("sp_GetTasTestsByTargetGroup", reqParams).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return ret;
        }

        /// <summary>
        /// returns all cbt tests (exams, xams with certification_id not null) that are assigned to the users seminars
        /// - considering possible event bookings, i.e. learner can also view all tests that are assigned
        ///   to the seminar the learner has booked for an event
        /// </summary>
        /// <param name="user_id">id of the user</param>
        /// <returns></returns>
        public override DataTableTests GetTestsByLearner(int user_id)
        {
            // Calls the full overload with ignoreMaximumTestExecutions = false.
            return GetTestsByLearner(user_id, false);
        }

        /// <summary>
        /// returns all cbt tests (exams, xams with certification_id not null) that are assigned to the users seminars
        /// - considering possible event bookings, i.e. learner can also view all tests that are assigned
        ///   to the seminar the learner has booked for an event
        /// </summary>
        /// <param name="user_id">id of the user</param>
        /// <param name="ignoreMaximumTestExecutions">if true, test executions are not considered</param>
        /// <returns></returns>
        public override DataTableTests GetTestsByLearner(int user_id, bool ignoreMaximumTestExecutions)
        {
            DbAccess dbAccess = new DbAccess();
            DataTable ret = null;

            List<SqlParameter> reqParams =
                        new List<SqlParameter> { new SqlParameter("@user_id", user_id) };

            // The flag is sent only when it is true; when it is false,
            // @ignoreMaximumTestExecutions is not sent, so the procedure runs with its own
            // handling for a missing value.
            if(ignoreMaximumTestExecutions)
                reqParams.Add(new SqlParameter("@ignoreMaximumTestExecutions", 1));

            try
            {
                ret = dbAccess.GetDataSetRows("sp_GetTestsByLearner", reqParams).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            // The raw table is wrapped in a DataTableTests before it is returned.
            return new DataTableTests(ret);
        }

        /// <summary>
        /// retrieves those tests contained in some specific category
        /// </summary>
        /// <param name="questionCategory_id"></param>
        /// <returns></returns>
        private DataTable GetTestTableByQuestionCategory(Guid questionCategory_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter> { new SqlParameter("@questionCategory_id", questionCategory_id) };
            try
            {
                // Unlike most methods here, this checks the table count: a result with no tables
                // gives a new empty DataTable instead of an index exception, so callers never get
                // null.
                DataSet ds = dbAccess.GetDataSetRows("sp_GetTasTestsByQuestionCategory", reqParams);
                if (ds.Tables.Count > 0)
                    return ds.Tables[0];
                return new DataTable(); //empty
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// retrieves those tests containing a certain question
        /// </summary>
        /// <param name="question_id"></param>
        /// <returns></returns>
        public DataTable GetTestTableByQuestion(Guid question_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter> { new SqlParameter("@question_id", question_id) };
            try
            {
                // Same guard as GetTestTableByQuestionCategory: no result tables gives an empty
                // DataTable.
                DataSet ds = dbAccess.GetDataSetRows("sp_GetTasTestsByQuestion", reqParams);
                if (ds.Tables.Count > 0)
                    return ds.Tables[0];
                return new DataTable(); //empty
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// get list of all tests of a certain mandator
        /// </summary>
        /// <param name="mandator_id"></param>
        /// <returns></returns>
        public DataTable GetTestTableByMandator(Guid mandator_id, bool deleted, bool sortAscending, int languageId, AppUser currentUser)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter> { new SqlParameter("@mandator_id", mandator_id)};
            reqParams.Add(new SqlParameter("@deleted", deleted));
            reqParams.Add(new SqlParameter("@sortAscending", sortAscending));
            reqParams.Add(new SqlParameter("@language_id", languageId));
            // With no current user, the user id and rights parameters are left out and the
            // procedure gets only the mandator, deleted, sort and language values.
            if (currentUser != null)
            {
                reqParams.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUser.UserId });
                // If HasFunction returns a bool, GetHashCode turns it into an int of 1 for true
                // and 0 for false, which is sent as @hasFullItemRight.
                reqParams.Add(new SqlParameter("@hasFullItemRight", SqlDbType.Int) { Value = currentUser.HasFunction(Function.FcnIsAuthorizedForAllItems).GetHashCode()});
            }
            try
            {
                return dbAccess.GetDataSetRows("sp_GetTasTestsByMandator", reqParams).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// retrieve the assigned modules of a specific test
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="module_id"></param>
        public DataTable GetTasTestToModuleAssignment(Guid test_id, Guid module_id, int user_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            // When module_id is Guid.Empty, @module_id is left out of the call altogether;
            // otherwise the assignment is queried for that module.
            if (module_id != Guid.Empty )
                reqParams.Add(new SqlParameter("@module_id", module_id));
            reqParams.Add(new SqlParameter("@test_id", test_id));
            reqParams.Add(new SqlParameter("@user_id", user_id));

            try
            {
                return dbAccess.GetDataSetRows("sp_GetTasTestToModuleAssignment", reqParams).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// whether the test is assigned in some testGroup or not
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="module_id"></param>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public bool IsTestGroupTest(Guid test_id, Guid module_id, int user_id)
        {
            DbAccess dbAccess = new DbAccess();

            // Same optional @module_id rule as GetTasTestToModuleAssignment.
            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@test_id", test_id));
            if (module_id != Guid.Empty)
                reqParams.Add(new SqlParameter("@module_id", module_id));
            reqParams.Add(new SqlParameter("@user_id", user_id));

            try
            {
                // The function result is nullable; only an exact 1 counts as a test group test.
                // For example, null, 0 or 2 all return false.
                int? isTestGroupTest = dbAccess.ExecuteNullableResult("fn_IsTestGroupTest", reqParams);
                return isTestGroupTest.HasValue && isTestGroupTest.Value == 1;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// retrieve the assigned modules of a specific test
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="load_test_table"></param>
        public DataTable GetTasAssignedTestModules(Guid test_id, bool load_test_table)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@test_id", test_id));
            // load_test_table is passed through as @test_table.
            reqParams.Add(new SqlParameter("@test_table", load_test_table));
            try
            {
                return dbAccess.GetDataSetRows("sp_GetTasAssignedTestModules", reqParams).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// retrieve the assigned eduOffer's of a specific module
        /// </summary>
        /// <param name="module_id"></param>
        public DataTable GetTasAssignedModuleEduOffers(Guid module_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@module_id", module_id));

            try
            {
                // Returns the procedure's first table for this module.
                return dbAccess.GetDataSetRows("sp_GetTasAssignedModuleEduOffers", reqParams).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        
        /// <summary>
        /// applies a test to a seminar
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="module_id"></param>
        public void ApplyTestToSeminar(Guid test_id, Guid module_id, DateTime? availableFrom, DateTime? availableTo, bool manualStart, int sortOrder, bool hidden, bool? showInAppointments)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@test_id", test_id));
            reqParams.Add(new SqlParameter("@module_id", module_id));
            reqParams.Add(new SqlParameter("@availableFrom", availableFrom));
            reqParams.Add(new SqlParameter("@availableTo", availableTo));
            // A null showInAppointments is sent as false, so this overload always sends a value
            // for that parameter.
            reqParams.Add(new SqlParameter("@showInAppointments", showInAppointments.HasValue ? showInAppointments : false));

            // manualStart and hidden are sent as 0 or 1 ints rather than as bools; for example,
            // manualStart true and hidden false give @manualStart 1 and @hidden 0.
            int manual = 0;
            if (manualStart)
                manual = 1;
            reqParams.Add(new SqlParameter("@manualStart", manual));
            reqParams.Add(new SqlParameter("@sortOrder", sortOrder));
            int hide = 0;
            if (hidden)
                hide = 1;
            reqParams.Add(new SqlParameter("@hidden", hide));
            try
            {
                dbAccess.Execute("sp_ApplyTestToSeminar", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// applies a test to a seminar
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="module_id"></param>
        public void ApplyTestToSeminar(Guid test_id, Guid module_id, DateTime? availableFrom, DateTime? availableTo, bool manualStart, int sortOrder, bool hidden)
        {
            // Same call as the overload above, but @showInAppointments is not sent at all, so the
            // procedure gets no value for it, where the other overload sends at least false.
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@test_id", test_id));
            reqParams.Add(new SqlParameter("@module_id", module_id));
            reqParams.Add(new SqlParameter("@availableFrom", availableFrom));
            reqParams.Add(new SqlParameter("@availableTo", availableTo));
            int manual = 0;
            if (manualStart)
                manual = 1;
            reqParams.Add(new SqlParameter("@manualStart", manual));
            reqParams.Add(new SqlParameter("@sortOrder", sortOrder));
            int hide = 0;
            if (hidden)
                hide = 1;
            reqParams.Add(new SqlParameter("@hidden", hide));
            try
            {
                dbAccess.Execute("sp_ApplyTestToSeminar", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// removes all tests from an edu offer
        /// </summary>
        /// <param name="eduOffer_id"></param>
        public void RemoveAllTestsFromEduOffer(int eduOffer_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@eduOffer_id", eduOffer_id));

            try
            {
                // Removes, in one call, every test assignment of the given edu offer.
                dbAccess.Execute("sp_RemoveTestsFromEduOffer", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// applies a test to an edu offer
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="eduOffer_id"></param>
        public void ApplyTestToEduOffer(Guid test_id, int eduOffer_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@test_id", test_id));
            reqParams.Add(new SqlParameter("@eduOffer_id", eduOffer_id));
            try
            {
                // Adds one test to an edu offer; the reverse step is RemoveAllTestsFromEduOffer.
                dbAccess.Execute("sp_ApplyTestToEduOffer", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// removes the assignment of a certain test with a seminar
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="module_id"></param>
        public void RemoveTestFromSeminar(Guid test_id, Guid module_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@test_id", test_id));
            reqParams.Add(new SqlParameter("@module_id", module_id));
            try
            {
                // Removes the link between one test and one seminar; it is the reverse of
                // ApplyTestToSeminar.
                dbAccess.Execute("sp_RemoveTestFromSeminar", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        /// <summary>
        /// retrieves the number of sessions for the current user which are running or finished for a certain test
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public int GetTestExecutionCount(Guid test_id, int user_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> reqParams =
                        new List<SqlParameter>();
            reqParams.Add(new SqlParameter("@test_id", test_id));
            reqParams.Add(new SqlParameter("@user_id", user_id));

            int ret = 0;

            try
            {
                // The count is the integer that Execute returns for fn_GetTestExecutionCount,
                // passed back unchanged. If the call throws, the exception is raised after the
                // connection is closed, and the initial 0 is never returned.
                ret = dbAccess.Execute("fn_GetTestExecutionCount", reqParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return ret;
        }
    }
}
