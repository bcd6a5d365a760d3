using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Resources
{
    /// <summary>the texts of a mandator in its user languages</summary>
    [ComVisible(true)]
    public interface IResourceBundles
    {
        /// <summary>
        /// In ResourceBundles this holds the language ids that have a resource file, in ascending
        /// order.
        /// </summary>
        int[] UserLanguages { get; }
        bool HasLanguage(int languageId);
        /// <returns>the text of the key in the language, null when there is none</returns>
        string GetString(int languageId, string key);
    }
}
