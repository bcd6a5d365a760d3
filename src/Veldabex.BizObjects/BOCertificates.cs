using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the certificates (templates) the items print</summary>
    [ComVisible(true)]
    public class BOCertificates
    {
        /// <returns>the certificate, null if there is none with that id</returns>
        public static DataRow Select(Guid certificateId)
        {
            return Select("sp_GetCertificate", new List<SqlParameter> { new SqlParameter("@certificate_id", certificateId) });
        }

        /// <returns>the certificate of the mandator, null if the mandator has none with that id</returns>
        public static DataRow Select(Guid mandatorId, Guid certificateId)
        {
            return Select("sp_GetMandatorCertificate", new List<SqlParameter> { new SqlParameter("@mandator_id", mandatorId), new SqlParameter("@certificate_id", certificateId) });
        }

        private static DataRow Select(string storedProcedure, List<SqlParameter> parameters)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, storedProcedure, parameters);
                if (retCode != 0)
                    throw new DatabaseException(storedProcedure, retCode);
                return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
