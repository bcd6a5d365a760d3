/*
 * Reads modules and module item data through stored procedures and a database function. Each call
 * runs on its own DbAccess, which is closed in a finally block. GetModule and
 * IsModuleItemBlockedByPrecondition are instance methods reached through the shared Instance,
 * while GetExpirableModuleItems is static.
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
    /// <summary>modules (courses) and their items</summary>
    [ComVisible(true)]
    public class BOModules
    {
        public static BOModules Instance { get; } = new BOModules();

        /// <returns>the module, null when there is none with the id</returns>
        /// <exception cref="DatabaseException"></exception>
        public Module.Module GetModule(string moduleId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                // new Guid(moduleId) parses the text before any database work. A null or malformed
                // id throws at that point, and the finally block still closes the connection.
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetModule", new List<SqlParameter> { new SqlParameter("@id", new Guid(moduleId)) });
                if (retCode != 0)
                    throw new DatabaseException("Error reading module ", "sp_GetModule", retCode);
                // A missing table or an empty first table gives null; otherwise only the first row
                // is used to build the Module.
                return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? new Module.Module(ds.Tables[0].Rows[0]) : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <returns>whether a precondition of the module still blocks the item for the user</returns>
        public bool IsModuleItemBlockedByPrecondition(Guid moduleId, int userId, Guid itemId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // Only a result of exactly 1 means blocked; NULL or any other number gives false.
                return dbAccess.ExecuteNullableResult("fn_IsModuleItemBlockedByPrecondition", new List<SqlParameter>
                {
                    new SqlParameter("@module_id", moduleId),
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@item_id", itemId)
                }) == 1;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <returns>the items of the module the user could expire (voluntary override)</returns>
        public static List<Guid> GetExpirableModuleItems(Guid moduleId, int userId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetExpirableModuleItems", new List<SqlParameter>
                {
                    new SqlParameter("@module_id", moduleId),
                    new SqlParameter("@user_id", userId)
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_GetExpirableModuleItems", retCode);
                // Each item_id is unboxed straight to Guid, so the column must hold a non-null
                // uniqueidentifier in every row. The list keeps the procedure's row order and any
                // duplicates.
                return ds.Tables[0].Rows.Cast<DataRow>().Select(row => (Guid)row["item_id"]).ToList();
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
