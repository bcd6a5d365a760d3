/*
 * Loads the Resources.*.config files of a folder once, in the constructor, into one dictionary per
 * language id, and then answers every lookup from memory. A missing folder leaves the object with
 * no languages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Resources
{
    /// <summary>
    /// The texts of a mandator, one file a language in its configuration folder:
    /// Resources.&lt;languageId&gt;.config with &lt;add key="..." value="..."/&gt; entries.
    /// </summary>
    [ComVisible(true)]
    public class ResourceBundles : IResourceBundles
    {
        private readonly Dictionary<int, Dictionary<string, string>> _bundles = new Dictionary<int, Dictionary<string, string>>();

        public ResourceBundles(string configurationFolder)
        {
            if (!Directory.Exists(configurationFolder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(configurationFolder, "Resources.*.config"))
            {
                // Example: Resources.7.config splits into three parts and loads as language 7,
                // while Resources.de.config and Resources.7.old.config are skipped.
                string[] parts = Path.GetFileName(file).Split('.');
                int languageId;
                if (parts.Length == 3 && int.TryParse(parts[1], out languageId))
                {
                    // A later file for the same id replaces an earlier one; for example,
                    // Resources.07.config and Resources.7.config both parse as 7.
                    _bundles[languageId] = Mandator.ReadSettingsFile(file);
                }
            }
        }

        /// <summary>
        /// Ids come sorted ascending, in a new array on each call.
        /// </summary>
        public int[] UserLanguages => _bundles.Keys.OrderBy(id => id).ToArray();

        public bool HasLanguage(int languageId) => _bundles.ContainsKey(languageId);

        public string GetString(int languageId, string key)
        {
            Dictionary<string, string> bundle;
            string text;
            // A null key, an unknown language or a missing key all give null; there is no fallback
            // to another language.
            if (key != null && _bundles.TryGetValue(languageId, out bundle) && bundle.TryGetValue(key, out text))
            {
                return text;
            }
            return null;
        }
    }
}
