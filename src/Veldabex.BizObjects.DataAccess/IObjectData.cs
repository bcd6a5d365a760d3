using System;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Model;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Defines how to interact with storage of objects 
    /// </summary>
    [ComVisible(true)]
    public interface IObjectData
    {
        /// <summary>
        /// Creates temp versions from given object and returns a modified item including the new version's data.
        /// For better scalability this method will not part of the <see cref="Object"/>, since <see cref="Object"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="obj">The original item to copy into a temporary version.</param>
        /// <param name="currentUserId">Fallback value for id of the current user inserting new data</param>
        /// <returns>The modified <paramref name="obj"/>.</returns>
        Result<Core.DTO.Object> CreateTempVersion(Core.DTO.Object obj, int currentUserId);

        /// <summary>
        /// read from database
        /// </summary>
        /// <param name="id">id of the object</param>
        /// <param name="version">the version of the temporary data time_stampused to create the database entries</param>
        /// <returns>the object model</returns>
        ObjectModel GetObject(Guid id, int version, AppUser appUser);

        /// <summary>
        /// Remove entry with the specified id and version
        /// </summary>
        /// <param name="id">id of the object</param>
        /// <param name="version">the version of the temporary objects time stamp used to create the database entries</param>
        /// <returns>true if all removes were sucessfull, else false</returns>
        bool RemoveTempVersion(Guid id, int version);
    }
}
