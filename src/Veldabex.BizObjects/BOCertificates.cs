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
            return BOUser.FirstRow("sp_GetCertificate", new List<SqlParameter> { new SqlParameter("@certificate_id", certificateId) });
        }

        /// <returns>the certificate of the mandator, null if the mandator has none with that id</returns>
        public static DataRow Select(Guid mandatorId, Guid certificateId)
        {
            return BOUser.FirstRow("sp_GetMandatorCertificate", new List<SqlParameter> { new SqlParameter("@mandator_id", mandatorId), new SqlParameter("@certificate_id", certificateId) });
        }
    }
}
