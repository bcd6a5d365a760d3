/*
 * Stores an item's OU permission map as a temporary version through a stored procedure, and
 * deletes such a version again. CreateOUPermissionsTempVersion sends all permission pairs as one
 * table-valued parameter, reads the new version number from an output parameter and writes it onto
 * the object it was given. RemoveOUPermissionsTempVersion passes id and version to
 * DbVersionData.DeleteTempVersion for the tblItemsOUPermissions table, matched on item_id.
 */
namespace Veldabex.BizObjects.DataAccess
{
    using System;
    using log4net;
    using System.Data.SqlClient;
    using Dapper;
    using Veldabex.Core;
    using Veldabex.Core.DTO;
    using Veldabex.DataAccess;
    using System.Data;
    using Veldabex.Core.Extensions;

    [System.Runtime.InteropServices.ComVisible(true)]
    public class DbAuthorizationData : IItemOUPermissionsData
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DbAuthorizationData));

        public Result<ItemOUPermissions> CreateOUPermissionsTempVersion(ItemOUPermissions itemOUPermissions)
        {
            const string procedureName = "sp_CreateItemOUPermissionTempVersions";
            // The Permissions pairs become a DataTable with columns key and value, sent as the
            // table type dbo.typeGuidIntPairs; the anonymous object's property names become the
            // item_id and itemOUPermissions parameters.
            var parameters = new DynamicParameters(new { item_id = itemOUPermissions.ItemId, itemOUPermissions = DbUtil.ConvertPairsToDataTable(itemOUPermissions.Permissions, "key", "value").AsTableValuedParameter(typeName: "dbo.typeGuidIntPairs")});

            // The procedure fills this output parameter with the number of the version it created;
            // its value can only be read after the call has run.
            parameters.Add("@version", dbType: DbType.Int32, direction: ParameterDirection.Output);

            using (var conn = Database.CreateConnection())
            {
                int? version = null;
                try
                {
                    conn.Query(
                        procedureName,
                        parameters,
                        commandTimeout: Database.CommandTimeout,
                        commandType: CommandType.StoredProcedure);

                    version = parameters.Get<int>("@version");
                }
                catch (SqlException ex)
                {
                    Log.Error("Exception in CreateOUPermissionsTempVersion: " + ex);
                    // The full SqlException goes to the log, but the caller only gets a message
                    // naming the procedure, and the passed object keeps its old Version.
                    return Result.Fail<ItemOUPermissions>(string.Format("SqlException occurred calling {0}, check the log for details.", procedureName));
                }

                itemOUPermissions.Version = version.Value;

                // The same instance that came in is returned, now carrying the new Version.
                return Result.Ok(itemOUPermissions);
            }
        }

        public bool RemoveOUPermissionsTempVersion(Guid id, int version)
        {
            return DbVersionData.DeleteTempVersion(id: id, version: version, tableName: "tblItemsOUPermissions", idColumnName: "item_id").Success;
        }
    }
}
