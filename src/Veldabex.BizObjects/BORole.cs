/*
 * Reads the roles of users and mandators, and answers role checks, through stored procedures.
 * Select returns the first table of sp_GetRoles, and the three Is/Has checks share Scalar, which
 * turns the single value a procedure returns into a bool.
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
    /// <summary>the roles of the users (the functions of a role: RoleFunctionGrid)</summary>
    [ComVisible(true)]
    public class BORole
    {
        /// <returns>the roles of the user in the mandator; user 0 and no mandator give all roles</returns>
        public static DataTable Select(int userId, Guid mandatorId)
        {
            // An empty mandator id is passed as a UniqueIdentifier parameter holding DBNull, so
            // the procedure receives NULL rather than a Guid value.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@user_id", userId),
                mandatorId == Guid.Empty ? new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = DBNull.Value } : new SqlParameter("@mandator_id", mandatorId)
            };
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.GetDataSetRows(out DataSet ds, "sp_GetRoles", parameters);
                // A non-zero return code means failure and becomes a DatabaseException carrying
                // the procedure name and the code.
                if (result != 0)
                {
                    throw new DatabaseException("sp_GetRoles", result);
                }
                // Only the first result table is returned, and the rest of the DataSet is dropped.
                return ds.Tables[0];
            }
        }

        public static bool HasRoleAnyQuestionManagementFunction(int roleId, Guid mandatorId)
        {
            return Scalar("sp_HasRoleAnyQuestionManagementFunction", new SqlParameter("@role_id", roleId), new SqlParameter("@mandator_id", mandatorId));
        }

        public static bool IsPlattformAdmin(int userId, Guid mandatorId)
        {
            return Scalar("sp_IsPlattformAdmin", new SqlParameter("@user_id", userId), new SqlParameter("@mandator_id", mandatorId));
        }

        public static bool IsAdminOrPlattformAdmin(int userId, Guid mandatorId)
        {
            return Scalar("sp_IsAdminOrPlattformAdmin", new SqlParameter("@user_id", userId), new SqlParameter("@mandator_id", mandatorId));
        }

        private static bool Scalar(string storedProcedure, params SqlParameter[] parameters)
        {
            using (var dbAccess = new DbAccess())
            {
                object result = dbAccess.ExecuteScalar(storedProcedure, new List<SqlParameter>(parameters));
                // No row or a NULL value gives false; otherwise Convert.ToBoolean decides, so 1
                // gives true and 0 gives false.
                return result != null && result != DBNull.Value && Convert.ToBoolean(result);
            }
        }
    }
}
