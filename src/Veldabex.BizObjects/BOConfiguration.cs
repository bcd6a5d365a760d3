/*
 * Writes key/value settings to the database through one shared instance.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the platform configuration kept in the database (tblConfiguration)</summary>
    [ComVisible(true)]
    public class BOConfiguration
    {
        public static BOConfiguration Instance { get; } = new BOConfiguration();

        public void SetConfiguration(string key, string value)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // A nonzero return code from sp_SetConfiguration becomes a DatabaseException, and
                // the finally block still closes the connection on both paths.
                int retCode = dbAccess.Execute("sp_SetConfiguration", new List<SqlParameter> { new SqlParameter("@key", key), new SqlParameter("@value", value) });
                if (retCode != 0)
                    throw new DatabaseException("sp_SetConfiguration", retCode);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
