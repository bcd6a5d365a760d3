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
    /// Defines how to interact with storage of itemOUPermissions
    /// </summary>
    [ComVisible(true)]
    public interface IItemOUPermissionsData
    {
        /// <summary>
        /// Creates temp versions from given object and returns a modified item including the new version's data.
        /// For better scalability this method will not part of the <see cref="ItemOUPermissions"/>, since <see cref="ItemOUPermissions"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="itemOUPermissions">The original item to copy into a temporary version.</param>
        /// <returns>The modified <paramref name="itemOUPermissions"/>.</returns>
        Result<ItemOUPermissions> CreateOUPermissionsTempVersion(ItemOUPermissions itemOUPermissions);

        /// <summary>
        /// Remove entries for itemoupermissions
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        bool RemoveOUPermissionsTempVersion(Guid id, int version);
    }
}
