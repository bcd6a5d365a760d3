/*
 * Wraps the stored procedures for themes and their SCORM sessions: completing a theme's SCOs for a
 * user, purging ended sessions, reading a theme, its structure and an entry's display path, and
 * starting a theme session. Every method opens its own DbAccess and closes it in a finally block.
 * Where a procedure reports a return code, a non-zero code becomes a DatabaseException naming the
 * procedure. Results come back as the first table, its first row, a scalar, or an output
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>themes (web based trainings) and the SCORM sessions of their SCOs</summary>
    [ComVisible(true)]
    public class BOTheme
    {
        /// <summary>the theme session and the SCORM sessions of a user's run through a WBT</summary>
        public class WbtSessionInfo
        {
            public Guid ThemeSessionId { get; set; }
            /// <summary>
            /// Initialised to an empty list, so the property is not null on a new instance.
            /// </summary>
            public List<Guid> ScormSessionIds { get; set; } = new List<Guid>();
        }

        /// <summary>completes every SCO of the theme for the user</summary>
        /// <returns>the SCORM sessions that hold the completion</returns>
        public static List<Guid> CompleteWbtScos(Guid themeId, int userId, StatusChangeReasons reason)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                // The reason is sent as its integer value in @createdReason_id.
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_CompleteWbtScos", new List<SqlParameter>
                {
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@createdReason_id", (int)reason)
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_CompleteWbtScos", retCode);
                // Each row of the first table gives one id from scormSession_id. An empty table
                // gives an empty list, and a NULL id makes the Guid cast throw.
                return ds.Tables[0].Rows.Cast<DataRow>().Select(row => (Guid)row["scormSession_id"]).ToList();
            }
            finally
            {
                // Runs even when the procedure call or the Guid cast throws.
                dbAccess.CloseConnection();
            }
        }

        /// <summary>removes the theme sessions that ended</summary>
        public static void PurgeThemeSessions()
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // The procedure takes no parameters, so an empty list is passed.
                int retCode = dbAccess.Execute("sp_PurgeThemeSessions", new List<SqlParameter>());
                if (retCode != 0)
                    throw new DatabaseException("sp_PurgeThemeSessions", retCode);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <returns>the theme (wbt) as seen by the user, null if there is none</returns>
        public static DataRow SelectByID(string themeId, int userId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                // new Guid(themeId) throws for a null or malformed id, and the finally block still
                // closes the connection.
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetTheme", new List<SqlParameter>
                {
                    new SqlParameter("@theme_id", new Guid(themeId)),
                    new SqlParameter("@user_id", userId)
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_GetTheme", retCode);
                // No row gives null instead of an exception.
                return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <returns>the entries (scos) of the theme in their order</returns>
        public static DataTable SelectStructure(Guid themeId, bool onlyScos)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                // onlyScos goes to the procedure as @onlyScos; the method does no filtering or
                // sorting itself.
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetThemeStructure", new List<SqlParameter>
                {
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@onlyScos", onlyScos)
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_GetThemeStructure", retCode);
                return ds.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <returns>the path of the theme's entry as the user sees it, empty if the entry is gone</returns>
        public static string GetEntryDisplayPath(Guid themeId, string scoId, int userId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                object path = dbAccess.ExecuteScalar("sp_GetThemeEntryDisplayPath", new List<SqlParameter>
                {
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@sco_id", scoId),
                    new SqlParameter("@user_id", userId)
                });
                // ExecuteScalar may give null for no row or DBNull for a NULL value. Both become
                // an empty string, and anything else becomes its ToString().
                return path == null || path == DBNull.Value ? string.Empty : path.ToString();
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }

    /// <summary>the sessions that keep a user's run through a theme alive</summary>
    [ComVisible(true)]
    public class BOKeepAliveSession
    {
        /// <summary>
        /// Carries only the session id read back from sp_StartThemeSession.
        /// </summary>
        public class ThemeSession
        {
            public Guid ID { get; set; }
        }

        public static ThemeSession StartThemeSession(int userId, Guid themeId, StatusChangeReasons reason)
        {
            // The output parameter is kept in a variable so that its Value can be read after
            // Execute has run.
            var sessionId = new SqlParameter("@session_id", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.Output };
            DbAccess dbAccess = new DbAccess();
            try
            {
                // The reason is sent as its integer value, as in CompleteWbtScos.
                int retCode = dbAccess.Execute("sp_StartThemeSession", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@createdReason_id", (int)reason),
                    sessionId
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_StartThemeSession", retCode);
                // The cast throws if the procedure left @session_id unset, because its Value is
                // then not a Guid.
                return new ThemeSession { ID = (Guid)sessionId.Value };
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
