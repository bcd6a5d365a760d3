using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the mail templates of the mandators (reminders, invitations ...)</summary>
    [ComVisible(true)]
    public class BOMailTemplates
    {
        /// <returns>the mail template, null if there is none with that id</returns>
        public static DataRow GetTemplate(Guid templateId)
        {
            using (var dbAccess = new DbAccess())
            {
                int retCode = dbAccess.GetDataSetRows(out DataSet ds, "sp_GetMailTemplate", new List<SqlParameter> { new SqlParameter("@mailTemplate_id", templateId) });
                if (retCode != 0)
                    throw new DatabaseException("sp_GetMailTemplate", retCode);
                return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
        }
    }
}
