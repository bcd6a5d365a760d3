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
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_CompleteWbtScos", new List<SqlParameter>
                {
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@createdReason_id", (int)reason)
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_CompleteWbtScos", retCode);
                return ds.Tables[0].Rows.Cast<DataRow>().Select(row => (Guid)row["scormSession_id"]).ToList();
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>removes the theme sessions that ended</summary>
        public static void PurgeThemeSessions()
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                int retCode = dbAccess.Execute("sp_PurgeThemeSessions", new List<SqlParameter>());
                if (retCode != 0)
                    throw new DatabaseException("sp_PurgeThemeSessions", retCode);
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
        public class ThemeSession
        {
            public Guid ID { get; set; }
        }

        public static ThemeSession StartThemeSession(int userId, Guid themeId, StatusChangeReasons reason)
        {
            var sessionId = new SqlParameter("@session_id", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.Output };
            DbAccess dbAccess = new DbAccess();
            try
            {
                int retCode = dbAccess.Execute("sp_StartThemeSession", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@createdReason_id", (int)reason),
                    sessionId
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_StartThemeSession", retCode);
                return new ThemeSession { ID = (Guid)sessionId.Value };
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
