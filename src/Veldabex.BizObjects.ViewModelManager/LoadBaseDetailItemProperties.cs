/*
 * Reads an item's base title and description through sp_GetItemInfoBase and copies them into a
 * detail tab's property set. The database connection is closed whether or not the read succeeds.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;

    using Veldabex.DataAccess;
    using Veldabex.Web.UI.ViewModel.Tabs;

    #endregion

    /// <summary>
    /// Loads the base properties every detail tab of an item shows.
    /// </summary>
    public static class LoadBaseDetailItemProperties
    {
        /// <summary>
        /// These names must match the columns of the row that sp_GetItemInfoBase returns.
        /// </summary>
        internal static class Columns
        {
            public const string TITLE = "title";
            public const string DESCRIPTION = "description";
        }

        /// <summary>
        /// Loads the item's base data into the property set.
        /// </summary>
        public static void Load(Guid itemId, int? version, DetailItemTab.Properties props)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", itemId));
            // Without a version, no @version parameter is sent at all, so the call carries only
            // @item_id.
            if (version.HasValue)
            {
                parameters.Add(new SqlParameter("@version", version.Value));
            }

            try
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetItemInfoBase", parameters);
                // A null data set, a missing table or an empty table leaves props unchanged, and
                // only the first row is used. A DBNull column becomes null through the as cast and
                // is set as null.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    props.Title.SetValue(row[Columns.TITLE] as string);
                    props.Description.SetValue(row[Columns.DESCRIPTION] as string);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
