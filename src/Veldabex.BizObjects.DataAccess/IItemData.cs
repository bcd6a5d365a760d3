using System;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BLL;
using Veldabex.BizObjects.Model.Common.IO;
using Veldabex.Configuration;
using Veldabex.Core;
using Veldabex.Core.Interfaces;
using static Veldabex.Core.Result;


namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Temp versions are addressed by item id and version, and CreateTempVersion needs the id of
    /// the updating user. ResetItemRequalification and ClearCalendarYearlyNotificationDates each
    /// act on one item and compare against today's date. Running the same call on another day can
    /// therefore touch different achievements or notification dates. Both report their outcome
    /// through Result.
    /// </summary>
    [ComVisible(true)]
    public interface IItemData
    {
        /// <summary>
        /// Creates temp versions from given item and returns a modified item including the new version's data.<br/>
        /// For better scalability this method will not part of the <see cref="Item"/>, since <see cref="Item"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="item">The original item to copy into a temporary version.</param>
        /// <param name="currentUserId">The user id whose updating the item.</param>
        /// <returns>The modified <paramref name="item"/>.</returns>
        Result<Core.DTO.Item> CreateTempVersion(Core.DTO.Item item, int currentUserId);

        /// <summary>
        /// Remove entries related to this item that have the specified id and version
        /// 
        /// For an entry in ItemPermissions delete all authorization entries related to the item.id and version
        /// For an entry in ItemValidity, they should be removed by "ON DELETE CASCADE" in ItemValidity table
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        bool RemoveTempVersion(Guid id, int version);


        /// <summary>
        /// Takes all itemIds having achivments that have been completed before today.<br/>
        /// For those items it clears IsRequalifiedByEndDateUntilNextStatus flag for all achievements.<br/>
        /// This will eventually lead to a reset for requalification for those.<br/>
        /// This allows to "reset" requalificaitons so it is possible to requalify even in 
        /// case an item has already received some achievement before in a PREVIOUS cycle.
        /// </summary>
        Result ResetItemRequalification(Guid itemId);

        /// <summary>
        /// Takes a single given itemId and cleans all yearly notification dates that were reached before today in order to avoid unintended re-notification events.
        /// </summary>
        Result ClearCalendarYearlyNotificationDates(Guid itemId);
    }
}
