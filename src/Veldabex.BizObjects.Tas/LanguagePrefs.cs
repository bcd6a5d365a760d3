/*
 * Keeps an ordered, duplicate-free list of language ids per instance and converts between language
 * strings and numeric culture ids through static helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace Veldabex.BizObjects.Tas
{
    public class LanguagePrefs
    {
        List<int> _preferredLanguageIds = new List<int>();

        public LanguagePrefs()
        {
        }

        /// <summary>
        /// Returns the live list, not a copy, so caller edits skip the duplicate check in
        /// AddPreferredLanguage.
        /// </summary>
        public List<int> getLanguageList()
        {
            return _preferredLanguageIds;
        }

        public void AddPreferredLanguage(int language_id)
        {
            if (!_preferredLanguageIds.Contains(language_id))
            {
                _preferredLanguageIds.Add(language_id);
            }
        }

        /// <summary>
        /// Lowercases, then tests substrings in fixed order, so "es-de" yields 1031 because "de" is
        /// checked first, "en-US" yields 1033, unmatched text falls back to 1031, and null throws
        /// on ToLower.
        /// </summary>
        public static int GetLanguageIdByLanguageString(string langstring)
        {
            langstring = langstring.ToLower();

            if (langstring.Contains("de"))
            {
                return 1031;
            }
            else if (langstring.Contains("en"))
            {
                return 1033;
            }
            else if (langstring.Contains("fr"))
            {
                return 1036;
            }
            else if (langstring.Contains("es"))
            {
                return 1034;
            }
            else if (langstring.Contains("it"))
            {
                return 1040;
            }
            else if (langstring.Contains("sk")) // sk = Slovak
            {
                return 1051;
            }
            else
            {
                return 1031;
            }
        }

        public static string GetLanguageStringByLanguageId(int langId)
        {
            try
            {
                // Any id that CultureInfo rejects, such as a negative one, is caught and turned
                // into an empty string.
                return new CultureInfo(langId).Name;
            }
            catch
            {
                return String.Empty;
            }
        }
    }
}
