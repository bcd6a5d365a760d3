/*
 * Reads target groups and their assignment rules, and writes the target groups of a library entry,
 * all through stored procedures. The read methods go through GetDataSet, which throws on a
 * non-zero return code, and then pick the table or row they need. UpdateForLibrary first turns a
 * separated id string into a list of ints, then sends that list to its procedure.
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
    /// <summary>target groups (the user groups contents are released to)</summary>
    [ComVisible(true)]
    public class BOTargetGroup
    {
        /// <returns>the target groups of the user the test is released to</returns>
        public static DataTable SelectByTestID(Guid testId, Guid mandatorId, int userId)
        {
            return GetDataSet("sp_GetTargetGroupsByTest", new List<SqlParameter>
            {
                new SqlParameter("@test_id", testId),
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@user_id", userId)
            }).Tables[0];
        }

        /// <returns>the target group, null if there is none</returns>
        public static DataRow SelectByID(string targetGroupId)
        {
            // int.Parse throws for a null or non-numeric id before any database call is made.
            DataTable table = GetDataSet("sp_GetTargetGroup", new List<SqlParameter> { new SqlParameter("@targetGroup_id", int.Parse(targetGroupId)) }).Tables[0];
            // An empty result gives null instead of throwing.
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <returns>the assignment rule with its conditions (one table each)</returns>
        public static DataSet GetTargetGroupAssignmentRule(Guid assignmentRuleId)
        {
            return GetDataSet("sp_GetTargetGroupAssignmentRule", new List<SqlParameter> { new SqlParameter("@targetGroupAssignmentRule_id", assignmentRuleId) });
        }

        public static bool IsExistingAnyOfTargetGroupAssignmentRules(List<Guid> assignmentRuleIds)
        {
            using (var dbAccess = new DbAccess())
            {
                object result = dbAccess.ExecuteScalar("sp_IsExistingAnyOfTargetGroupAssignmentRules", new List<SqlParameter> { DbUtil.Param("@targetGroupAssignmentRule_ids", assignmentRuleIds) });
                // No value or NULL counts as false, the same rule as BORole.Scalar.
                return result != null && result != DBNull.Value && Convert.ToBoolean(result);
            }
        }

        /// <summary>
        /// Shared by the read methods: the connection lives only for this call, and a non-zero
        /// return code is thrown as a DatabaseException naming the procedure.
        /// </summary>
        private static DataSet GetDataSet(string storedProcedure, List<SqlParameter> parameters)
        {
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.GetDataSetRows(out DataSet ds, storedProcedure, parameters);
                if (result != 0)
                {
                    throw new DatabaseException(storedProcedure, result);
                }
                return ds;
            }
        }

        /// <summary>assigns the library entry to the target groups of the list ("1,5,7"; sp_UpdateLibraryTargetGroups)</summary>
        public static void UpdateForLibrary(Guid libraryId, string targetGroupIds)
        {
            // Example: "1, 5;;7" splits on commas and semicolons into "1", " 5" and "7", which
            // becomes [1, 5, 7]; null gives an empty list, and that empty list is still sent. An
            // entry of only spaces, or one that is not a number, makes int.Parse throw before the
            // connection is opened.
            List<int> ids = (targetGroupIds ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.Parse(id.Trim()))
                .ToList();
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.Execute("sp_UpdateLibraryTargetGroups", new List<SqlParameter>
                {
                    new SqlParameter("@library_id", libraryId),
                    DbUtil.Param("@targetGroup_ids", ids)
                });
                if (result != 0)
                {
                    throw new DatabaseException("sp_UpdateLibraryTargetGroups", result);
                }
            }
        }
    }
}
