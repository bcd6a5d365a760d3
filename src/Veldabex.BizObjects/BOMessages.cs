/*
 * Stores and reads news and announcement messages through SQL Server stored procedures, and turns
 * them into learner tiles and reminder e-mails. Two data-access styles sit side by side. The
 * static methods build SqlParameter lists by hand and run them through a DbAccess instance that a
 * finally or using block closes. The instance methods open a connection from
 * Database.CreateConnection, map rows with Dapper, and turn a SqlException into a logged, failed
 * Result. Sentinel inputs such as Guid.Empty, a language id of 0, DateTime.MinValue/MaxValue,
 * MessageTypeId.none or a negative target-group id are sent as typed parameters with no value.
 * Reminder mailing goes through one target group per call and records every mailed user in a
 * dictionary the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using Dapper;
using log4net;
using WELRODOR.Extensions;
using WELRODOR.Utils;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Extensions;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Linker;
using Veldabex.BizObjects.Linker.Generators;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Util;
using Veldabex.Web.UI;
using Veldabex.Web.UI.ViewModel.DTO.React;
using DateFormatting = WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The class mixes static helpers built on DbAccess and DataTable with instance methods that
    /// return Result objects built on Dapper, so callers need an instance only for the latter.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class BOMessages
    {
        /// <summary>
        /// Only the Dapper-based instance methods use this logger, writing each caught SqlException
        /// before they return a failed Result.
        /// </summary>
        private static ILog log = LogManager.GetLogger(typeof(BOMessages));

        /// <summary>
        /// Holds one language's title, body and headline. SendEMailReminderToAllUsersOfTargetGroup
        /// takes a dictionary of these keyed by language id and picks one entry per recipient.
        /// </summary>
        [Serializable]
        public class LanguageDependentData
        {
            public string Title { get; set; }
            public string Body { get; set; }
            public string Headline { get; set; }
        }

        #region MessageTypes
        public enum MessageTypeId
        {
            News = 0, //お知らせ
            Announcement = 1, //アナウンス
            none = 5
        }

        /// <summary>
        /// Column names used in message list tables, kept in one place so callers index DataRow
        /// fields with a single spelling.
        /// </summary>
        public static class Columns
        {
            public static readonly string Id = "id";
            public static readonly string Title = "title";
            public static readonly string LastModifiedBy = "lastModifiedBy";
            public static readonly string LastModifiedDate = "lastModified";
            public static readonly string Begin = "validFrom";
            public static readonly string End = "validTo";
            public static readonly string TargetGroups = "targetGroups";
            public static readonly string FirstTwoTargetGroups = "firstTwoTargetGroups";
            public static readonly string AllLanguagesAvailable = "allLanguagesAvailable";
        }

        /// <summary>
        /// Builds a table in memory, one row per enum member in ascending value order (News,
        /// Announcement, none). The id column is typed as the enum and name holds its ToString, so
        /// the row for value 1 is (Announcement, "Announcement"); none is listed too.
        /// </summary>
        public static DataTable GetTypes()
        {
            DataTable tblTypes = new DataTable("tblMessageTypes");
            tblTypes.Columns.Add("id", typeof(MessageTypeId));
            tblTypes.Columns.Add("name", typeof(string));

            foreach (var mti in Enum.GetValues(typeof(BOMessages.MessageTypeId)))
            {
                tblTypes.Rows.Add(new object[] { mti, mti.ToString() });
            }

            return tblTypes;
        }
        #endregion

        /// <summary>
        /// Creates one message in one language through sp_CreateMessage and returns its new id. A
        /// userId of zero or less returns Guid.Empty without touching the database, and so does a
        /// nonzero procedure return code.
        /// </summary>
        public static Guid New(MessageTypeId messageType_id, BODependencies.DependencyTypeId dependencyType_id, int userId, DateTime validFrom, DateTime validTo, string headline, string title, string body, int language_id, Guid fotoFileId)
        {
            if (userId <= 0)
                return Guid.Empty;

            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@messageType_id", (int)messageType_id));
            colParams.Add(new SqlParameter("@dependencyType_id", (int)dependencyType_id));
            colParams.Add(new SqlParameter("@intUserCn", userId));
            // DateTime.MinValue and MaxValue mean "no bound" and are sent without a value; the
            // shorter overload passes exactly these.
            colParams.Add(!validFrom.Equals(DateTime.MinValue) ? new SqlParameter("@validFrom", validFrom) : new SqlParameter("@validFrom", SqlDbType.DateTime));
            colParams.Add(!validTo.Equals(DateTime.MaxValue) ? new SqlParameter("@validTo", validTo) : new SqlParameter("@validTo", SqlDbType.DateTime));
            // A null string is sent as a typed parameter with no value, not as an empty string;
            // body uses NText, unlike the NVarChar headline and title.
            colParams.Add(headline != null ? new SqlParameter("@headline", headline) : new SqlParameter("@headline", SqlDbType.NVarChar));
            colParams.Add(title != null ? new SqlParameter("@title", title) : new SqlParameter("@title", SqlDbType.NVarChar));
            colParams.Add(body != null ? new SqlParameter("@body", body) : new SqlParameter("@body", SqlDbType.NText));

            // Seeded with Guid.Empty and marked InputOutput so the procedure can write the new id
            // back; it is read only when the call returns 0.
            SqlParameter paraMessage_id = new SqlParameter("@message_id", Guid.Empty);
            paraMessage_id.Direction = ParameterDirection.InputOutput;
            colParams.Add(paraMessage_id);
            // A language id of 0 means "not given" and is sent without a value, as is an empty
            // photo file id below.
            colParams.Add(language_id != 0 ? new SqlParameter("@language_id", language_id) : new SqlParameter("@language_id", SqlDbType.Int));
            colParams.Add(fotoFileId != Guid.Empty ? new SqlParameter("@foto_file_id", fotoFileId) : new SqlParameter("@foto_file_id", SqlDbType.UniqueIdentifier));

            DbAccess dbAccess = new DbAccess();
            try
            {
                // The returned DataSet is ignored; only the return code decides success, with 0
                // meaning the id can be read.
                if (0 == dbAccess.GetDataSetRows(out var ds, "sp_CreateMessage", colParams))
                    return (Guid)paraMessage_id.Value;
            }
            finally
            {
                // Runs on success and on exception, so the connection is released even if
                // GetDataSetRows throws.
                dbAccess.CloseConnection();
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Creates a message without a photo.
        /// </summary>
        public static Guid New(MessageTypeId messageType_id, BODependencies.DependencyTypeId dependencyType_id, int userId, DateTime validFrom, DateTime validTo, string headline, string title, string body, int language_id)
        {
            return New(messageType_id, dependencyType_id, userId, validFrom, validTo, headline, title, body, language_id, Guid.Empty);
        }

        /// <summary>
        /// Creates a message with open validity on both ends, because the MinValue/MaxValue
        /// sentinels are sent without values.
        /// </summary>
        public static Guid New(MessageTypeId messageType_id, BODependencies.DependencyTypeId dependencyType_id, int userId, string headline, string title, string body, int language_id)
        {
            return New(messageType_id, dependencyType_id, userId, DateTime.MinValue, DateTime.MaxValue, headline, title, body, language_id);
        }

        /// <summary>
        /// Same query as the next overload, without the getOnlyFrom cut-off.
        /// </summary>
        public static DataTable Select(Guid mandator_id, MessageTypeId messageType_id, int userId, BODependencies.DependencyTypeId dependencyType_id, bool ignoreDate, int language_id, bool sortByValidFrom, bool returnBody, ref int rows)
        {
            return BOMessages.Select(mandator_id, messageType_id, userId, dependencyType_id, ignoreDate, language_id, sortByValidFrom, returnBody, null, ref rows);
        }

        /// <summary>
        /// Runs sp_GetMessages, with rows serving as both mode switch and count output. rows 0 asks
        /// for the count only: the table is dropped, null is returned and rows receives the
        /// database count. A negative rows sends DBNull, returns the table and leaves rows
        /// untouched. A positive rows is passed in, and both the table and the overwritten count
        /// come back. GetCount uses 0 and Select(AppUser) uses -1.
        /// </summary>
        public static DataTable Select(Guid mandator_id, MessageTypeId messageType_id, int userId, BODependencies.DependencyTypeId dependencyType_id, bool ignoreDate, int language_id, bool sortByValidFrom, bool returnBody, DateTime? getOnlyFrom, ref int rows)
        {
            List<SqlParameter> colParams = new List<SqlParameter>();
            // Captured before rows is overwritten with the database count, so the mode stays the
            // one the caller asked for.
            bool bReturnDataTable = (rows != 0);

            colParams.Add(!mandator_id.Equals(Guid.Empty) ? new SqlParameter("@mandator_id", mandator_id) : new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier));
            colParams.Add((messageType_id != MessageTypeId.none) ? new SqlParameter("@messageType_id", (int)messageType_id) : new SqlParameter("@messageType_id", SqlDbType.Int));
            colParams.Add((userId > 0) ? new SqlParameter("@intUserCn", userId) : new SqlParameter("@intUserCn", SqlDbType.Int));
            colParams.Add((dependencyType_id != BODependencies.DependencyTypeId.None) ? new SqlParameter("@dependencyType_id", (int)dependencyType_id) : new SqlParameter("@dependencyType_id", SqlDbType.Int));
            // ignoreDate goes as a byte 1/0; returnBody below goes as an int 1/0, while a false
            // sortByValidFrom is sent with no value rather than 0.
            colParams.Add(new SqlParameter("@ignoreDate", ignoreDate ? (byte)1 : (byte)0));

            SqlParameter paraRecordsInDatabase = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            paraRecordsInDatabase.Direction = ParameterDirection.InputOutput;
            paraRecordsInDatabase.IsNullable = true;
            // Starts as DBNull and gets a value only when rows is not negative, matching the
            // count-only and table-only modes above.
            paraRecordsInDatabase.Value = DBNull.Value;

            if (rows >= 0)
                paraRecordsInDatabase.Value = rows;
            colParams.Add(paraRecordsInDatabase);

            colParams.Add(language_id != 0 ? new SqlParameter("@language_id", language_id) : new SqlParameter("@language_id", SqlDbType.Int));
            colParams.Add(new SqlParameter("@returnBody", returnBody ? 1 : 0));
            colParams.Add(sortByValidFrom ? new SqlParameter("@sortByValidFrom", (byte)1) : new SqlParameter("@sortByValidFrom", SqlDbType.TinyInt));
            colParams.Add(getOnlyFrom.HasValue ? new SqlParameter("@getOnlyFrom", getOnlyFrom) : new SqlParameter("@getOnlyFrom", SqlDbType.DateTime));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_GetMessages", colParams);

                // A nonzero return code throws DatabaseException; the finally block still closes
                // the connection.
                if (0 != returnValue)
                {
                    throw new DatabaseException("Error reading messages ", "sp_getMessages", returnValue);
                }

                // The cast needs the procedure to have set a non-null count whenever rows was sent
                // as a number; a DBNull output would make it throw.
                if (rows >= 0)
                    rows = (int)paraRecordsInDatabase.Value;

                if (bReturnDataTable)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Lists messages for the user across all mandators (Guid.Empty sends no value), ignoring
        /// dates and unsorted. rows -1 returns the table without a count.
        /// </summary>
        public static DataTable Select(MessageTypeId messageType_id, AppUser user, BODependencies.DependencyTypeId dependencyType_id, bool returnBody)
        {
            int rows = -1;
            return BOMessages.Select(Guid.Empty, messageType_id, user.UserId, dependencyType_id, true, user.LanguageId, false, returnBody, null, ref rows);
        }

        /// <summary>
        /// Asks for the count only: rows 0 makes the main Select return null and write the total
        /// into rows.
        /// </summary>
        public static int GetCount(MessageTypeId messageType_id, AppUser user, BODependencies.DependencyTypeId dependencyType_id, bool ignoreDate)
        {
            int rows = 0;
            BOMessages.Select(Guid.Empty, messageType_id, user.UserId, dependencyType_id, ignoreDate, user.LanguageId, false, false, null, ref rows);
            return rows;
        }

        public static DataTable Select(Guid mandator_id, AppUser user, MessageTypeId messageType_id, BODependencies.DependencyTypeId dependencyType_id, string orderBy, bool bAscending, string titleFilter, string modifiedFilter, List<int> mandatorLanguages, int nCursorPos, int? nMaxRecords, ref int nMaxRecordsInDatabase, int? targetGroupId = null)
        {
            var colParams = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandator_id),
                dependencyType_id == BODependencies.DependencyTypeId.TargetGroup && !user.HasFunction(Veldabex.Core.Enums.Function.FcnIsAuthorizedForAllTGs)
                ? new SqlParameter("@tgm_user_id", user.UserId)
                : new SqlParameter("@tgm_user_id", SqlDbType.Int),
                new SqlParameter("@messageType_id", (int)messageType_id),
                new SqlParameter("@dependencyType_id", (int)dependencyType_id),
                new SqlParameter("@orderBy", orderBy),
                new SqlParameter("@sortOrder", bAscending ? 0 : 1),
                new SqlParameter("@cursorPos", nCursorPos),
                new SqlParameter("@language_id", user.LanguageId),
                DbUtil.Param("@mandatorLanguages", mandatorLanguages),
                nMaxRecords == null || nMaxRecords == -1
                ? new SqlParameter("@recordsPerPage", SqlDbType.Int)
                : new SqlParameter("@recordsPerPage", nMaxRecords),
                new SqlParameter("@titleFilter", SqlDbType.NVarChar)
                {
                    Value = DbUtil.WildcardSearch(titleFilter)
                },
                new SqlParameter("@modifiedyBy", SqlDbType.NVarChar)
                {
                    Value = DbUtil.WildcardSearch(modifiedFilter)
                },
                new SqlParameter("@targetGroupId", SqlDbType.Int)
                {
                    Value = targetGroupId
                }
            };

            DataSet ds;

            // The using block disposes DbAccess before the table is read, which works because a
            // DataSet stays usable after the connection is gone.
            using (var dbAccess = new DbAccess())
            {
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_GetMessageList", colParams);

                if (0 != returnValue)
                {
                    throw new DatabaseException("Error reading message list ", "sp_GetMessageList", returnValue);
                }
            }

            // Only a result with exactly one table counts. Its first row's totalCount column,
            // defaulting to 0, becomes the total. An empty table leaves nMaxRecordsInDatabase as
            // the caller passed it, while any other table count sets it to 0 and returns null.
            if (ds != null && ds.Tables.Count == 1)
            {
                DataTable table = ds.Tables[0];

                if (table.Rows.Count > 0)
                    nMaxRecordsInDatabase = DbUtil.GetColumnValue(table.Rows[0], "totalCount", 0);

                return table;
            }

            nMaxRecordsInDatabase = 0;
            return null;
        }

        /// <summary>
        /// Loads one message row in one language through sp_GetMessage, with useFallbackLanguage
        /// sent as 1/0. Guid.Empty returns null without a query, a nonzero return code throws, and
        /// an empty first table returns null.
        /// </summary>
        public static DataRow Select(Guid message_id, int language_id, bool useFallbackLanguage)
        {
            if (message_id.Equals(Guid.Empty))
                return null;

            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));
            colParams.Add(new SqlParameter("@useFallbackLanguage", useFallbackLanguage ? 1 : 0));
            colParams.Add(new SqlParameter("@language_id", language_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_GetMessage", colParams);

                if (0 != returnValue)
                {
                    throw new DatabaseException("Error reading message ", "sp_GetMessage", returnValue);
                }

                // if we don't have a row here, the message was unsuccessfully read
                if (ds.Tables[0].Rows.Count > 0)
                {
                    return ds.Tables[0].Rows[0];
                }

            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Despite the name, this reads the message's dependencyType_id with a plain text query.
        /// Guid.Empty, no row, or more than one row all give DependencyTypeId.None, and only
        /// exactly one row is cast to the enum.
        /// </summary>
        public static BODependencies.DependencyTypeId GetMessageType(Guid message_id)
        {
            if (message_id.Equals(Guid.Empty))
                return BODependencies.DependencyTypeId.None;

            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "SELECT dependencyType_id FROM tblMessages WHERE id=@message_id", colParams, CommandType.Text);

                if (0 != returnValue)
                {
                    throw new DatabaseException("Error reading message ", "SELECT dependencyType_id FROM tblMessages WHERE id=", returnValue);
                }

                // if we don't have a row here, the message was unsuccessfully read
                if (ds.Tables[0].Rows.Count == 1)
                {
                    return (BODependencies.DependencyTypeId)ds.Tables[0].Rows[0]["dependencyType_id"];
                }

            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return BODependencies.DependencyTypeId.None;
        }

        /// <summary>
        /// Deletes the message through sp_DeleteMessagePhysical and returns true only for return
        /// code 0; Guid.Empty returns false without a call.
        /// </summary>
        public static bool DeleteMessagePhysical(Guid message_id)
        {
            if (message_id.Equals(Guid.Empty))
                return false;

            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_DeleteMessagePhysical", colParams);
                return (0 == returnValue);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Changes one language version through sp_ChangeMessage, using the same sentinels as New.
        /// Unlike New, a userId of zero or less is not rejected but sent without a value. The raw
        /// procedure return code is returned instead of a bool.
        /// </summary>
        public static int Update(Guid message_id, int userId, DateTime validFrom, DateTime validTo, string headline, string title, string body, int language_id, Guid fotoFileId)
        {
            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));
            colParams.Add((userId > 0) ? new SqlParameter("@intUserCn", userId) : new SqlParameter("@intUserCn", SqlDbType.Int));
            colParams.Add(!validFrom.Equals(DateTime.MinValue) ? new SqlParameter("@validFrom", validFrom) : new SqlParameter("@validFrom", SqlDbType.DateTime));
            colParams.Add(!validTo.Equals(DateTime.MaxValue) ? new SqlParameter("@validTo", validTo) : new SqlParameter("@validTo", SqlDbType.DateTime));
            colParams.Add(headline != null ? new SqlParameter("@headline", headline) : new SqlParameter("@headline", SqlDbType.NVarChar));
            colParams.Add(title != null ? new SqlParameter("@title", title) : new SqlParameter("@title", SqlDbType.NVarChar));
            colParams.Add(body != null ? new SqlParameter("@body", body) : new SqlParameter("@body", SqlDbType.NText));
            colParams.Add(language_id != 0 ? new SqlParameter("@language_id", language_id) : new SqlParameter("@language_id", SqlDbType.Int));
            colParams.Add(fotoFileId != Guid.Empty ? new SqlParameter("@foto_file_id", fotoFileId) : new SqlParameter("@foto_file_id", SqlDbType.UniqueIdentifier));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                return dbAccess.GetDataSetRows(out ds, "sp_ChangeMessage", colParams);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Updates without a photo: the empty photo id is sent with no value.
        /// </summary>
        public static int Update(Guid message_id, int userId, DateTime validFrom, DateTime validTo, string headline, string title, string body, int language_id)
        {
            return Update(message_id, userId, validFrom, validTo, headline, title, body, language_id, Guid.Empty);
        }

        /// <summary>
        /// Sends no value for headline, dates and photo, so only title, body and language are given
        /// to the procedure.
        /// </summary>
        public static int Update(Guid message_id, int userId, string title, string body, int language_id)
        {
            return Update(message_id, userId, DateTime.MinValue, DateTime.MaxValue, null, title, body, language_id, Guid.Empty);
        }

        public static DataTable GetTargetGroups(Guid message_id, bool getAll, AppUser user)
        {
            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));
            colParams.Add(new SqlParameter("@intGetAllTargetGroups", getAll ? 1 : 0));
            colParams.Add(user != null && !user.HasFunction(Veldabex.Core.Enums.Function.FcnIsAuthorizedForAllTGs) ? new SqlParameter("@user_id", user.UserId) : new SqlParameter("@user_id", SqlDbType.Int));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_GetTargetGroupsForMessage", colParams);

                if (0 != returnValue)
                {
                    throw new DatabaseException("Error reading target group for messages ", "sp_GetTargetGroupForMessage", returnValue);
                }

                if (ds.Tables != null)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Links one target group to the message and returns true only for return code 0; callers
        /// assign several groups with one call each.
        /// </summary>
        public static bool ApplyToTargetGroup(Guid message_id, int targetGroup_id)
        {
            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));
            colParams.Add(new SqlParameter("@targetgroup_id", targetGroup_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_ApplyMessageToTargetGroup", colParams);
                return (0 == returnValue);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public static bool SetTargetGroups(Guid message_id, int[] targetGroup_ids)
        {
            RemoveFromTargetGroup(message_id, -1);
            return SetTargetGroups(message_id, targetGroup_ids, null);
        }

        /// <summary>
        /// Removals run before assignments, so an id found in both lists ends up assigned. &amp;=
        /// does not short-circuit, so every call runs even after a failure. For example, remove [3]
        /// and assign [5, 7] where 5 fails: 7 is still applied and false is returned.
        /// </summary>
        public static bool SetTargetGroups(Guid message_id, int[] targetGroupAssign_ids, int[] targetGroupRemove_ids)
        {
            bool bReturn = true;

            if (targetGroupRemove_ids != null)
            {
                foreach (var targetGroup_id in targetGroupRemove_ids)
                {
                    bReturn &= BOMessages.RemoveFromTargetGroup(message_id, targetGroup_id);
                }
            }

            if (targetGroupAssign_ids != null)
            {
                foreach (var targetGroup_id in targetGroupAssign_ids)
                {
                    bReturn &= BOMessages.ApplyToTargetGroup(message_id, targetGroup_id);
                }
            }

            return bReturn;
        }

        /// <summary>
        /// A negative targetGroup_id is sent without a value, while 0 is passed as a real id.
        /// Returns true only for return code 0.
        /// </summary>
        public static bool RemoveFromTargetGroup(Guid message_id, int targetGroup_id)
        {
            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));
            colParams.Add(targetGroup_id >= 0 ? new SqlParameter("@targetgroup_id", targetGroup_id) : new SqlParameter("@targetgroup_id", SqlDbType.Int));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_RemoveMessageFromTargetGroup", colParams);
                return (0 == returnValue);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Links the message to a theme through sp_ApplyMessageToTheme; true only for return code
        /// 0.
        /// </summary>
        public static bool ApplyToTheme(Guid message_id, Guid theme_id)
        {
            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));
            colParams.Add(new SqlParameter("@theme_id", theme_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_ApplyMessageToTheme", colParams);
                return (0 == returnValue);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Removes the message from a theme; Guid.Empty for the theme is sent without a value
        /// rather than as a zero Guid.
        /// </summary>
        public static bool RemoveFromTheme(Guid message_id, Guid theme_id)
        {
            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(new SqlParameter("@message_id", message_id));
            colParams.Add(!theme_id.Equals(Guid.Empty) ? new SqlParameter("@theme_id", theme_id) : new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_RemoveMessageFromTheme", colParams);
                return (0 == returnValue);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Setzt die Bibliotheks-Kategorie (Library Tag) einer Nachricht.
        /// </summary>
        /// <param name="message_id"></param>
        /// <param name="category_id"></param>
        /// <returns></returns>
        public static bool SetLibraryTag(Guid message_id, Guid category_id)
        {
            var dbAccess = new DbAccess();

            // An empty category id is sent without a value, as the other methods do with
            // Guid.Empty.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@id", message_id),
                !category_id.Equals(Guid.Empty) ? new SqlParameter("@category_id", category_id) : new SqlParameter("@category_id", SqlDbType.UniqueIdentifier)
            };

            var execRes = false;

            try
            {
                // Only return code 0 counts as success. An exception from Execute propagates after
                // the finally block closes the connection.
                execRes = dbAccess.Execute("sp_SetMessageLibraryTag", parameters) == 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return execRes;
        }

        #region Veldabex.DataAccess!

        public Result<Message> GetMessageNonLocalized(System.Guid messageId)
        {
            var storedProcedure = "sp_GetMessageNonLocalized";
            var parameters = new { messageId };

            using (var connection = Veldabex.DataAccess.Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    var result = connection.QueryFirstOrDefault<Message>(storedProcedure, parameters, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout, commandType: CommandType.StoredProcedure);

                    return Result.Ok(result);
                }
                catch (SqlException exc)
                {
                    var msg = $"SQL Exception occurred when executing '{storedProcedure}'";
                    log.Error(msg, exc);
                    return Result.Fail<Message>(msg);
                }
            }
        }

        /// <summary>
        /// Returns every resource row for the id, possibly an empty list. A null or empty id fails
        /// at once without opening a connection.
        /// </summary>
        public Result<List<Resource>> GetResources(System.Guid? resourceId)
        {
            if (resourceId == null || resourceId == System.Guid.Empty)
                return Result.Fail<List<Resource>>("Can't return resources for null or empty resource Id.");

            var storedProcedure = "sp_SelectResources";
            var parameters = new
            {
                resourceId
            };

            using (var connection = Veldabex.DataAccess.Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    var result = connection.Query<Resource>(storedProcedure, parameters, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();

                    return Result.Ok(result);
                }
                catch (SqlException exc)
                {
                    var msg = $"SQL Exception occurred when executing '{storedProcedure}'";
                    log.Error(msg, exc);
                    return Result.Fail<List<Resource>>(msg);
                }
            }
        }

        /// <summary>
        /// Uses the same procedure as GetTargetGroups, but with intGetAllTargetGroups 0 and no user
        /// restriction. Dapper's Query&lt;int&gt; maps the first column of each row to an id.
        /// </summary>
        public Result<List<int>> GetAssignedTargetGroups(System.Guid messageId)
        {
            var storedProcedure = "sp_GetTargetGroupsForMessage";
            var parameters = new
            {
                message_id = messageId,
                intGetAllTargetGroups = 0,
                user_id = (int?)null
            };

            using (var connection = Veldabex.DataAccess.Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    var result = connection.Query<int>(storedProcedure, parameters, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();

                    return Result.Ok(result);
                }
                catch (SqlException exc)
                {
                    var msg = $"SQL Exception occurred when executing '{storedProcedure}'";
                    log.Error(msg, exc);
                    return Result.Fail<List<int>>(msg);
                }
            }
        }

        #endregion Veldabex.DataAccess!

        /// <summary>
        /// Picks a text in this order: the desired language, then the fallback language, then, if
        /// allowed, the first non-empty value in dictionary enumeration order; otherwise it fails.
        /// A desired-language hit is returned even when empty. For example, {1:"", 2:"Hello"} gives
        /// "" for language 1, and "Hello" for language 3 with no fallback.
        /// </summary>
        public static Result<string> GetLocalisedString(Dictionary<int, string> localisedValues, int desiredLanguageId, int? fallbackLanguageId = null, bool ifStillEmptyTakeAnyValue = true)
        {
            if (localisedValues == null || localisedValues.Count == 0)
                return Result.Fail<string>("Can't localise with no localisedValues.");

            if (localisedValues.ContainsKey(desiredLanguageId))
                return Result.Ok(localisedValues[desiredLanguageId]);
            else if (fallbackLanguageId != null && localisedValues.ContainsKey(fallbackLanguageId.Value))
                return Result.Ok(localisedValues[fallbackLanguageId.Value]);
            else if (ifStillEmptyTakeAnyValue && localisedValues.Values.Any(v => !String.IsNullOrEmpty(v)))
                return Result.Ok(localisedValues.Values.First(v => !String.IsNullOrEmpty(v)));
            else
                return Result.Fail<string>("No appropriate localised text could be found.");
        }

        #region Scope3 conversion

        /// <summary>
        /// Creates a message with all its languages and target groups in one sp_NewMessage call.
        /// Each localized collection becomes a dbo.typeIntStringPairs table-valued parameter, and
        /// the target groups become dbo.typeIntList read from their "value" property. These
        /// collections must be non-null, because the ToList calls run before the try.
        /// </summary>
        public Result<System.Guid> New(MessageModel message, int executingUserId)
        {
            if (message == null)
                return Result.Fail<System.Guid>("supplied message was null.");

            var storedProcedure = "sp_NewMessage";
            var parameters = new DynamicParameters(new
            {
                MessageType = message.MessageType,
                DependencyType = message.DependencyType,
                LocalizedTitles = DbUtil.ConvertPairsToDataTable(message.LocalizedTitles.ToList()).AsTableValuedParameter("dbo.typeIntStringPairs"),
                LocalizedHeadlines = DbUtil.ConvertPairsToDataTable(message.LocalizedHeadlines.ToList()).AsTableValuedParameter("dbo.typeIntStringPairs"),
                LocalizedBodies = DbUtil.ConvertPairsToDataTable(message.LocalizedBodies.ToList()).AsTableValuedParameter("dbo.typeIntStringPairs"),
                ValidFrom = message.ValidFrom,
                ValidTo = message.ValidTo,
                AssignedTargetGroups = DbUtil.ConvertToDataTable(message.AssignedTargetGroups, propertyToReadFrom: "value").AsTableValuedParameter("dbo.typeIntList"),
                UserId = executingUserId,
                ImageFileId = message.ImageFileId
            });

            // The same name is used to add the output parameter and, after execution, to read the
            // new id from it.
            var outputParameterName = $"@MessageId";
            parameters.Add(outputParameterName, dbType: DbType.Guid, direction: ParameterDirection.Output);

            using (var connection = Veldabex.DataAccess.Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    var execResult = connection.Execute(storedProcedure, parameters, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout, commandType: CommandType.StoredProcedure);

                    // Execute returns the affected-row count; only a positive count leads to
                    // reading the output id, and anything else is a failed Result that names the
                    // count.
                    if (execResult > 0)
                        return Result.Ok(parameters.Get<System.Guid>(outputParameterName));
                    else
                        return Result.Fail<System.Guid>($"'{storedProcedure}' failed returning {execResult}");
                }
                catch (SqlException exc)
                {
                    var msg = $"SQL Exception occurred when executing '{storedProcedure}'";
                    log.Error(msg, exc);
                    return Result.Fail<System.Guid>(msg);
                }
            }
        }

        /// <summary>
        /// Updates a message and its localized texts in one call and returns the updated row.
        /// Besides the text collections, the ids of the existing localized title, headline and body
        /// are sent. QuerySingle requires exactly one result row; any other count throws an
        /// exception that the SqlException handler does not catch.
        /// </summary>
        public Result<Message> Update(MessageModel message, int executingUserId)
        {
            if (message == null || message.Id == null)
                return Result.Fail<Message>("supplied message or its ID was null.");

            var storedProcedure = "sp_UpdateMessage";
            var parameters = new DynamicParameters(new
            {
                Id = message.Id,
                LocalizedTitleId = message.LocalizedTitleId,
                LocalizedTitles = DbUtil.ConvertPairsToDataTable(message.LocalizedTitles.ToList()).AsTableValuedParameter("dbo.typeIntStringPairs"),
                LocalizedHeadlineId = message.LocalizedHeadlineId,
                LocalizedHeadlines = DbUtil.ConvertPairsToDataTable(message.LocalizedHeadlines.ToList()).AsTableValuedParameter("dbo.typeIntStringPairs"),
                LocalizedBodyId = message.LocalizedBodyId,
                LocalizedBodies = DbUtil.ConvertPairsToDataTable(message.LocalizedBodies.ToList()).AsTableValuedParameter("dbo.typeIntStringPairs"),
                ValidFrom = message.ValidFrom,
                ValidTo = message.ValidTo,
                AssignedTargetGroups = DbUtil.ConvertToDataTable(message.AssignedTargetGroups, propertyToReadFrom: "value").AsTableValuedParameter("dbo.typeIntList"),
                UserId = executingUserId,
                ImageFileId = message.ImageFileId
            });

            using (var connection = Veldabex.DataAccess.Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    var result = connection.QuerySingle<Message>(storedProcedure, parameters, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout, commandType: CommandType.StoredProcedure);

                    return Result.Ok(result);
                }
                catch (SqlException exc)
                {
                    var msg = $"SQL Exception occurred when executing '{storedProcedure}'";
                    log.Error(msg, exc);
                    return Result.Fail<Message>(msg);
                }
            }
        }

        #endregion Scope3 conversion

        /// <summary>
        /// Builds the learner's news tiles from sp_TileNews. Each row becomes a NewsItemData with
        /// plain-text title and info, a generated link, a localized start date and an image URL.
        /// The mandator's news background setting is read once, through a freshly loaded AppUser,
        /// and used for every item that has no photo.
        /// </summary>
        public static System.Collections.Generic.List<NewsItemData> GetTileNews(AppUser user, int languageId, string rootUrl, Uri requestedUri, int recordsPerTile, NewsComponentType newsComponentType)
        {
            int nUserId = user.UserId;
            Guid mandantId = user.MandantId;
            int nLanguageId = languageId;

            var parameters = new DynamicParameters(new
            {
                userId = nUserId,
                mandatorId = mandantId,
                languageId = nLanguageId,
                recordsPerTile = recordsPerTile,
            });

            string strRecordsInDbParamName = $"@recordsInDatabase";

            // Declares the @recordsInDatabase output parameter that the procedure's signature
            // takes.
            parameters.Add(strRecordsInDbParamName, dbType: DbType.Int32, direction: ParameterDirection.Output);

            var appUser = AppUser.Get(nUserId, false);
            string newsBackgroundImage = appUser.Mandator.GetSetting("LearnerDesktop.UI.NewsBackground.Large");

            // Only an empty string falls back to the built-in image path; any other value of the
            // setting is used as it is.
            if (newsBackgroundImage == string.Empty) newsBackgroundImage = "./Images/_SysImages/image_news_large.png";

            using (var connection = Veldabex.DataAccess.Database.CreateConnection())
            {
                connection.Open();

                var sql = "sp_TileNews";

                // The Select below is turned into a list while the connection is still open.
                var grid = connection.Query<NewsItemData>(sql, parameters, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout, commandType: CommandType.StoredProcedure);

                var enrichedNewsItem = grid.Select(a =>
                {
                    // Each item gets its own copy of the requested URI. Its query string is parsed
                    // and written back, which re-encodes it before it becomes the link base.
                    var uriBuilder = new UriBuilder(requestedUri);
                    var urlParams = HttpUtility.ParseQueryString(uriBuilder.Query);
                    uriBuilder.Query = urlParams.ToString();

                    var newsLinkGen = new NewsLinkGenerator(new LinkSpecification
                    {
                        LinkedObjectId = a.id,
                        LinkedObjectType = LinkedObjectType.None,
                        LinkType = ItemLinkType.Info,
                    }
                    , appUser.Mandator
                    , appUser.UserId
                    , uriBuilder.Uri
                    , rootUrl);

                    // Only the listed fields are carried into the new object; other values the
                    // procedure returns are not kept.
                    return new NewsItemData()
                    {
                        id = a.id,
                        titleForLearner = HtmlStringTools.HtmlToPlainText(a.titleForLearner),
                        startdate = a.startdate,
                        info = HtmlStringTools.HtmlToPlainText(a.info),
                        foto_file_id = a.foto_file_id,
                        link = newsLinkGen.GenerateLink()
                    };
                }).ToList();

                foreach (NewsItemData newsItemData in enrichedNewsItem)
                {
                    // Runs after HtmlToPlainText in the projection, so entities left in the plain
                    // text, such as &amp;, become characters; blank info is skipped.
                    if (!string.IsNullOrWhiteSpace(newsItemData.info))
                    {
                        newsItemData.info = WELRODOR.Utils.HtmlStringTools.HtmlDecode(newsItemData.info);
                    }

                    // The date is formatted for the user passed in, not the reloaded appUser, in
                    // the long format without a weekday.
                    newsItemData.localizedDate = user.GetDateTimeNoWeekLongString(newsItemData.startdate);

                    // A null or empty photo id uses the mandator background; otherwise the URL
                    // comes from BOFiles.GetFileURL for the file id.
                    if (newsItemData.foto_file_id == null || newsItemData.foto_file_id == Guid.Empty)
                    {
                        newsItemData.imageSource = newsBackgroundImage;
                    }
                    else
                    {
                        newsItemData.imageSource = BOFiles.GetFileURL(rootUrl, newsItemData.foto_file_id.ToString(), string.Empty, true);
                    }
                }

                return enrichedNewsItem;
            }
        }

        /// <summary>
        /// Sendet an alle Users einer Targetgruppe eine Email mit dem Inhalt der gewünschten Nachricht
        /// </summary>
        /// <param name="mandator"></param>
        /// <param name="nTargetGroupId"></param>
        /// <param name="lookupUsers">Dictionary um Mehrfachzusendung zu vermeiden: Nutzer, deren userId bereits im Dictionary steht, erhalten keine weitere Mail; nach dem Versand wird der Wert der userId auf true gesetzt</param>
        /// <param name="validFrom"></param>
        /// <param name="languageData"></param>
        /// <param name="author"></param>
        /// <param name="messageId"></param>
        public static void SendEMailReminderToAllUsersOfTargetGroup(Mandator mandator, int nTargetGroupId, Dictionary<int, bool> lookupUsers, DateTime validFrom, Dictionary<int, LanguageDependentData> languageData, string author, Guid messageId)
        {
            // Passes the group id as a string, which GetEMailReminderSettings converts back, and
            // turns on only the news reminder filter.
            DataTable remindableUsers = GetEMailReminderSettings(mandator.Id, nTargetGroupId.ToString(), false, false, false, true);

            if (remindableUsers == null)
            {
                return;
            }

            foreach (DataRow dataRow in remindableUsers.Rows)
            {
                bool doNotify = true;
                // The user id is parsed from the cell's text, so a DBNull cell gives an empty
                // string and int.Parse throws.
                int nUserId = int.Parse(dataRow["intUserCn"].ToString());

                // A user counts as already mailed when the id is present as a key, whatever its
                // bool value, which stops duplicates across groups sent in one run.
                if (lookupUsers.ContainsKey(nUserId))
                {
                    doNotify = false;
                }
                if (doNotify)
                {
                    string firstName = dataRow["Vorname"].ToString();
                    string lastName = dataRow["Nachname"].ToString();
                    string email = dataRow["email"].ToString();
                    string userName = dataRow["descUserCn"].ToString();
                    // Template key used for every recipient; the language-specific text comes from
                    // contextData.
                    string strMailTemplate = "Lernzentrum.Settings.NewsReminder.ANNOUNCE";

                    int curLanguageId = int.Parse(dataRow["Language_ID"].ToString());

                    string text = string.Empty;

                    string mailSubject = text;
                    string headline = text;
                    string mailBody = text;
                    int nLanguageId;

                    // Uses the recipient's language if present; otherwise the first key in
                    // dictionary enumeration order. languageData must not be empty, or First
                    // throws.
                    if (languageData.ContainsKey(curLanguageId))
                    {
                        mailBody = languageData[curLanguageId].Body;
                        headline = languageData[curLanguageId].Headline;
                        mailSubject = languageData[curLanguageId].Title;
                    }
                    else
                    {
                        nLanguageId = languageData.Keys.First();
                        mailBody = languageData[nLanguageId].Body;
                        headline = languageData[nLanguageId].Headline;
                        mailSubject = languageData[nLanguageId].Title;
                    }

                    var affectedUser = new AffectedUser(nUserId, userName, lastName, firstName, curLanguageId, email, mandator.Id, Gender.none);
                    // The date range has validFrom as start and no end, formatted with the short
                    // date format for the recipient's language and the mandator's resource string.
                    var contextData = new NewsContext(headline, mailSubject, mailBody, author, DateFormatting.DateRangeFormatter.FormatDateRange(validFrom, null, new Localization(curLanguageId, mandator.ResourceString).ShortDateOnlyFormat), validFrom, messageId, affectedUser, nUserId, mandator.Id);

                    var recipient = new MailRecipient { UserId = affectedUser.UserId, LanguageId = affectedUser.LanguageId };

                    // The combiner fills the template's placeholders from the news context; the
                    // sender then mails that result to the one recipient.
                    var combiner = new MessagePlaceholderCombiner<INewsContext>(contextData, new NewsMailFactory(), new ActionExecutingUser());

                    var sender = new CoordinatedMailSender(strMailTemplate, contextData, combiner, messageId, null);

                    sender.SendEmail(recipient, null, affectedUser.UserId);

                    // Marks the user as mailed so later calls with the same dictionary skip them.
                    lookupUsers[nUserId] = true;
                }
            }
        }

        /// <summary>
        /// Reads user rows with name, e-mail, language and reminder settings through
        /// sp_GetUserEMailReminderSettings, filtered by mandator, target group and four bit flags.
        /// An empty mandator id is sent without a value, and a null or empty group string becomes
        /// 0. A non-numeric group string makes Convert.ToInt32 throw.
        /// </summary>
        private static DataTable GetEMailReminderSettings(Guid mandantId, string sZielgruppeID, bool filterRemindAppointment, bool filterRemindForumASAP, bool filterRemindForumDaily, bool filterRemindNews)
        {
            List<SqlParameter> colParams = new List<SqlParameter>();

            colParams.Add(!mandantId.Equals(Guid.Empty) ? new SqlParameter("@mandator_id", mandantId) : new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier));
            colParams.Add(string.IsNullOrEmpty(sZielgruppeID) ? new SqlParameter("@intTargetGroup", 0) : new SqlParameter("@intTargetGroup", Convert.ToInt32(sZielgruppeID)));
            var p1 = new SqlParameter("@filterRemindAppointment", SqlDbType.Bit, 1);
            p1.Value = filterRemindAppointment;
            colParams.Add(p1);
            p1 = new SqlParameter("@filterRemindForumASAP", SqlDbType.Bit, 1);
            p1.Value = filterRemindForumASAP;
            colParams.Add(p1);
            p1 = new SqlParameter("@filterRemindForumDaily", SqlDbType.Bit, 1);
            p1.Value = filterRemindForumDaily;
            colParams.Add(p1);
            p1 = new SqlParameter("@filterRemindNews", SqlDbType.Bit, 1);
            p1.Value = filterRemindNews;
            colParams.Add(p1);

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int returnValue = dbAccess.GetDataSetRows(out ds, "sp_GetUserEMailReminderSettings", colParams);
                // Returns the first table whatever the return code.
                return ds.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

        }

        /// <summary>
        /// Deletes the reminder e-mails for this message that are not yet sent, through
        /// sp_RemoveUnsentRemindersForMessage. The using block disposes DbAccess even if the call
        /// throws.
        /// </summary>
        public static void RemoveUnsentReminderEmails(System.Guid messageId)
        {
            using (var dbAccess = new DbAccess())
            {
                dbAccess.Execute("sp_RemoveUnsentRemindersForMessage", new List<SqlParameter>()
                {
                   new SqlParameter("@messageId", SqlDbType.UniqueIdentifier)
                   {
                       Value = messageId
                   }
                });
            }
        }
    }
}
