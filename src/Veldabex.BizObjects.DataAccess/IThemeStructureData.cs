using System;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.Core;
using Veldabex.Core.DTO;
using static Veldabex.Core.Result;


namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// model to access stored data for a theme structure (structure.rtf within the theme folders)
    /// </summary>
    [ComVisible(true)]
    public interface IThemeStructureData
    {
        /// <summary>
        /// Gets a theme structure.
        /// </summary>
        ThemeStructure GetThemeStructure(Guid themeId, int? version);

        /// <summary>
        /// Creates temp versions from given themeStructure and returns a modified item including the new version's data.<br/>
        /// </summary>
        /// <param name="themeStructure">The original item to copy into a temporary version.</param>
        /// <returns>The modified <paramref name="themeStructure"/>.</returns>
        Result<ThemeStructure> CreateTempVersion(ThemeStructure themeStructure);

        /// <summary>
        /// Version is a plain int here, while GetThemeStructure takes a nullable one. Removing a
        /// temp version therefore always needs an explicit version number matching the temp copy.
        /// </summary>
        bool RemoveTempVersion(Guid themeId, int version);
    }
}
