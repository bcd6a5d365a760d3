using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Dapper;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>the versions of the versioned tables (items, modules, links, ...): rows of the same id, one a version</summary>
    [ComVisible(true)]
    public static class DbVersionData
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DbVersionData));

        /// <summary>deletes the rows of a temporary version (table and column are names of the code, never of input)</summary>
        public static Result DeleteTempVersion(Guid id, int version, string tableName, string idColumnName)
        {
            try
            {
                using (var connection = Veldabex.DataAccess.Database.CreateConnection())
                {
                    connection.Open();
                    // Table and column names cannot be SQL parameters, so they are formatted into
                    // the text in brackets. Only id and version are bound.
                    connection.Execute(string.Format("DELETE FROM [{0}] WHERE [{1}] = @id AND [version] = @version", tableName, idColumnName),
                        new { id, version }, commandTimeout: Veldabex.DataAccess.Database.CommandTimeout);
                }
                return Result.Ok();
            }
            catch (SqlException ex)
            {
                // Only SQL errors become a failed result. Any other exception reaches the caller.
                log.Error(string.Format("Deleting version {0} of {1} from {2} failed", version, id, tableName), ex);
                return Result.Fail(ex.Message);
            }
        }
    }
}
