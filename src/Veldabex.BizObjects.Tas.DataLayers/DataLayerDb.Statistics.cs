using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// This part defines SQL Database specific things for TAS. Since the current design of the system is built
    /// to apply to different data layers - which are each being responsible for accessing one specific kind of
    /// physical persistence layer - the current partial class refers to the part of the GPS DataLayer which has
    /// to do with a SQL Database Language - implementing SQL Server functions like actually retrieving and
    /// updating Objects and their data into storage so that it is preserved even after execution of the
    /// program.
    /// </summary>
    public partial class DataLayerDb
    {
        #region Selecting (Loading) TestSessions

        /// <summary>
        /// Returns the test activity of users for a specific Test, page by page.
        /// </summary>
        /// <param name="currentUserId">User ID of the person executing this command.</param>
        /// <param name="testId">The ID of the Test which the activity references to.</param>
        /// <returns></returns>
        public DataTable GetUserTestActivity(int currentUserId, Guid testId, string searchValue,
            List<int> targetGroupIds, List<Guid> orgUnitIds, bool includeOnlyOULeafManagers, bool isAuthorizedForAllTgsContent,
            string sDivision, string sOffice,
            int? nMaxRecords, int nCursorPos, ref int nMaxRecordsInDatabase, string sortField, bool isSortDescending)
        {
            // A new DbAccess is created per call, and the finally block closes its connection
            // whether the call returns or throws.
            var db = new DbAccess();
            var pattern = DbUtil.SplitSeachPattern(searchValue, true);
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            parameters.Add(new SqlParameter("@test_id", testId));
            parameters.Add(new SqlParameter("@pattern1", pattern.Item1));
            parameters.Add(new SqlParameter("@pattern2", pattern.Item2));
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            // Cursor positions of zero or below are sent as 1, so the first page is requested. For
            // example, 0 and -3 both become 1, while 5 stays 5.
            parameters.Add(nCursorPos > 0 ? new SqlParameter("@cursorPos", nCursorPos) : new SqlParameter("@cursorPos", 1));
            // A page size of null or -1 leaves the Int parameter without a Value, which SqlClient
            // treats as not supplied, so the procedure's own default applies. Any other number,
            // including 0 or other negatives, is passed through unchanged.
            parameters.Add(nMaxRecords == null || nMaxRecords == -1 ? new SqlParameter("@recordsPerPage", SqlDbType.Int) : new SqlParameter("@recordsPerPage", nMaxRecords));

            // Sent as InputOutput, so the caller's current total goes in and the procedure's total
            // comes back out through the same parameter object.
            var paramRecordsInDatabase = new SqlParameter("@recordsInDatabase", nMaxRecordsInDatabase);
            paramRecordsInDatabase.Direction = ParameterDirection.InputOutput;
            parameters.Add(paramRecordsInDatabase);

            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));

            // A null or empty division leaves a typed NVarChar parameter without a Value, so it is
            // treated as not supplied. Only a non-empty value goes through WildcardSearch.
            parameters.Add(!String.IsNullOrEmpty(sDivision) ? new SqlParameter("@division", DbUtil.WildcardSearch(sDivision, true, true, true)) : new SqlParameter("@division", SqlDbType.NVarChar));
            // Same rule as the division: an empty office is sent without a value.
            parameters.Add(!String.IsNullOrEmpty(sOffice) ? new SqlParameter("@office", DbUtil.WildcardSearch(sOffice, true, true, true)) : new SqlParameter("@office", SqlDbType.NVarChar));
            parameters.Add(new SqlParameter("@sortField", sortField));
            parameters.Add(new SqlParameter("@isSortDescending", isSortDescending));
            try
            {
                DataSet ds;
                db.GetDataSetRows(out ds, "sp_GetUserTestActivity", parameters);
                // The total is only read back after the call succeeds, so on an exception the
                // caller's ref value keeps what it held before. The procedure must put a number
                // here: a DBNull value becomes an empty string and int.Parse throws
                // FormatException.
                nMaxRecordsInDatabase = int.Parse(paramRecordsInDatabase.Value.ToString());
                // This assumes the procedure returns at least one result set. An empty DataSet
                // makes Tables[0] throw IndexOutOfRangeException here and in the other methods
                // that index it directly.
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Fetches and returns the requested Question Category Statistic values for Questions 
        /// (including 'GroupQuestion' and 'GroupQuestionPart' as Question-only, not QuestionPart)
        /// with a specific QuestionCategory_Id AND are contained in TestSessions within a
        /// time span of dateFrom and dateTo.
        /// </summary>
        /// <param name="questionCategory_id">Guid of the Question Category of the Questions which the Statistics are gathered for.</param>
        /// <param name="dateFrom">Start of the time span in which the TestSessions were saved. Optional (may be either a valid DateTime object or null).</param>
        /// <param name="dateTo">End of the time span in which the TestSessions were saved. Optional (may be either a valid DateTime object or null).</param>
        /// <returns></returns>
        public DataTable GetStatsQuestionCategoryStatistics(Guid questionCategory_id,
            DateTime? dateFrom, DateTime? dateTo)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@questionCategory_id", questionCategory_id));
            // A missing bound is sent as DBNull.Value, an explicit SQL NULL, rather than leaving
            // the parameter off, so the procedure always receives both date parameters.
            if (!dateFrom.HasValue)
            {
                parameters.Add(new SqlParameter("@dateFrom", DBNull.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@dateFrom", dateFrom));
            }
            if (!dateTo.HasValue)
            {
                parameters.Add(new SqlParameter("@dateTo", DBNull.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@dateTo", dateTo));
            }
            try
            {
                return db.GetDataSetRows("sp_GetQuestionCategoryStatistics", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Fetches and returns the Question Statistics for Question IDs with a specific
        /// QuestionCategory_Id AND type. 
        /// </summary>
        /// <param name="questionCategory_id">Guid of the Question Category of the Questions which the Statistics are gathered for.</param>
        /// <param name="questionType">The type of question (see QuestionNew.cs, enum QuestionTypes)</param>
        /// <param name="dateFrom">Start of the time span in which the TestSessions were saved. Optional (may be either a valid DateTime object or null).</param>
        /// <param name="dateTo">End of the time span in which the TestSessions were saved. Optional (may be either a valid DateTime object or null).</param>
        /// <returns></returns>
        public DataTable GetStatsQuestionsIdsByType(Guid questionCategory_id,
            Questions.Question.QuestionType questionType, DateTime? dateFrom, DateTime? dateTo)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@questionCategory_id", questionCategory_id));
            // The procedure receives the enum's numeric value, so renumbering QuestionType changes
            // which questions match.
            parameters.Add(new SqlParameter("@questionType", (int)questionType));
            if (!dateFrom.HasValue)
            {
                parameters.Add(new SqlParameter("@dateFrom", DBNull.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@dateFrom", dateFrom));
            }
            if (!dateTo.HasValue)
            {
                parameters.Add(new SqlParameter("@dateTo", DBNull.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@dateTo", dateTo));
            }
            try
            {
                return db.GetDataSetRows("sp_GetTasStatsQuestionsIdsByType", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Fetches and returns the requested Question Statistic values for Questions 
        /// contained in TestSessions within a time span of dateFrom and dateTo.
        /// </summary>
        /// <param name="question_id">Guid of the Question the Statistics are gathered for.</param>
        /// <param name="dateFrom">Start of the time span in which the TestSessions were saved. Optional (may be either a valid DateTime object or null).</param>
        /// <param name="dateTo">End of the time span in which the TestSessions were saved. Optional (may be either a valid DateTime object or null).</param>
        /// <returns></returns>
        public DataTable GetStatsQuestion(Guid question_id, DateTime? dateFrom, DateTime? dateTo)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@question_id", question_id));
            if (!dateFrom.HasValue)
            {
                parameters.Add(new SqlParameter("@dateFrom", DBNull.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@dateFrom", dateFrom));
            }
            if (!dateTo.HasValue)
            {
                parameters.Add(new SqlParameter("@dateTo", DBNull.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@dateTo", dateTo));
            }

            try
            {
                return db.GetDataSetRows("sp_GetTasStatsQuestionStatistic", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Fetches and returns the requested Question Part Statistic values for Questions 
        /// contained in TestSessions.
        /// </summary>
        /// <returns>Question Part statistic</returns>
        public int GetStatsQuestionChoice(Guid testsession_id, Guid question_id, Guid questionpart_id, Guid answerpart_id)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@testsession_id", testsession_id));
            parameters.Add(new SqlParameter("@question_id", question_id));
            parameters.Add(new SqlParameter("@questionpart_id", questionpart_id));
            parameters.Add(new SqlParameter("@answerpart_id", answerpart_id));

            try
            {
                // The method returns whatever db.Execute reports for this call; no output
                // parameter is read.
                return db.Execute("sp_GetTasStatsQuestionChoice", parameters);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the number of selected wrong and correct answer part values
        /// </summary>
        /// <param name="answerPart_id">Answer Part Id value</param>
        /// <param name="dateFrom">Start of the time span in which the TestSessions were saved. Optional (may be either a valid DateTime object or null).</param>
        /// <param name="dateTo">End of the time span in which the TestSessions were saved. Optional (may be either a valid DateTime object or null).</param>
        /// <returns></returns>
        public int GetStatsAnswerPartSelectedCount(Guid answerPart_id, DateTime? dateFrom, DateTime? dateTo)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@answer_partId", answerPart_id));
            if (!dateFrom.HasValue)
            {
                parameters.Add(new SqlParameter("@dateFrom", DBNull.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@dateFrom", dateFrom));
            }
            if (!dateTo.HasValue)
            {
                parameters.Add(new SqlParameter("@dateTo", DBNull.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@dateTo", dateTo));
            }
            // Output only: the count comes back through this parameter rather than in a result
            // set, and it can be read only after Execute has run.
            var paramResult = new SqlParameter("@result", SqlDbType.Int);
            paramResult.Direction = ParameterDirection.Output;
            parameters.Add(paramResult);

            try
            {
                db.Execute("sp_GetTasStatsAnswerPartSelectedCount", parameters);

                var returnResult = 0;
                if (int.TryParse(paramResult.Value.ToString(), out returnResult))
                {
                    return returnResult;
                }

                // An output value that is DBNull or not an integer also ends here, so "no value"
                // and a count of zero both return 0 and cannot be told apart by the caller.
                return 0;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Fetches and returns the requested Discrepancy Analysis for the Questions
        /// of a Question Category.
        /// </summary>
        /// <param name="questionCategory_id">Guid of the Question Category the Analysis is gathered for.</param>
        /// <returns></returns>
        public DataTable GetStatsDiscrepancyAnalysisForQuestionCategory(Guid questionCategory_id)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@questionCategory_id", questionCategory_id));
            try
            {
                return db.GetDataSetRows("sp_GetDiscrepancyAnalysisForQuestionCategory", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Fetches and returns the requested Question Discrepancy Analysis.
        /// </summary>
        /// <param name="question_id">Guid of the Question the Analysis is gathered for.</param>
        /// <returns></returns>
        public DataTable GetStatsDiscrepancyAnalysisForQuestion(Guid question_id)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@question_id", question_id));
            try
            {
                return db.GetDataSetRows("sp_GetDiscrepancyAnalysisForQuestion", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the TestSessions for a specific user which were carried out for a Test.
        /// Note: TestSessionQuestionStatistics are not included to avoid performance issues
        /// so need to be loaded separately.
        /// </summary>
        /// <param name="user_id">User ID of the person who conducted the Tests, to which the returned sessions relate to.</param>
        /// <param name="assigned">Whether the sessions are assigned.</param>
        /// <param name="sortAscending">Sort order.</param>
        /// <returns></returns>
        public DataTable GetStatsTestSessionsAssignedToUser(int user_id, bool assigned, bool sortAscending)
        {
            // Delegates with no target group, no language, expired sessions excluded and visible
            // set to 1.
            return GetStatsTestSessionsAssignedToUser(user_id, null, assigned, sortAscending);
        }

        /// <summary>
        /// Same as the shorter overload, with an optional target group; no language filter, expired
        /// sessions excluded and visible set to 1.
        /// </summary>
        public DataTable GetStatsTestSessionsAssignedToUser(int user_id, int? targetGroup_id,
            bool assigned, bool sortAscending)
        {
            return GetStatsTestSessionsAssignedToUser(user_id, targetGroup_id, null, assigned,
                sortAscending, true);
        }

        /// <summary>
        /// Same as the overload above, but filtering by the given language.
        /// </summary>
        public DataTable GetStatsTestSessionsAssignedToUser(int user_id, int? targetGroup_id,
            int language_id, bool assigned, bool sortAscending)
        {
            return GetStatsTestSessionsAssignedToUser(user_id, targetGroup_id, language_id, assigned,
                sortAscending, true);
        }

        /// <summary>
        /// Adds control over expired sessions; visible is set to 1.
        /// </summary>
        public DataTable GetStatsTestSessionsAssignedToUser(int user_id, int? targetGroup_id,
            int? language_id, bool assigned, bool sortAscending, bool withoutExpired)
        {
            return GetStatsTestSessionsAssignedToUser(user_id, targetGroup_id, language_id, assigned,
                sortAscending, withoutExpired, 1);
        }

        /// <summary>
        /// Forwards to the full overload with no target group list, isAuthorizedForAllTgsContent
        /// set to true and no test filter.
        /// </summary>
        public DataTable GetStatsTestSessionsAssignedToUser(int user_id, int? targetGroup_id,
            int? language_id, bool assigned, bool sortAscending, bool withoutExpired, int visible)
        {
            // Every overload that lacks the flag queries with isAuthorizedForAllTgsContent set to
            // true, with no target group list and no test filter.
            return GetStatsTestSessionsAssignedToUser(user_id, targetGroup_id, null, true, null,
                language_id, assigned, sortAscending, withoutExpired, visible);
        }

        /// <summary>
        /// This is the version one to use, allowing list of target groups and restrictions on administratable test IDs
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="targetGroup_id"></param>
        /// <param name="language_id"></param>
        /// <param name="assigned"></param>
        /// <param name="sortAscending"></param>
        /// <param name="withoutExpired"></param>
        /// <param name="visible"></param>
        /// <param name="targetGroupIds"></param>
        /// <param name="isAuthorizedForAllTgsContent"></param>
        /// <param name="test_id"></param>
        /// <returns></returns>
        public DataTable GetStatsTestSessionsAssignedToUser(int user_id, int? targetGroup_id,
                                                            List<int> targetGroupIds,
                                                            bool isAuthorizedForAllTgsContent,
                                                            Guid? test_id,
                                                            int? language_id, bool assigned, bool sortAscending,
                                                            bool withoutExpired, int visible)
        {

            var db = new DbAccess();
            var parameters = new List<SqlParameter>();


            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@assigned", assigned));

            // targetGroup_id, test_id and language_id are left off when null, so the procedure
            // defaults apply. The target group list and the remaining flags are always added.
            if (targetGroup_id.HasValue)
            {
                parameters.Add(new SqlParameter("@targetGroup_id", targetGroup_id.Value));
            }
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));

            if (test_id.HasValue)
            {
                parameters.Add(new SqlParameter("@test_id", test_id.Value));
            }
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));
            if (language_id.HasValue)
            {
                parameters.Add(new SqlParameter("@language_id", language_id.Value));
            }
            parameters.Add(new SqlParameter("@withoutExpired", withoutExpired));
            parameters.Add(new SqlParameter("@visible", visible));
            try
            {
                return db.GetDataSetRows("sp_GetTasStatsTestSessionsAssignedToUser", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }
        #endregion

        /// <summary>
        /// Sessions of a user for any test, module or training.
        /// </summary>
        public DataTable GetTestSessionsByUser(int current_user_id, int user_id,
            bool sortAscending)
        {
            Guid? test_id = null;
            Guid? module_id = null;
            Guid? training_id = null;

            return GetTestSessionsByUser(current_user_id, user_id, test_id, module_id, training_id, sortAscending);
        }

        /// <summary>
        /// Sessions of a user for one test, across all modules and trainings.
        /// </summary>
        public DataTable GetTestSessionsByUser(int current_user_id, int user_id, Guid test_id,
            bool sortAscending)
        {
            Guid? module_id = null;
            Guid? training_id = null;

            return GetTestSessionsByUser(current_user_id, user_id, test_id, module_id, training_id, sortAscending);
        }

        /// <summary>
        /// Sessions of a user for one test and module. The module id is passed on as a filter value
        /// as it stands.
        /// </summary>
        public DataTable GetTestSessionsByUser(int current_user_id, int user_id, Guid test_id,
            Guid module_id, bool sortAscending)
        {
            Guid? training_id = null;

            return GetTestSessionsByUser(current_user_id, user_id, test_id, module_id, training_id, sortAscending);
        }

        /// <summary>
        /// Forwards to GetTestSessions with only the user, test, module and training filters set.
        /// </summary>
        public DataTable GetTestSessionsByUser(int current_user_id, int? user_id,
            Guid? test_id, Guid? module_id, Guid? training_id, bool sortAscending, bool isTrainerFeedback = false)
        {
            // This passes no mandator, title, training dates, org units or target group list,
            // turns off the leaf-manager restriction and sets isAuthorizedForAllTgsContent to
            // true. Event feedback stays false.
            return GetTestSessions(current_user_id, null, user_id, test_id, module_id, training_id,
                null, null, null, null, false, null, true, sortAscending, isTrainerFeedback);
        }

        /// <summary>
        /// Loads test sessions for current_user_id. Every nullable filter that has no value is left
        /// off, so the procedure's defaults decide its effect.
        /// </summary>
        public DataTable GetTestSessions(int current_user_id, Guid? mandator_id, int? filter_user_id,
            Guid? test_id, Guid? module_id, Guid? training_id, Guid? title_id, DateTime? trainingStart,
            DateTime? trainingEnd, List<Guid> orgUnitIds, bool includeOnlyOULeafManagers,
            List<int> targetGroupIds, bool isAuthorizedForAllTgsContent, bool sortAscending,
            bool isTrainerFeedback = false, bool isEventFeedback = false)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });
            // Guid.Empty is treated like null, so either one leaves the mandator filter off.
            if (mandator_id.HasValue && mandator_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            }
            if (filter_user_id.HasValue)
            {
                parameters.Add(new SqlParameter("@user_id", filter_user_id));
            }
            if (test_id.HasValue)
            {
                parameters.Add(new SqlParameter("@test_id", test_id));
            }
            if (module_id.HasValue)
            {
                parameters.Add(new SqlParameter("@module_id", module_id));
            }
            if (training_id.HasValue)
            {
                parameters.Add(new SqlParameter("@training_id", training_id));
            }
            if (title_id.HasValue)
            {
                parameters.Add(new SqlParameter("@title_id", title_id));
            }
            if (trainingStart.HasValue)
            {
                parameters.Add(new SqlParameter("@trainingStart", trainingStart));
            }
            if (trainingEnd.HasValue)
            {
                parameters.Add(new SqlParameter("@trainingEnd", trainingEnd));
            }
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));

            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));

            parameters.Add(new SqlParameter("@isTrainerFeedback", isTrainerFeedback));
            parameters.Add(new SqlParameter("@isEventFeedback", isEventFeedback));
            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetTasTestSessionsByUser", parameters);
                // A call that returns no result set yields null instead of an exception, so
                // callers must check for null before using the table.
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Loads the test status rows for the mandator, restricted by target groups and org units.
        /// The user and test filters are optional.
        /// </summary>
        public DataTable GetUserTestStatus(int current_user_id, Guid mandator_id, int? user_id,
            Guid? test_id, List<int> targetGroupIds, List<Guid> orgUnitIds, bool includeOnlyOULeafManagers,
            bool isAuthorizedForAllTgsContent, bool assigned)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            if (user_id.HasValue)
            {
                parameters.Add(new SqlParameter("@user_id", user_id));
            }
            // Guid.Empty counts as no test filter, the same as null.
            if (test_id.HasValue && test_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@test_id", test_id));
            }
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));
            parameters.Add(new SqlParameter("@assigned", assigned));

            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetUserTestStatus", parameters);
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                db.CloseConnection();
            }
        }

        #region Selecting (Loading) not finished TestSessions
        /// <summary>
        /// Returns the not finished TestSessions of a specific user for a specific Test.
        /// </summary>
        /// <param name="user_id">User ID of the person who conducted the Tests, to which the returned sessions relate to.</param>
        /// <param name="test_id">The ID of the Test which the sessions reference to.</param>
        /// <returns></returns>
        public DataTable GetNotFinishedTestSessionsByUser(int user_id,
                                                          Guid test_id, Guid module_id, bool sortAscending,
                                                          Guid? training_id = null, Guid? trainer_id = null)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@test_id", test_id));
            // Guid.Empty means no module filter, so sessions of every module of the test are
            // returned.
            if (module_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@module_id", module_id));
            }
            // Null and Guid.Empty both leave the training filter off.
            if (training_id.HasValue && training_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@training_id", training_id));
            }
            // Null and Guid.Empty both leave the trainer filter off.
            if (trainer_id != null && trainer_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@trainer_id", trainer_id));
            }
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));
            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetTasNotFinishedTestSessionsByUser", parameters);
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the last TestSession of the passed user , test and module
        /// </summary>
        /// <param name="user_id">User ID of the person who conducted the Tests, to which the returned sessions relate to.</param>
        /// <param name="test_id">The ID of the Test which the sessions reference to.</param>
        /// <param name="module_id">The ID of the Module which the sessions reference to.</param>
        /// <returns></returns>
        public System.Data.DataTable GetLastTestSessionByUser(int user_id, Guid test_id, Guid module_id)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@test_id", test_id));
            // Guid.Empty leaves the module filter off, so the last session across all modules is
            // returned.
            if (module_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@module_id", module_id));
            }
            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetTasLastTestSessionByUser", parameters);
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                db.CloseConnection();
            }
        }
        #endregion

        #region Deleting
        /// <summary>
        /// Deletes all physical TestSessions (mark for deletion) of the requested user for a specific test.
        /// </summary>
        /// <param name="current_user_id">User ID of the person executing this command.</param>
        /// <param name="user_id">The ID of the User who browsed through this Test.</param>
        /// <param name="test_id">The ID of the Test the relates to.</param>
        /// <param name="module_id">ID of module if not need to be deleted all modules</param>
        public void DeleteTestSessionsByUser(int current_user_id, int user_id, Guid test_id, Guid module_id)
        {
            // Loads this user's sessions for the test and module, sorted descending, and deletes
            // each one physically. A null table means there is nothing to delete.
            DataTable table = GetTestSessionsByUser(current_user_id, user_id, test_id, module_id, false);
            if (table == null)
            {
                return;
            }
            foreach (DataRow r in table.Rows)
            {
                // The id column must hold a Guid string. A DBNull or malformed value throws
                // FormatException and stops the loop, so the remaining rows are not deleted.
                Guid id = new Guid(r["id"].ToString());
                DeleteTasTestSessionPhysical(id);
            }
        }
        /// <summary>
        /// Deletes all TestSessions (mark for deletion) of the requested user for a specific test and real module of the test.
        /// </summary>
        /// <param name="current_user_id">User ID of the person executing this command.</param>
        /// <param name="user_id">The ID of the User who browsed through this Test.</param>
        /// <param name="test_id">The ID of the Test the relates to.</param>
        public void DeleteStatsTestSessionsByUser(int current_user_id, int user_id, Guid test_id, Guid module_id)
        {
            // Load the test in quick mode to not read complete test and all test languages from database 
            Test test = GetTest(test_id, SerializeOptions.QuickTestInfo);
            List<Guid> testIds = new List<Guid>();
            testIds.Add(test_id);

            foreach (Guid id in testIds)
            {
                // Guid.Empty picks the overload without a module filter, so sessions of all
                // modules of the test are deleted. Any other id limits deletion to that module's
                // sessions.
                DataTable table = module_id == Guid.Empty
                                  ? GetTestSessionsByUser(current_user_id, user_id, id, false)
                                  : GetTestSessionsByUser(current_user_id, user_id, id, module_id, false);
                if (table == null)
                {
                    return;
                }
                foreach (DataRow r in table.Rows)
                {
                    // Same rule as above: each id must parse as a Guid or the loop stops with the
                    // remaining sessions still in place.
                    Guid testSessionId = new Guid(r["id"].ToString());
                    DeleteTasStatsTestSessionPhysical(testSessionId);
                }
            }
        }
        #endregion

        #region Updating
        /// <summary>
        /// Updates the Status Table, which contains a summary of all mystages a certain user should pass and did
        /// pass so far.
        /// </summary>
        /// <param name="userId">The ID of the User whose Test has been passed.</param>
        /// <param name="testId">The ID of the Test, which the user passed.</param>
        /// <param name="testsession_id">The id of the test session which was successful</param>
        /// <param name="passed">This value shows if the test was successful or not.</param>
        /// <param name="pctQuestions">Fraction of questions answered right</param>

        public void UpdateUserTestStatus(Nullable<int> userId, Guid testId,
            Guid testsession_id, Nullable<int> passed, Nullable<decimal> pctQuestions)
        {
            var db = new DbAccess();
            int result = 0;
            var parameters = new List<SqlParameter>();

            // A null userId, passed or pctQuestions leaves that parameter off, so the procedure's
            // defaults apply to it.
            if (userId != null)
            {
                parameters.Add(new SqlParameter("@user_id", userId));
            }
            parameters.Add(new SqlParameter("@test_id", testId));
            parameters.Add(new SqlParameter("@testsession_id", testsession_id));
            if (passed != null)
            {
                parameters.Add(new SqlParameter("@passed", passed));
            }
            if (pctQuestions != null)
            {
                parameters.Add(new SqlParameter("@pctQuestions", pctQuestions));
            }
            // Every call from this method records the same created reason, whatever the outcome of
            // the session.
            parameters.Add(new SqlParameter("@createdReason_id",
                            (int)UserTestStatuses.CreatedReasons.TestSessionUpdated)); //12

            try
            {
                result = db.Execute("sp_UpdateUserTestStatus", parameters);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller gets no signal that the status
                // update failed and execution continues normally.
                log.ErrorFormat("UpdateUserTestStatus caused an internal Error: '{0}'", e.ToString());
            }
            finally
            {
                // On an exception result is still 0, so this info line only appears for a
                // completed call that returned a non-zero value.
                if (result != 0)
                {
                    log.InfoFormat("UpdateUserTestStatus exited with return from DB call with value '{0}'", result.ToString());
                }
                db.CloseConnection();
            }
        }
        #endregion

        #region Selecting (Loading) TestSessionQuestionStatistics
        /// <summary>
        /// Returns the TestSessionQuestionStatistics for a specific Test and/or TestSession.
        /// </summary>
        /// <param name="test_id">The ID of the Test which the statistics reference to.</param>
        /// <param name="testSession_id">The ID of the TestSession which the statistics reference to.</param>
        /// <param name="sortAscending">Sort order.</param>
        /// <returns></returns>
        public DataTable GetStatsTestSessionQuestionStatisticsByTest(Guid? test_id, Guid? testSession_id,
            bool sortAscending)
        {
            return GetStatsTestSessionQuestionStatisticsByTest(test_id, testSession_id, null, sortAscending, false);
        }

        /// <summary>
        /// The user filter is optional, while the test and session ids are always sent, without a
        /// value when null.
        /// </summary>
        public DataTable GetStatsTestSessionQuestionStatisticsByTest(Guid? test_id, Guid? testSession_id,
            int? user_id, bool sortAscending, bool addQuestionInfo)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            // A null Guid? boxes to a null reference, not DBNull, so this parameter goes out
            // without a value and the procedure's default applies. The date filters in the methods
            // above send DBNull.Value instead, which is an explicit SQL NULL.
            parameters.Add(new SqlParameter("@test_id", test_id));
            if (user_id.HasValue)
            {
                parameters.Add(new SqlParameter("@user_id", user_id));
            }
            // Same as test_id: a null session id is sent without a value rather than as SQL NULL.
            parameters.Add(new SqlParameter("@testSession_id", testSession_id));
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));
            parameters.Add(new SqlParameter("@addQuestionInfo", addQuestionInfo));
            try
            {
                return db.GetDataSetRows("sp_GetTasStatsTestSessionQuestionStatisticsByTest", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Loads question statistics across tests for current_user_id. Each list filter is sent
        /// only when it is non-null.
        /// </summary>
        public DataTable GetStatsTestSessionQuestionStatistics(int currentUserId, List<Guid> testIDs,
            List<int> targetGroupIDs, List<Guid> orgUnitIDs, bool includeOnlyOULeafManagers)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            // A null list leaves that filter parameter off entirely, while an empty list is still
            // passed through DbUtil.Param.
            if (testIDs != null)
            {
                parameters.Add(DbUtil.Param("@testIDs", testIDs));
            }
            if (targetGroupIDs != null)
            {
                parameters.Add(DbUtil.Param("@targetGroupIDs", targetGroupIDs));
            }
            if (orgUnitIDs != null)
            {
                parameters.Add(DbUtil.Param("@orgUnitIDs", orgUnitIDs));
            }
            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
            try
            {
                return db.GetDataSetRows("sp_GetTasStatsTestSessionQuestionStatistics", parameters).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }
        #endregion
    }
}
