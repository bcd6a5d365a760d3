/*
 * Runs sp_SelectItemsFromCatalogEntries for a mandator, a user, an item and a metadata filter, and
 * returns its first result table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the LMS side of the test system (TAS)</summary>
    [ComVisible(true)]
    public class BOTestsystem
    {
        /// <returns>the items (wbt/sco) whose catalog entries carry the metadata ("catalog:learning target")</returns>
        public static DataTable SelectItemsFromCatalogEntries(Guid mandatorId, int userId, Guid itemId, string metadata)
        {
            DbAccess dbAccess = new DbAccess();
            // CloseConnection sits in finally, so the connection is closed whether the call
            // returns, fails with a code, or throws.
            try
            {
                DataSet ds;
                // The metadata string is passed through unchanged as @metadata.
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_SelectItemsFromCatalogEntries", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandatorId),
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@item_id", itemId),
                    new SqlParameter("@metadata", metadata)
                });
                // A non-zero code is raised as a DatabaseException with the procedure name, so no
                // table is returned.
                if (retCode != 0)
                    throw new DatabaseException("sp_SelectItemsFromCatalogEntries", retCode);
                return ds.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
