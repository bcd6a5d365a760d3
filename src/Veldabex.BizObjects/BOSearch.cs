using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the cached results of the searches of the platform</summary>
    [ComVisible(true)]
    public class BOSearch
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOSearch));

        /// <summary>drops the cached search results that hold the object, after it changed</summary>
        public static void DeleteSearchResultsPhysical(Guid objectId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                int retCode = dbAccess.Execute("sp_DeleteSearchResultsPhysical", new List<SqlParameter> { new SqlParameter("@object_id", objectId) });
                if (retCode != 0)
                    log.WarnFormat("sp_DeleteSearchResultsPhysical returned {0} for {1}", retCode, objectId);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
