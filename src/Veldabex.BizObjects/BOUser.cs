/*
 * Reads, creates and authenticates users through stored procedures, and each call opens its own
 * database access and releases it before returning. Single row lookups go through FirstRow, which
 * turns a nonzero return code into a DatabaseException and yields the first row or null. Writes go
 * through Execute, and each caller checks or maps its return code itself. Passwords are stored
 * only as one way hashes and checked against the stored hash. The web API members put the outcome
 * as an HTTP status code inside a Result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using Dapper;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core;
using Veldabex.Core.API;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The users: reading, creating and the passwords of the users (tblUsers), over stored procedures.
    /// </summary>
    public partial class BOUser
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOUser));

        /// <summary>kind of a user: a person or a user of the system itself (e.g. the script user)</summary>
        public enum UserType
        {
            Normal = 0,
            System = 1
        }

        /// <summary>kind of the contact data of a user (tblUsersContact.contactType_id)</summary>
        public enum ContactType
        {
            business = 1,
            personal = 2
        }

        /// <summary>order of the user lists (sp_GetUsers)</summary>
        public enum SortSpec
        {
            CodeNameAsc = 0
        }

        #region select

        /// <returns>a page of the users of the mandator the current user may see, by name pattern and role; maxRecordsInDatabase gets their count</returns>
        public static DataTable GetUsers(Guid mandatorId, AppUser currentUser, SortSpec sortOrder, int cursorPos, int recordsPerPage, string searchPattern,
            string department, int? roleId, int? targetGroupId, ref int maxRecordsInDatabase, Guid? moduleId)
        {
            // InputOutput, so the procedure gets the caller's value and writes the total count
            // back; it is read only after the call succeeds.
            var maxRecordsInDatabaseParam = new SqlParameter("@maxRecordsInDatabase", maxRecordsInDatabase) { Direction = ParameterDirection.InputOutput };
            // The optional filters go as DBNull when null, with an explicit SqlDbType so the
            // parameter type is fixed even without a value.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@current_user_id", currentUser.UserId),
                new SqlParameter("@sortOrder", (int)sortOrder),
                new SqlParameter("@cursorPos", cursorPos),
                new SqlParameter("@recordsPerPage", recordsPerPage),
                new SqlParameter("@searchPattern", searchPattern),
                new SqlParameter("@department", SqlDbType.NVarChar) { Value = (object)department ?? DBNull.Value },
                new SqlParameter("@role_id", SqlDbType.Int) { Value = (object)roleId ?? DBNull.Value },
                new SqlParameter("@targetGroup_id", SqlDbType.Int) { Value = (object)targetGroupId ?? DBNull.Value },
                new SqlParameter("@module_id", SqlDbType.UniqueIdentifier) { Value = (object)moduleId ?? DBNull.Value },
                maxRecordsInDatabaseParam
            };
            using (var dbAccess = new DbAccess())
            {
                // A nonzero return code throws before the count is read, so on failure
                // maxRecordsInDatabase keeps the value the caller passed in.
                int retCode = dbAccess.GetDataSetRows(out DataSet ds, "sp_GetUsers", parameters);
                if (retCode != 0)
                    throw new DatabaseException("sp_GetUsers", retCode);
                maxRecordsInDatabase = maxRecordsInDatabaseParam.Value.GetInt(0);
                // Only the first result table, the page of rows, is returned.
                return ds.Tables[0];
            }
        }

        /// <summary>
        /// Plain lookup without creating: the creation mandator is just the same mandator and is
        /// not used while create is false.
        /// </summary>
        public static DataRow Select(string logonName, Guid mandatorId)
        {
            return Select(logonName, mandatorId, false, mandatorId);
        }

        /// <summary>the user of the mandator; with create a missing user is created in the mandator createInMandatorId</summary>
        public static DataRow Select(string logonName, Guid mandatorId, bool create, Guid createInMandatorId)
        {
            // Null when the procedure returns no row.
            return FirstRow("sp_GetUser", new List<SqlParameter>
            {
                new SqlParameter("@descUserCn", logonName),
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@create", create),
                new SqlParameter("@createInMandator_id", createInMandatorId)
            });
        }

        public static DataRow Select(int userId)
        {
            return SelectByID(userId);
        }

        public static DataRow SelectByID(int userId)
        {
            return FirstRow("sp_GetUserByID", new List<SqlParameter> { new SqlParameter("@intUserCn", userId) });
        }

        public static DataRow GetSpecialUser(string logonName, Guid mandatorId, UserType type)
        {
            return FirstRow("sp_GetSpecialUser", new List<SqlParameter>
            {
                new SqlParameter("@descUserCn", logonName),
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@userType", (int)type)
            });
        }

        public static string GetUserName(int userId, Guid mandatorId)
        {
            DataRow user = SelectByID(userId);
            // Null both for an unknown id and for a user of another mandator; for example, user 5
            // of mandator A asked for with mandator B gives null. Otherwise the name is built from
            // Vorname, Nachname and descUserCn.
            return user == null || (Guid)user["mandator_id"] != mandatorId ? null : FullUserNameCreator.Create(user["Vorname"].ToString(), user["Nachname"].ToString(), user["descUserCn"].ToString());
        }

        internal static DataRow FirstRow(string storedProcedure, List<SqlParameter> parameters)
        {
            // Shared by all single row lookups; the connection is closed in finally, so it is
            // released also when the call throws.
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, storedProcedure, parameters);
                if (retCode != 0)
                    throw new DatabaseException(storedProcedure, retCode);
                // Null when there is no table or the first table is empty; with several matching
                // rows only the first is returned.
                return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the procedure's return code without checking it, so each caller decides whether
        /// nonzero is an error or a status.
        /// </summary>
        private static int Execute(string storedProcedure, List<SqlParameter> parameters)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                return dbAccess.Execute(storedProcedure, parameters);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion

        #region create

        /// <summary>creates or updates a user from the data of an import</summary>
        public static int Import(string logonName, string firstName, string lastName, string organisation, string email, string phone,
            string title, string region, string employeeId, string registerNumber, string mandatorName, Guid mandatorId, bool blocked)
        {
            // Optional fields go as DBNull when null; the logon name, names and mandator name are
            // passed as they are.
            int retCode = Execute("sp_ImportUser", new List<SqlParameter>
            {
                new SqlParameter("@descUserCn", logonName),
                new SqlParameter("@Vorname", firstName),
                new SqlParameter("@Nachname", lastName),
                new SqlParameter("@Organisation", (object)organisation ?? DBNull.Value),
                new SqlParameter("@email", (object)email ?? DBNull.Value),
                new SqlParameter("@telephoneNumber", (object)phone ?? DBNull.Value),
                new SqlParameter("@title", (object)title ?? DBNull.Value),
                new SqlParameter("@region", (object)region ?? DBNull.Value),
                new SqlParameter("@employeeId", (object)employeeId ?? DBNull.Value),
                new SqlParameter("@registernumber", (object)registerNumber ?? DBNull.Value),
                new SqlParameter("@mandator", mandatorName),
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@blocked", blocked)
            });
            if (retCode != 0)
                throw new DatabaseException("sp_ImportUser", retCode);
            // Any nonzero code has thrown above, so this is 0 whenever the method returns.
            return retCode;
        }

        public static void AssignRole(int userId, int roleId)
        {
            int retCode = Execute("sp_AssignUserRole", new List<SqlParameter> { new SqlParameter("@intUserCn", userId), new SqlParameter("@SecurityID", roleId) });
            if (retCode != 0)
                throw new DatabaseException("sp_AssignUserRole", retCode);
        }

        #endregion

        #region passwords

        /// <summary>stores the one way hash of the password (Cryptor.OneWayEncription)</summary>
        public static void SetUserPassword(int userId, string password, DateTime? passwordChanged, int currentUserId)
        {
            // Only the one way hash of the password leaves the process; a null change date is
            // stored as DBNull.
            int retCode = Execute("sp_SetUserPassword", new List<SqlParameter>
            {
                new SqlParameter("@intUserCn", userId),
                new SqlParameter("@password", Cryptor.OneWayEncription(password)),
                new SqlParameter("@passwordChanged", (object)passwordChanged ?? DBNull.Value),
                new SqlParameter("@modifiedBy_user_id", currentUserId)
            });
            if (retCode != 0)
                throw new DatabaseException("sp_SetUserPassword", retCode);
        }

        /// <summary>
        /// Shared by the password check and the change date, and each caller runs it as its own
        /// database call.
        /// </summary>
        private static DataRow GetPasswordData(Guid mandatorId, string userName)
        {
            return FirstRow("sp_GetUserPassword", new List<SqlParameter> { new SqlParameter("@mandator_id", mandatorId), new SqlParameter("@descUserCn", userName) });
        }

        public static bool DoesUserPasswordMatch(Guid mandatorId, string userName, string password)
        {
            DataRow row = GetPasswordData(mandatorId, userName);
            // False when the mandator has no such user; a null password is checked as the empty
            // string.
            return row != null && Cryptor.VerifyPassword(row["password"] as string, password ?? "");
        }

        public static DateTime? GetUserPasswordChanged(Guid mandatorId, string userName)
        {
            DataRow row = GetPasswordData(mandatorId, userName);
            // Null both for an unknown user and for a user without a recorded change date.
            return row == null || row["passwordChanged"] == DBNull.Value ? null : (DateTime)row["passwordChanged"];
        }

        /// <summary>the password is older than the mandator's PasswordExpiryDays (0: never expires) at the date (now when null)</summary>
        public static bool PasswordExpired(Mandator mandator, string userName, DateTime? date)
        {
            // 0 means passwords never expire, and the database is not queried at all.
            if (mandator.PasswordExpiryDays == 0)
            {
                return false;
            }
            DateTime? changed = GetUserPasswordChanged(mandator.Id, userName);
            // Without a change date the password counts as not expired. The comparison is strict:
            // with a change on day 10 and 30 expiry days it expires only after day 40, not at
            // exactly day 40.
            return changed.HasValue && changed.Value.AddDays(mandator.PasswordExpiryDays) < (date ?? Database.GetDatabaseTime());
        }

        /// <returns>0 the user may sign in, 1 blocked, 2 doesn't exist, 3 resigned or account expired</returns>
        public static int IsUserBlockedOrAccountExpired(Guid mandatorId, string userName)
        {
            // The procedure's return code is handed back unchanged as the status, and nonzero
            // codes do not throw.
            return Execute("sp_IsUserBlockedOrAccountExpired", new List<SqlParameter> { new SqlParameter("@mandator_id", mandatorId), new SqlParameter("@descUserCn", userName) });
        }

        #endregion

        #region web API (IApiUserData)

        public Result<ApiUser> Get(int userId, Guid queryingMandatorId)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // Dapper maps the columns of the first row onto ApiUser properties by name, and no
                // row gives a failed Result with a message.
                ApiUser user = connection.QueryFirstOrDefault<ApiUser>("sp_GetApiUser", new { userId, mandatorId = queryingMandatorId },
                    commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure);
                return user == null ? Result.Fail<ApiUser>(string.Format("No user {0} in mandator {1}", userId, queryingMandatorId)) : Result.Ok(user);
            }
        }

        public Result<HttpStatusCode> Put(ApiUser user, int executingUserId)
        {
            // A missing id is answered as a successful Result carrying BadRequest, so the HTTP
            // status travels in the value.
            if (user.Id == null)
            {
                return Result.Ok(HttpStatusCode.BadRequest);
            }
            // The id written back by the procedure is ignored here; 0 means OK and any other code
            // means NotFound.
            int retCode = SaveApiUser(user, executingUserId).Item1;
            return Result.Ok(retCode == 0 ? HttpStatusCode.OK : HttpStatusCode.NotFound);
        }

        public Result<Tuple<HttpStatusCode, int>> Post(ApiUser user, int executingUserId)
        {
            // A user without an id is passed as DBNull; any nonzero code becomes Conflict, and the
            // id the procedure wrote back goes with it.
            Tuple<int, int> saved = SaveApiUser(user, executingUserId);
            return Result.Ok(Tuple.Create(saved.Item1 == 0 ? HttpStatusCode.Created : HttpStatusCode.Conflict, saved.Item2));
        }

        public Result Delete(int userId, int currentUserId)
        {
            int retCode = Execute("sp_DeleteUser", new List<SqlParameter> { new SqlParameter("@intUserCn", userId), new SqlParameter("@current_user_id", currentUserId) });
            // A nonzero code becomes a failed Result naming the code instead of an exception.
            return retCode == 0 ? Result.Ok() : Result.Fail(string.Format("sp_DeleteUser returned {0}", retCode));
        }

        /// <returns>return value of sp_SaveApiUser and the id of the user</returns>
        private static Tuple<int, int> SaveApiUser(ApiUser user, int executingUserId)
        {
            // InputOutput: a null id goes in as DBNull, and the procedure writes the user's id
            // back into this parameter.
            var id = new SqlParameter("@user_id", SqlDbType.Int) { Direction = ParameterDirection.InputOutput, Value = (object)user.Id ?? DBNull.Value };
            int retCode = Execute("sp_SaveApiUser", new List<SqlParameter>
            {
                id,
                new SqlParameter("@mandator_id", user.MandatorId),
                new SqlParameter("@descUserCn", user.LogonName),
                new SqlParameter("@Vorname", (object)user.FirstName ?? DBNull.Value),
                new SqlParameter("@Nachname", (object)user.LastName ?? DBNull.Value),
                new SqlParameter("@email", (object)user.Email ?? DBNull.Value),
                new SqlParameter("@Language_ID", user.LanguageId),
                new SqlParameter("@current_user_id", executingUserId)
            });
            // 0 when the procedure left the id DBNull; for a new user given id 42, the result is
            // (0, 42).
            return Tuple.Create(retCode, id.Value == DBNull.Value ? 0 : (int)id.Value);
        }

        #endregion
    }
}
