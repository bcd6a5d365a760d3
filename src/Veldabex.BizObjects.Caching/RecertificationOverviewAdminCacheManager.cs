/*
 * Runs the two stored procedures that maintain the recertification overview admin cache.
 * TruncateCache empties the cache and PopulateCache fills it for one mandator, so a rebuild
 * truncates first and then populates. Each method opens its own connection, which is disposed when
 * the try block ends. Only a SqlException is caught: it is logged and turned into a failed Result,
 * and any other exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Dapper;
using log4net;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Caching
{
    [ComVisible(true)]
    public class RecertificationOverviewAdminCacheManager
    {
        private static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly string _cacheTruncateSp = "sp_CacheRecertificationOverviewAdminTruncate";
        private static readonly string _cachePopulateSp = "sp_CacheRecertificationOverviewAdminPopulate";

        /// <summary>
        /// Truncate as preparation to repopulate cache
        /// </summary>
        public Result TruncateCache()
        {
            try
            {
                using var connection = Database.CreateConnection();
                connection.Open();
                // The truncate procedure takes no parameters, and the shared
                // Database.CommandTimeout bounds how long it may run.
                connection.Execute(_cacheTruncateSp, commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure);
                return Result.Ok();
            }
            catch (SqlException ex)
            {
                Log.Error(ex);
                // The SqlException details go to the log only; the returned message names just the
                // procedure that failed.
                return Result.Fail("SqlException occurred calling " + _cacheTruncateSp);
            }
        }

        /// <summary>
        /// Populates Cache for data changes on mandator level
        /// </summary>
        public Result PopulateCache(Guid mandatorId, List<CertificationType> availableCertificationTypes)
        {
            try
            {
                using var connection = Database.CreateConnection();
                connection.Open();
                connection.Execute(_cachePopulateSp,
                    new
                    {
                        MandatorId = mandatorId,
                        AvailableCertificationTypes = DbUtil.ConvertToDataTable(availableCertificationTypes.Cast<int>(), "value")
                            .AsTableValuedParameter("dbo.typeIntList")
                    },
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure);
                return Result.Ok();
            }
            catch (SqlException ex)
            {
                Log.Error(ex);
                return Result.Fail("SqlException occurred calling " + _cachePopulateSp);
            }
        }
    }
}
