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
    /// Defines how to interact with storage of target groups and their permissions.
    /// </summary>
    [ComVisible(true)]
    public interface ITargetGroupData
    {
        /// <summary>
        /// Gets a target group.
        /// </summary>
        TargetGroup GetTargetGroup(Guid id, IAppUser appUser, int? version);

        /// <summary>
        /// Creates temp versions from given target group and returns a modified item including the new version's data.<br/>
        /// For better scalability this method will not part of the <see cref="TargetGroup"/>, since <see cref="TargetGroup"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="targetGroup">The original item to copy into a temporary version.</param>
        /// <returns>The modified <paramref name="targetGroup"/>.</returns>
        Result<TargetGroup> CreateTempVersion(TargetGroup targetGroup);

        /// <summary>
        /// Remove entries related to this target group that have the specified id and version
        /// 
        /// For an entry in TargetGroupOUPermissions delete all organisation unit permissions
        /// related to the targetGroup.id and version
        /// 
        /// For an entry in TargetGroupValidity, they should be removed by "ON DELETE CASCADE" in TargetGroupValidity table
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        bool RemoveTempVersion(Guid id, int version);

        /// <summary>
        /// Creates temp versions from given target groups OU permissions and returns a modified item including the new version's data.<br/>
        /// For better scalability this method will not part of the <see cref="TargetGroupOUPermission"/>, since <see cref="TargetGroupOUPermission"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="targetGroupOUPermissions">The original TargetGroupOUPermission to copy into a temporary version.</param>
        /// <returns>The modified <paramref name="targetGroupOUPermissions"/>.</returns>
        Result<TargetGroupOUPermission> CreateOUPermissionsTempVersion(TargetGroupOUPermission targetGroupOUPermissions);

        /// <summary>
        /// Remove entries for TargetGroupOUPermissions
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        bool RemoveOUPermissionsTempVersion(Guid id, int version);
    }
}
