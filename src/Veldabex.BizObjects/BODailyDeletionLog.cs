/*
 * Reads, writes and updates the per-mandator daily log of clean-up runs in the database.
 * GetPreDeletionDailyLog returns one page of stored entries, filtered by mandator, date range and
 * DeletionType. SavePreDeletionDailyLog inserts one entry per run and returns its new id.
 * UpdatePreDeletionDailyLog replaces an entry's log text by id, and GetDailyLog reads that text
 * back through a database function. Each call opens and disposes its own connection or DbAccess,
 * so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Dapper;
using log4net;
using WELRODOR.Utils;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BODailyDeletionLog
    {
        #region Log4Net definition

        private static readonly ILog log =
            LogManager.GetLogger(typeof(BODailyDeletionLog));

        #endregion

        #region types
        /// <summary>
        /// The numeric values are what the stored procedures receive as the type or action code:
        /// All is -1 and the rest run from 0 to 4. Renumbering a member changes what gets stored
        /// and filtered.
        /// </summary>
        public enum DeletionType
        {
            All = -1,
            PreDeletion = 0,
            LoginLog = 1,
            ActionLog = 2,
            UserDeletion = 3,
            Deletion = 4
        }

        #endregion
        /// <summary>
        /// Null start or end values go to the procedure as database nulls, and the procedure
        /// decides how they filter.
        /// </summary>
        public static DataTable GetPreDeletionDailyLog(Guid mandator_id, DateTime? start, DateTime? end, int pageIndex,
            int recordsPerPage, DeletionType type, out int totalRecords)
        {
            var parameters = new DynamicParameters(new
                {mandator_id, start, end, pageIndex, recordsPerPage});
            // For an int-backed enum, GetHashCode returns the underlying value, so LoginLog is
            // sent as 1 and All as -1.
            parameters.Add("type", type.GetHashCode());
            parameters.Add("@totalRecords", dbType: DbType.Int32, direction: ParameterDirection.Output);
            using (var cn = Database.CreateConnection())
            {
                cn.Open();
                var reader = cn.ExecuteReader("sp_GetPreDeletionDailyLog", parameters,
                    commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure);
                DataTable logData = new DataTable();
                logData.Load(reader);
                // The output value is read only after Load has consumed the whole result set,
                // because ADO.NET makes output parameters available only once the rows have been
                // read.
                totalRecords = parameters.Get<int>("@totalRecords");
                return logData;
            }
        }
        public static int? SavePreDeletionDailyLog(Guid mandator_id, DeletionType actionType, DateTime deleteStart,
            DateTime deleteEnd, int deletedItems, string log, int? status)
        {
            // Stays null unless DbAccess.Execute returns 0, so a failed save gives the caller null
            // instead of an id.
            int? dailyLogId = null;
            var spName = "sp_SaveCleanUpDailyLog";
            var sqlParams = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id },
                new SqlParameter("@deleteStart", SqlDbType.DateTime) { Value = deleteStart },
                new SqlParameter("@deleteEnd", SqlDbType.DateTime) { Value = deleteEnd },
                new SqlParameter("@deleteAction", SqlDbType.Int) { Value = actionType.GetHashCode() },
                new SqlParameter("@deletedItems", SqlDbType.Int) { Value = deletedItems }
            };
            // An empty or null log leaves @log out of the call, and a null status leaves @status
            // out.
            if (!string.IsNullOrEmpty(log))
            {
                sqlParams.Add(new SqlParameter() { ParameterName = "@log", SqlDbType = SqlDbType.NVarChar, Value = log });
            }
            if (status != null)
            {
                sqlParams.Add(new SqlParameter() { ParameterName = "@status", SqlDbType = SqlDbType.Int, Value = status });
            }
            // The procedure fills this output parameter with the new entry's id, which is read
            // after Execute returns.
            SqlParameter output = new SqlParameter() { ParameterName = "@dailyLog_id", SqlDbType = SqlDbType.Int, Direction = ParameterDirection.Output };
            sqlParams.Add(output);
            using (var dbAccess = new DbAccess())
            {
                if (dbAccess.Execute(spName, sqlParams) == 0)
                {
                    dailyLogId = CommonHelper.GetInt(output.Value);
                }
            }
            return dailyLogId;
        }
        public static bool UpdatePreDeletionDailyLog(int id, string log)
        {
            var spName = "sp_UpdatePreDeletionDailyLog";
            var sqlParams = new List<SqlParameter>
            {
                new SqlParameter("@id", SqlDbType.Int) { Value = id },
                new SqlParameter("@log", SqlDbType.NVarChar){ Value = log }
            };
            using (var dbAccess = new DbAccess())
            {
                // Any non-zero result from Execute counts as a failure.
                if (dbAccess.Execute(spName, sqlParams) != 0)
                {
                    return false;
                }
            }
            return true;
        }
        public static string GetDailyLog(int id)
        {
            string result = string.Empty;
            using (var cn = Database.CreateConnection())
            {
                cn.Open();
                // A SQL NULL comes back as DBNull, whose ToString is empty, so a missing text and
                // no row both end up as an empty string.
                var text = cn.ExecuteScalar($"SELECT dbo.fn_GetDailyPreDeleteLogText({id})");
                if (text != null)
                    result = text.ToString();
            }
            return result;
        }
    }
}
