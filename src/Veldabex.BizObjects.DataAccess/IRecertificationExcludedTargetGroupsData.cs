using System;
using System.Runtime.InteropServices;
using Veldabex.Core;
using Veldabex.Core.DTO;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Defines how to interact with recertification excluded target groups
    /// </summary>
    [ComVisible(true)]
    public interface IRecertificationExcludedTargetGroupsData
    {
        /// <summary>
        /// Creates or updates the temporary version for the given <see cref="RecertificationExcludedTargetGroups"/>.
        /// </summary>
        Result<RecertificationExcludedTargetGroups> CreateTempVersion(RecertificationExcludedTargetGroups excludedTGs);

        /// <summary>
        /// Loads the temporary version of the <see cref="RecertificationExcludedTargetGroups"/> if it exists.
        /// </summary>
        Result<RecertificationExcludedTargetGroups> GetTempVersion(Guid id, int version);


        /// <summary>
        /// Removes the temporary version of the <see cref="RecertificationExcludedTargetGroups"/>.
        /// </summary>
        bool RemoveTempVersion(Guid id, int version);
    }
}
