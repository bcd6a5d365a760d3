using System;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// The storage contract for external items. Temporary versions are created and removed through
    /// it.
    /// </summary>
    [ComVisible(true)]
    public interface IExternalItemData
    {

        /// <summary>
        /// Version may be null. What a null version selects is left to the implementation.
        /// </summary>
        Core.DTO.ExternalItem GetExternalItem(Guid id, IAppUser appUser, int? version);

        /// <summary>
        /// Creates temp versions from given external item and returns a modified item including the new version's data.<br/>
        /// </summary>
        /// <param name="item">The original item to copy into a temporary version.</param>
        /// <returns>The modified <paramref name="item"/>.</returns>
        Result<Core.DTO.ExternalItem> CreateTempVersion(Core.DTO.ExternalItem item);

        /// <summary>
        /// Remove entry for external item with the specified id and version
        /// Delete physical file for temp external item version in directory temp
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        bool RemoveTempVersion(Guid id, int version);
    }
}
