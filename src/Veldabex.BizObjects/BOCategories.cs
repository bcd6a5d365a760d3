using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>categories (topics, media, keywords) of the library entries</summary>
    [ComVisible(true)]
    public class BOCategories
    {
        /// <summary>tags the library entry with the category; without a category it takes all its tags off (sp_ApplyTagToLibrary)</summary>
        public static void ApplyTagToLibrary(Guid libraryId, Guid categoryId = default(Guid))
        {
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.Execute("sp_ApplyTagToLibrary", new List<SqlParameter>
                {
                    new SqlParameter("@library_id", libraryId),
                    categoryId == Guid.Empty ? new SqlParameter("@category_id", SqlDbType.UniqueIdentifier) : new SqlParameter("@category_id", categoryId)
                });
                if (result != 0)
                {
                    throw new DatabaseException("sp_ApplyTagToLibrary", result);
                }
            }
        }
    }
}
