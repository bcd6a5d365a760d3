using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>target groups (the user groups contents are released to)</summary>
    [ComVisible(true)]
    public class BOTargetGroup
    {
        /// <summary>assigns the library entry to the target groups of the list ("1,5,7"; sp_UpdateLibraryTargetGroups)</summary>
        public static void UpdateForLibrary(Guid libraryId, string targetGroupIds)
        {
            List<int> ids = (targetGroupIds ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.Parse(id.Trim()))
                .ToList();
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.Execute("sp_UpdateLibraryTargetGroups", new List<SqlParameter>
                {
                    new SqlParameter("@library_id", libraryId),
                    DbUtil.Param("@targetGroup_ids", ids)
                });
                if (result != 0)
                {
                    throw new DatabaseException("sp_UpdateLibraryTargetGroups", result);
                }
            }
        }
    }
}
