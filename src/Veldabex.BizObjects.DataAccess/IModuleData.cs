/*
 * COM-visible storage contract for modules: loading a module for a user at an optional version,
 * and creating or removing temporary versions of both the module and its assigned items.
 */
using System;
using System.Runtime.InteropServices;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.Interfaces;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Defines how to interact with storage of Modules 
    /// </summary>
    [ComVisible(true)]
    public interface IModuleData
    {
        Core.DTO.Module GetModule(Guid id, IAppUser appUser, int? version);

        Result<Core.DTO.Module> CreateTempVersion(Core.DTO.Module module);

        /// <summary>
        /// The assigned items are versioned apart from the module.
        /// </summary>
        Result<ModuleItem> CreateAssignedItemsTempVersion(ModuleItem moduleItem);

        bool RemoveAssignedItemsTempVersion(Guid id, int version);

        bool RemoveTempVersion(Guid id, int version);
    }
}
