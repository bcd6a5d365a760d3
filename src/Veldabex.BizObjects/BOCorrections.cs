/*
 * Backs the correction of users' learning records. It searches training and certification records
 * and reads one user's status on an item. It deletes or rewrites status, credit-point and
 * certificate rows through stored procedures. Each write method builds its own parameter list,
 * runs one procedure through a new DbAccess and closes the connection in a finally block,
 * reporting success only when Execute returns 0. Completion is handled per item kind: WBTs go
 * through theme and SCO session calls, tests through a direct procedure, and
 * SubmitCorrectionNotification can then mail the affected user.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Core;
using Veldabex.DataAccess;
using Veldabex.Core.Enums;
using Veldabex.Resources;
using WELRODOR.Utils;
using Veldabex.Core.DTO;
using System.Linq;

/// <summary>
/// Handles the correction items management
/// </summary>
namespace Veldabex.BizObjects
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Every method except SubmitCorrectionNotification is static, so that one needs an instance;
    /// the class holds no fields.
    /// </summary>
    [ComVisible(true)]
    public class BOCorrections
    {

        #region Enums

        [Serializable]
        public enum CorrectionAction
        {
            RemoveStatus,

            RemoveEducationTime,

            RemoveCertificate,

            CorrectEducationTime,

            CreateEducationTime,

            CompleteStatus
        }

        #endregion

        #region Methods

        /// <summary>
        /// Retrieves information about user's status of a learning component
        /// </summary>
        /// <param name="item_id"></param>
        /// <param name="user_id"></param>
        /// <returns>User's status informations</returns>
        public static DataRow GetUserItemHistoryStatus(Guid item_id, int user_id)
        {
            // Only the first row of the first result table is returned; null comes back when there
            // is no dataset, no table or no rows, so callers must check for null before reading
            // columns.
            List<SqlParameter> paramList = new List<SqlParameter>();

            paramList.Add(new SqlParameter("@item_id", item_id));
            paramList.Add(new SqlParameter("@user_id", user_id));

            using (DbAccess dbaccess = new DbAccess())
            {
                DataSet ds = dbaccess.GetDataSetRows("sp_GetUserItemHistoryStatus", paramList); ;
                if (ds != null && (ds.Tables.Count > 0) && ds.Tables[0].Rows.Count > 0)
                    return ds.Tables[0].Rows[0];
                else
                    return null;
            }
        }

        /// <summary>
        ///  Performs a search on the DB to get users' training and certification records
        /// </summary>
        /// <param name="mandator_id"></param>
        /// <param name="item_id"></param>
        /// <param name="ou_ids"></param>
        /// <param name="targetGroupIds"></param>
        /// <param name="divisionFilter"></param>
        /// <param name="officeFilter"></param>
        /// <param name="certificateFilter"></param>
        /// <param name="filterText"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns>All search results</returns>
        public static DataTable GetItemScores(Guid mandator_id, Guid? status_id, Guid item_id, List<Guid> ou_ids, bool includeOnlyOULeafManagers, List<int> targetGroupIds, string divisionFilter, string officeFilter, int? certificateFilter, string filterText, DateTime? start, DateTime? end, AppUser currentUser, string sortColumn, string sortOrder, int? cursorPos, int? recordsPerPage, ref int maxRecordsInDatabase)
        {
            // The free-text filter is split by DbUtil.SplitSeachPattern into two patterns that
            // reach the procedure as @pattern1 and @pattern2.
            Tuple<string, string> searchPattern = DbUtil.SplitSeachPattern(filterText, true);


            // @tgm_user_id is DBNull when there is no current user or the user has
            // FcnIsAuthorizedForAllTGs, and the user id otherwise; @current_user_id is DBNull only
            // without a user. Null OU and target-group lists become empty lists, so both list
            // parameters are always sent.
            List<SqlParameter> paramList = new List<SqlParameter>()
            {
                new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUser == null ? DBNull.Value : currentUser.UserId },
                new SqlParameter("@mandator_id", mandator_id),
                new SqlParameter("@item_id", item_id),
                new SqlParameter("@pattern1",SqlDbType.NVarChar) { Value = searchPattern.Item1 },
                new SqlParameter("@pattern2",SqlDbType.NVarChar) { Value = searchPattern.Item2 },
                DbUtil.Param("@organisationunit_ids", ou_ids ?? new List<Guid>()),
                DbUtil.Param("@targetGroup_ids", targetGroupIds ?? new List<int>()),
                new SqlParameter("@startdate",start),
                new SqlParameter("@enddate",end),
                new SqlParameter("@tgm_user_id",SqlDbType.Int) { Value = currentUser == null || currentUser.HasFunction(Function.FcnIsAuthorizedForAllTGs) ? DBNull.Value : currentUser.UserId}
            };

            // Optional filters are added only when set, so the procedure falls back to its own
            // handling for absent ones; @status_id is sent only when status_id has a value.
            if(status_id.HasValue)
                paramList.Add(new SqlParameter("@status_id",status_id));

            if (!String.IsNullOrEmpty(divisionFilter))
                paramList.Add(new SqlParameter("@division", DbUtil.WildcardSearch(divisionFilter)));
            if (!String.IsNullOrEmpty(officeFilter))
                paramList.Add(new SqlParameter("@office", DbUtil.WildcardSearch(officeFilter)));
            // A null or negative certificateFilter leaves out @certificateExist; 0 and positive
            // values are passed through unchanged.
            if (certificateFilter != null && certificateFilter >= 0)
                paramList.Add(new SqlParameter("@certificateExist", certificateFilter));
            // Null and -1 both mean "not given": with cursorPos = -1 and recordsPerPage = 25, only
            // @recordsPerPage is sent.
            if (cursorPos != null && cursorPos != -1)
                paramList.Add(new SqlParameter("@cursorPos", cursorPos));
            if (recordsPerPage != null && recordsPerPage != -1)
                paramList.Add(new SqlParameter("@recordsPerPage", recordsPerPage));
            // Sort column and order are lower-cased before sending, e.g. "LastName" and "DESC"
            // become "lastname" and "desc".
            if (!String.IsNullOrEmpty(sortColumn))
                paramList.Add(new SqlParameter("@sortColumn", sortColumn.ToLower()));
            if (!String.IsNullOrEmpty(sortOrder))
                paramList.Add(new SqlParameter("@sortOrder", sortOrder.ToLower()));
            // @childManagersOnly is always sent, whether true or false.
            paramList.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));

            using (DbAccess dbaccess = new DbAccess())
            {

                DataSet ds = dbaccess.GetDataSetRows("sp_GetItemScores", paramList);
                if (ds != null && (ds.Tables.Count > 0))
                {
                    // The total comes from the totalRowCount column of the first row, so the
                    // result rows must carry that column; an empty table sets maxRecordsInDatabase
                    // to 0. With no dataset or table the method returns null and leaves the ref
                    // value unchanged.
                    maxRecordsInDatabase = ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0]["totalRowCount"].GetInt() : 0;
                    return ds.Tables[0];
                }
                else return null;
            }
        }

        /// <summary>
        /// Reads the ids from the table-valued function fn_GetOrgUnitsSubordinateToPositionForUser;
        /// buffered: true reads every row before the connection is disposed, and ToList hands the
        /// caller a filled list.
        /// </summary>
        public static List<Guid> GetOrgUnitsSubordinateToPositionForUser(int targetUserId, Guid orgUnitMandator)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                return conn
                    .Query<Guid>(
                        sql: "SELECT id FROM dbo.fn_GetOrgUnitsSubordinateToPositionForUser(@targetUserId, @orgUnitMandator)",
                        param: new { targetUserId, orgUnitMandator },
                        commandType: CommandType.Text,
                        transaction: null,
                        buffered: true,
                        commandTimeout: Database.CommandTimeout
                    )
                    .ToList();
            }

        }

        /// <summary>
        /// This removes the certificate record from the database.
        /// </summary>
        /// <param name="userItemCertificate_id"></param>
        /// <returns></returns>
        public static bool RemoveCertificate(Guid userItemCertificate_id)
        {
            // True only when Execute returns 0 for sp_RemoveCertificate; any other value gives
            // false, and an exception propagates after the finally block has closed the
            // connection.
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@userItemCertificate_id", userItemCertificate_id));
            DbAccess dbaccess = new DbAccess();
            try
            {
                int retVal = dbaccess.Execute("sp_RemoveCertificate", paramList);
                return retVal == 0;
            }
            finally
            {
                dbaccess.CloseConnection();
            }
        }

        /// <summary>
        /// This removed the educationtime record from the user-item-score talbe.
        /// </summary>
        /// <param name="userItemScore_id"></param>
        /// <returns></returns>
        public static bool RemoveEducationTime(Guid userItemScore_id)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@userItemScore_id", userItemScore_id));
            DbAccess dbaccess = new DbAccess();
            try
            {
                // The record is removed through sp_RemoveCreditPoints, keyed by the
                // user-item-score id; 0 from Execute means success.
                int retVal = dbaccess.Execute("sp_RemoveCreditPoints", paramList);
                return retVal == 0;
            }
            finally
            {
                dbaccess.CloseConnection();
            }
        }

        /// <summary>
        /// This updates the educationtime value of a record in the user-item-score table.
        /// </summary>
        /// <param name="userItemScore_id"></param>
        /// <param name="newEducationTime"></param>
        /// <returns></returns>
        public static bool CorrectEducationTime(Guid userItemScore_id, int newEducationTime)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@userItemScore_id", userItemScore_id));
            paramList.Add(new SqlParameter("@newEducationTime", newEducationTime));
            DbAccess dbaccess = new DbAccess();
            try
            {
                // newEducationTime is passed as it is, with no range check here, so any bounds
                // rest with callers or the procedure.
                int retVal = dbaccess.Execute("sp_CorrectCreditPoints", paramList);
                return retVal == 0;
            }
            finally
            {
                dbaccess.CloseConnection();
            }
        }

        /// <summary>
        /// This creates e new user score record.
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="item_id"></param>
        /// <param name="createdBy_user_id"></param>
        /// <param name="item_status"></param>
        /// <param name="status_id"></param>
        /// <returns></returns>
        public static bool ApplyEducationTime(int user_id, Guid item_id, int createdBy_user_id, int item_status, Guid status_id)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@user_id", user_id));
            paramList.Add(new SqlParameter("@item_id", item_id));
            paramList.Add(new SqlParameter("@createdBy_user_id", createdBy_user_id));
            paramList.Add(new SqlParameter("@item_status", item_status));
            paramList.Add(new SqlParameter("@status_id", status_id));
            DbAccess dbaccess = new DbAccess();
            try
            {
                // Creates a score row for user_id and item_id with item_status and status_id,
                // recording createdBy_user_id as its author; 0 from Execute means success.
                int retVal = dbaccess.Execute("sp_ApplyUserCreditPoints", paramList);
                return retVal == 0;
            }
            finally
            {
                dbaccess.CloseConnection();
            }
        }

        /// <summary>
        /// This removes an UserItemStatus record (by the history id).
        /// </summary>
        /// <param name="status_id"></param>
        /// <returns></returns>
        public static bool RemoveUserItemStatus(Guid status_id)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@status_id", status_id));
            DbAccess dbaccess = new DbAccess();
            try
            {
                // status_id identifies the status history entry to delete.
                int retVal = dbaccess.Execute("sp_RemoveUserItemStatus", paramList);
                return retVal == 0;
            }
            finally
            {
                dbaccess.CloseConnection();
            }
        }

        /// <summary>
        /// Submits an item notification email for the correction message with an appropriate
        /// message (depends on what action is triggered).
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="userId"></param>
        /// <param name="title"></param>
        /// <param name="itemType"></param>
        /// <param name="reason"></param>
        /// <param name="Mandator"></param>
        /// <param name="AppUser"></param>
        /// <param name="date"></param>
        public void SubmitCorrectionNotification(string actionType, int userId, string title, string itemType, string reason, Mandator Mandator, AppUser AppUser, DateTime? date)
        {
            // The user row and the business contact data are both loaded before the check. Mail
            // goes out only when the user exists and has a non-empty business address; otherwise
            // the method returns without any signal.
            DataRow row = BOUser.SelectByID(userId);

            BOUser.ContactData cd = new BOUser.ContactData(Mandator.Id, userId, BOUser.ContactType.business);
            cd.LoadDataFromDatabase();

            if (row != null && !String.IsNullOrEmpty(cd.EMail))
            {
                // The timestamp comes from the database clock through Database.GetDatabaseTime,
                // not from the local machine's clock.
                DateTime dtNow = Database.GetDatabaseTime();

                // senderName, together with the context, selects the sender built by
                // CorrectionMailFactory.
                string senderName = "ItemCorrection.Notification";

                // A DBNull firstname becomes an empty string; 1031 and Guid.Empty are the
                // fallbacks handed to GetInt and GetGuid for language and mandator.
                AffectedUser user = new AffectedUser(row["user_id"].GetInt(), row["descUserCn"].ToString(), row["lastname"].ToString(),
                                                        row["firstname"] != System.DBNull.Value ? row["firstname"].ToString() : String.Empty,
                                                        row["Language_ID"].GetInt(1031), cd.EMail, row["mandator_id"].GetGuid(Guid.Empty));

                // The context carries the action, item title and type, reason, the acting user's
                // full name and the timestamp, plus the affected user.
                CorrectionContext ctx = new CorrectionContext(new ItemCorrection(actionType, title, itemType, reason, AppUser.FullName, dtNow),
                                                                    user);

                // Recipient data is taken from the loaded user row, so its mandator comes from
                // that row; the Mandator argument is used only to load contact data.
                MailRecipient to = new MailRecipient()
                {
                    MandatorId = (Guid)user.MandatorId,
                    UserId = user.UserId,
                    LanguageId = user.LanguageId,
                    Email = user.Email,

                };
                var mailFactory = new CorrectionMailFactory();
                IMailSender sender = mailFactory.GetMailSender(senderName, ctx);
                sender.SendEmail(to);
            }
        }

        /// <summary>
        /// This applies a complete status for a WBT by calling the according SCORM functions.
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="theme_id"></param>
        /// <returns></returns>
        public static bool ApplyCompleteStatusForWBT(int user_id, Guid theme_id)
        {
            try
            {
                // The steps run in sequence: start a theme session, complete the WBT's SCOs, then
                // purge theme sessions, and the first two are tagged
                // CompleteStatusByCorrectionView. Any exception in these steps is swallowed and
                // reported as false.
                BOTheme.WbtSessionInfo wbtSessionInfo = new BOTheme.WbtSessionInfo();
                wbtSessionInfo.ThemeSessionId = BOKeepAliveSession.StartThemeSession(user_id, theme_id, StatusChangeReasons.CompleteStatusByCorrectionView).ID;
                wbtSessionInfo.ScormSessionIds = BOTheme.CompleteWbtScos(theme_id, user_id, reason: StatusChangeReasons.CompleteStatusByCorrectionView);

                BOTheme.PurgeThemeSessions();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This applies a complete status for a Test by updating the record in the db directly.
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="test_id"></param>
        /// <param name="createdBy_user_id"></param>
        /// <returns></returns>
        public static bool ApplyCompleteStatusForTest(int user_id, Guid test_id, int createdBy_user_id)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@user_id", user_id));
            paramList.Add(new SqlParameter("@test_id", test_id));
            paramList.Add(new SqlParameter("@createdBy_user_id", createdBy_user_id));
            // The reason is sent as the enum's integer value, tagging the status change as made
            // from the correction view.
            paramList.Add(new SqlParameter("@createdReason_id", (int)StatusChangeReasons.CompleteStatusByCorrectionView));
            DbAccess dbaccess = new DbAccess();
            try
            {
                int retVal = dbaccess.Execute("sp_ApplyCompleteStatusForTest", paramList);
                return retVal == 0;
            }
            finally
            {
                dbaccess.CloseConnection();
            }
        }

        #endregion
    }
}
