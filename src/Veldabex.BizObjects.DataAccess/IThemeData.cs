using System;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// GetThemes sorts by a field name string with a separate descending flag, unlike GetLinks,
    /// which takes a BOLinks.SortSpec. A misspelled field name is therefore not caught at compile
    /// time. RemoveTempVersion covers both the database entry and the zip file with one bool, so a
    /// false result does not say which part failed.
    /// </summary>
    [ComVisible(true)]
    public interface IThemeData
    {
        /// <summary>
        /// Get ThemeModel from database.
        /// ID has to be set.
        /// But the user is needed to check permissions
        /// </summary>
        /// <param name="id"></param>
        /// <param name="appUser"></param>
        /// <returns></returns>
        ThemeModel GetTheme(Guid id, IAppUser appUser);

        /// <summary>
        /// list of themes to show theme overview (Themenverwaltung) 
        /// </summary>
        /// <param name="globalSearchText"></param>
        /// <param name="lastModifiedBySearchText"></param>
        /// <param name="recordsPerpage"></param>
        /// <param name="pageIndex"></param>
        /// <param name="totalRecords"></param>
        /// <returns>dataset</returns>
        DataTable GetThemes(IAppUser currentUser, string globalSearchText, string lastModifiedBySearchText, string sortField, bool isSortDescending, int recordsPerpage, int pageIndex, out int totalRecords);

        /// <summary>
        /// Creates temp versions from given theme and returns a modified item including the new version's data.<br/>
        /// For better scalability this method will not part of the <see cref="Theme"/>, since <see cref="Theme"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="theme">The original item to copy into a temporary version.</param>
        /// <returns>The modified <paramref name="theme"/>.</returns>
        Result<Theme> CreateTempVersion(Theme theme);

        /// <summary>
        /// Remove entry for ThemeBO entry with the specified id and version
        /// Delete physical file ThemeBO.zip for temp ThemeBO version in directory temp
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        bool RemoveTempVersion(Guid id, int version);
    }
}
