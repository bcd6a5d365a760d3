/*
 * Core members of the partial BOItems class: the shared logger, the lazily built list of scorable
 * types, a column-name constant, and database wrappers for item permissions, user-item locks,
 * temporary item versions, requalification resets and simple item lookups. Two data-access styles
 * are mixed: DbAccess with SqlParameter lists, closed in finally blocks, and Dapper calls on
 * connections from Database.CreateConnection. The IItemData members and
 * GetAssignedItemOrganisationUnitsPermissions log a SqlException and return a failed Result. The
 * lock and lookup helpers let exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The items: temporary versions, requalification and the locks of a user's items.
    /// </summary>
    public sealed partial class BOItems
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOItems));

        /// <summary>the item types a user gets a score (status) for</summary>
        private static readonly Lazy<List<ItemType>> _scoreableItemTypes = new Lazy<List<ItemType>>(() =>
            Enum.GetValues(typeof(ItemType)).Cast<ItemType>().Where(IsItemTypeWithStatus).ToList());

        /// <summary>column names of the item rows</summary>
        public static class Columns
        {
            public static readonly string OwnerId = "owner_id";
        }

        /// <summary>the rights the organisation units have on the item (of the version; the current one when null)</summary>
        public static Result<Dictionary<Guid, Right>> GetAssignedItemOrganisationUnitsPermissions(Guid itemId, int? version = null)
        {
            // Each row becomes an organisation unit id mapped to a Right. A repeated unit id makes
            // ToDictionary throw ArgumentException, which the SqlException handler does not catch.
            // A null version is passed on as is.
            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    return Result.Ok(connection.Query("sp_GetItemOUPermissions", new { item_id = itemId, version },
                            commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                        .ToDictionary(row => (Guid)row.organisationunit_id, row => (Right)(int)row.right));
                }
            }
            catch (SqlException ex)
            {
                log.Error("sp_GetItemOUPermissions failed", ex);
                return Result.Fail<Dictionary<Guid, Right>>("SqlException occurred calling sp_GetItemOUPermissions");
            }
        }

        /// <summary>locks the user's items against concurrent status changes</summary>
        public static bool LockUserItem(int userId, params Guid[] itemIds)
        {
            // Locking and unlocking both count as successful only when the procedure returns 0.
            return ExecuteForUserItems("sp_LockUserItems", userId, itemIds) == 0;
        }

        public static bool UnlockUserItem(int userId, params Guid[] itemIds)
        {
            return ExecuteForUserItems("sp_UnlockUserItems", userId, itemIds) == 0;
        }

        private static int ExecuteForUserItems(string storedProcedure, int userId, Guid[] itemIds)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // The item ids go as one list parameter built by DbUtil.Param; the params
                // signature allows a single id or several.
                return dbAccess.Execute(storedProcedure, new List<SqlParameter> { new SqlParameter("@user_id", userId), DbUtil.Param("@item_ids", itemIds) });
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #region IItemData

        public Result<Core.DTO.Item> CreateTempVersion(Core.DTO.Item item, int currentUserId)
        {
            var version = new SqlParameter("@version", SqlDbType.Int) { Direction = ParameterDirection.Output };
            DbAccess dbAccess = new DbAccess();
            try
            {
                int result = dbAccess.Execute("sp_CreateItemTempVersion", new List<SqlParameter> { new SqlParameter("@item_id", item.Id), new SqlParameter("@current_user_id", currentUserId), version });
                // Failure is either a return value other than 0 or an output version still at
                // DBNull. On success the new version number is written into the passed item, and
                // that same object is returned.
                if (result != 0 || version.Value == DBNull.Value)
                {
                    return Result.Fail<Core.DTO.Item>(string.Format("Call to sp_CreateItemTempVersion failed with return value {0}", result));
                }
                item.Version = (int)version.Value;
                return Result.Ok(item);
            }
            catch (SqlException ex)
            {
                log.Error("sp_CreateItemTempVersion failed", ex);
                return Result.Fail<Core.DTO.Item>("SqlException occurred calling sp_CreateItemTempVersion, check the log for details.");
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public bool RemoveTempVersion(Guid id, int version)
        {
            // Delegates to DbVersionData for the tblItems table, keyed by its id column, and
            // reduces the Result to its Success flag.
            return DbVersionData.DeleteTempVersion(id: id, version: version, tableName: "tblItems", idColumnName: "id").Success;
        }

        public Result ResetItemRequalification(Guid itemId)
        {
            return ExecuteForItem("sp_ResetItemRequalification", itemId);
        }

        public Result ClearCalendarYearlyNotificationDates(Guid itemId)
        {
            return ExecuteForItem("sp_ClearCalendarYearlyNotificationDates", itemId);
        }

        /// <summary>
        /// Only SqlException becomes a failed Result naming the procedure; other exceptions
        /// propagate to the caller.
        /// </summary>
        private static Result ExecuteForItem(string storedProcedure, Guid itemId)
        {
            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    connection.Execute(storedProcedure, new { item_id = itemId }, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure);
                }
                return Result.Ok();
            }
            catch (SqlException ex)
            {
                log.Error(storedProcedure + " failed", ex);
                return Result.Fail("SqlException occurred calling " + storedProcedure);
            }
        }

        #endregion

        /// <summary>the target groups excluded from the item's recertification</summary>
        public static List<int> GetRecertificationExcludedTargetGroups(Guid itemId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetRecertificationExcludedTargetGroups", new List<SqlParameter> { new SqlParameter("@item_id", itemId) });
                // Expects the first table's targetGroup_id values to be non-null ints, since the
                // direct cast throws otherwise.
                return ds.Tables[0].Rows.Cast<DataRow>().Select(row => (int)row["targetGroup_id"]).ToList();
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <returns>the mandator the item belongs to, null for an unknown item</returns>
        public static Guid? GetItemMandatorId(Guid itemId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                object mandatorId = dbAccess.ExecuteScalar("sp_GetItemMandatorId", new List<SqlParameter> { new SqlParameter("@item_id", itemId) });
                // Both a null result and DBNull map to null.
                return mandatorId == null || mandatorId == DBNull.Value ? null : (Guid)mandatorId;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <returns>true if the wbt or document is connected to the user and not blocked for him</returns>
        public static bool IsWbtOrDocumentConnectedAndNotBlockedForUser(int userId, Guid itemId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // Any result other than 1, including no result, gives false.
                return dbAccess.ExecuteNullableResult("fn_IsWbtOrDocumentConnectedAndNotBlockedForUser", new List<SqlParameter> { new SqlParameter("@user_id", userId), new SqlParameter("@item_id", itemId) }) == 1;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
