/*
 * Calls stored procedures and one database function to read and change a user's expiring item
 * status and to find open SCORM sessions. Each method opens its own DbAccess and closes it in a
 * finally block, so no state is shared between calls. The methods that receive a return code turn
 * any nonzero code into a DatabaseException naming the procedure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.VoluntaryOverride;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>items whose status expires (recertification) and the expiring of a user's status</summary>
    [ComVisible(true)]
    public class BOExpiredItems
    {
        /// <summary>what happens to the expiring status</summary>
        public enum ExpirationAction
        {
            /// <summary>
            /// This value is sent to sp_ExpireModuleItem as its number, so 0 must stay as it is.
            /// </summary>
            Expire = 0
        }

        /// <returns>the user's expiry data of the item (column expirationDate)</returns>
        public static DataTable GetItemsForExpiration(Mandator mandator, Guid itemId, int userId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetItemsForExpiration", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandator.Id),
                    new SqlParameter("@item_id", itemId),
                    new SqlParameter("@user_id", userId)
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_GetItemsForExpiration", retCode);
                // The table is returned after the finally block has closed the connection. A
                // DataSet holds its rows in memory, so the table stays readable.
                return ds.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <returns>whether and how the user may expire his status of the item himself</returns>
        public static VoluntaryOverrideTrigger TriggerForVoluntaryOverride(int userId, Guid itemId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // The function result may be NULL, and ?? 0 maps that to the enum's zero value
                // before the cast. Any other number is cast as it stands, whether or not a member
                // exists for it.
                return (VoluntaryOverrideTrigger)(dbAccess.ExecuteNullableResult("fn_GetVoluntaryOverrideTrigger", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@item_id", itemId)
                }) ?? 0);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>expires the user's status of a module item (and, with includeChildren, of the items below it)</summary>
        public static void ExpireModuleItem(int userId, Guid itemId, ExpirationAction action, bool includeChildren, int currentUserId, StatusChangeReasons reason)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // The action and the reason reach the procedure as their underlying ints.
                int retCode = dbAccess.Execute("sp_ExpireModuleItem", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@item_id", itemId),
                    new SqlParameter("@expirationAction", (int)action),
                    new SqlParameter("@includeChildren", includeChildren),
                    new SqlParameter("@current_user_id", currentUserId),
                    new SqlParameter("@createdReason_id", (int)reason)
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_ExpireModuleItem", retCode);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }

    /// <summary>the SCORM data of the users' runs through WBTs</summary>
    [ComVisible(true)]
    public class BOScormData
    {
        /// <returns>whether the user has open SCORM sessions in the item; the themes that hold them</returns>
        public static bool DoesScormSessionExistForUserAndItem(int userId, Guid itemId, out List<string> themesWithSessions)
        {
            // The list starts empty, so a result without rows returns false with an empty list.
            themesWithSessions = new List<string>();
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetScormSessionThemesForUserAndItem", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@item_id", itemId)
                });
                // A nonzero code throws before any row is read.
                if (retCode != 0)
                    throw new DatabaseException("sp_GetScormSessionThemesForUserAndItem", retCode);
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // Each row adds one entry, in the order the procedure returns them, and
                    // repeated titles are not merged.
                    themesWithSessions.Add(row["title"].ToString());
                }
                return themesWithSessions.Count > 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
