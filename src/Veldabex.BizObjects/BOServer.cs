using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the content servers (library, documents, themes) of the users' locations</summary>
    [ComVisible(true)]
    public class BOServer
    {
        /// <returns>the server of the type at the user's location (sp_GetServerForUser); the local one when his location has none</returns>
        public static VeldabexServer GetServerForUser(VeldabexServer.ServerType type, AppUser appUser)
        {
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.GetDataSetRows(out DataSet ds, "sp_GetServerForUser", new List<SqlParameter>
                {
                    new SqlParameter("@serverType_id", (int)type),
                    new SqlParameter("@user_id", appUser.UserId)
                });
                if (result == 0 && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    return new VeldabexServer((Guid)row["id"], type, row["location"] as string ?? string.Empty, row["url"] as string,
                        row["unc"] as string, row["description"] as string, row["uncReplication"] as string);
                }
            }
            return new VeldabexServer(Guid.Empty, type, string.Empty, null, null, null, null);
        }
    }
}
