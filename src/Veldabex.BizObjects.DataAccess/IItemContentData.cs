using System;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Defines how to interact with storage of itemContents 
    /// </summary>
    [ComVisible(true)]
    public interface IItemContentData
    {
        /// <summary>
        /// Both lookups are scoped by mandator as well as item id, so the same item id under
        /// another mandator is a separate lookup. The existence check also takes a content path,
        /// which GetItemContent does not.
        /// </summary>
        bool ValidContentVersionExists(Guid itemId, Guid mandatorId, string contentPath);
        /// <summary>
        /// Version is optional and defaults to null, while the temp version methods below require
        /// it as a plain int.
        /// </summary>
        ItemContent GetItemContent(Guid itemId, Guid mandatorId, int? version = null);

        /// <summary>
        /// Creates temp versions from given itemContent and returns a modified itemContent including the new version's data.<br/>
        /// For better scalability this method will not part of the <see cref="ItemContent"/>, since <see cref="ItemContent"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="itemContent">The original item to copy into a temporary version.</param>
        /// <param name="currentContentFolder">This is a fallback (only used for backawards compatibility if not already stored in the given ItemContent itemContent</param>
        /// <returns>The modified <paramref name="itemContent"/>.</returns>
        Result<ItemContent> CreateTempVersion(ItemContent itemContent, string currentContentFolder);

        /// <summary>
        /// Remove entry of ItemContent with the specified id and version
        /// </summary>
        /// <param name="id">the id of the itemContent</param>
        /// <param name="version">the version of the temporary itemContent data time_stamp used to create the database entries</param>
        /// <returns>true if all removes were sucessfull, else false</returns>
        bool RemoveTempVersion(Guid id, int version);


    }
}
