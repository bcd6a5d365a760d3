/*
 * Declares what business objects can read about the signed-in user: ids, mandator, language and
 * culture, organisation units, localized resource lookups and role function checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.Core.Interfaces
{
    /// <summary>the signed in user as the business objects see it</summary>
    [ComVisible(true)]
    public interface IAppUser
    {
        int UserId { get; }
        int LanguageId { get; }
        Guid MandantId { get; }
        string Name { get; }
        CultureInfo CultureInfo { get; }
        List<Guid> OrganisationUnits { get; }

        string ResourceString(string key);
        string ResourceStringWithSeparator(string key);
        /// <summary>
        /// Takes a member of the role function grid enum.
        /// </summary>
        bool HasFunction(Function function);
    }
}
