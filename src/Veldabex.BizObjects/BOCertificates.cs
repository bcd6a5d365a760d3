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
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetCertificate", new List<SqlParameter> { new SqlParameter("@certificate_id", certificateId) });
                if (retCode != 0)
                    throw new DatabaseException("sp_GetCertificate", retCode);
                return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
