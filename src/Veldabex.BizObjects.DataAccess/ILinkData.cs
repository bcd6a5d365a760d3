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
    /// GetLinkWithoutPermissionCheck skips the Authorization check that GetLink makes, so its
    /// caller has to settle access itself. GetLinks returns at most recordsPerPage rows and gives
    /// the overall count in totalRecords. With recordsPerPage 20 and totalRecords 45 there are
    /// three pages, and the last one holds 5 rows. The versioned GetLink reads one version, and
    /// temp versions are removed again by the same id and version.
    /// </summary>
    [ComVisible(true)]
    public interface ILinkData
    {
        /// <summary>
        /// Read Link from database
        /// </summary>
        /// <param name="id"></param>
        /// <param name="appUser"></param>
        /// <returns></returns>
        LinkModel GetLink(Guid id, IAppUser appUser);

        /// <summary>
        /// read <see cref="LinkModel"/> without Check for <see cref="Authorization"/>
        /// </summary>
        /// <param name="id"></param>
        /// <param name="appUser"></param>
        /// <returns></returns>
        LinkModel GetLinkWithoutPermissionCheck(Guid id, IAppUser appUser);

        /// <summary>
        /// List the Links sorted by creation date newest first
        /// </summary>
        /// <param name="lastImportedBy"></param>
        /// <param name="recordsPerPage"></param>
        /// <param name="pageIndex"></param>
        /// <param name="totalRecords"></param>
        /// <returns>a DataTable will the requested bits of data (recordsPerPage is the upper limit)</returns>
        DataTable GetLinks(IAppUser appUser, string searchText, string lastImportedBy, BOLinks.SortSpec sortOrder, int recordsPerPage, int pageIndex, out int totalRecords);


        /// <summary>
        /// Read Link from database using the version
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <param name="appUser"></param>
        /// <returns></returns>
        LinkModel GetLink(Guid id, int version, IAppUser appUser);

        /// <summary>
        /// Creates temp versions from given Link and returns a modified item including the new version's data.<br/>
        /// For better scalability this method will not part of the <see cref="Link"/>, since <see cref="Link"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="link">The original item to copy into a temporary version.</param>
        /// <returns>The modified <paramref name="link"/>.</returns>
        Result<Link> CreateTempVersion(Link link);

        /// <summary>
        /// Remove entry for LinkBO entry with the specified id and version
        /// Delete physical file for temp LinkBO version in directory temp
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        bool RemoveTempVersion(Guid id, int version);
    }
}
