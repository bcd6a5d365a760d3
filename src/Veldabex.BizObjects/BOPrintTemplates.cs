using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the print templates of the mandators: HTML with [Property] placeholders a print model fills</summary>
    [ComVisible(true)]
    public class BOPrintTemplates
    {
        /// <returns>the HTML of the mandator's template with the code name in the user's language, each [Property] replaced by the model's value</returns>
        public static string RenderTemplate(AppUser user, string templateCodeName, object model)
        {
            string html;
            using (var dbAccess = new DbAccess())
            {
                int retCode = dbAccess.GetDataSetRows(out DataSet ds, "sp_GetPrintTemplate", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", user.MandantId),
                    new SqlParameter("@codeName", templateCodeName),
                    new SqlParameter("@language_id", user.LanguageId)
                });
                if (retCode != 0)
                    throw new DatabaseException("sp_GetPrintTemplate", retCode);
                html = ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0]["html"].ToString() : string.Empty;
            }
            foreach (PropertyInfo property in model.GetType().GetProperties())
            {
                html = html.Replace("[" + property.Name + "]", SecurityElement.Escape(Convert.ToString(property.GetValue(model), user.CultureInfo)));
            }
            return html;
        }
    }
}
