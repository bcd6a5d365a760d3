using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;

namespace WELRODOR.Utils
{
    /// <summary>cleans strings for names, file names and URLs</summary>
    [ComVisible(true)]
    public static class StringChecker
    {
        /// <returns>the text with only the allowed characters</returns>
        public static string RemoveIllegalChars(string text, string allowedChars)
        {
            return text == null ? null : new string(text.Where(c => allowedChars.IndexOf(c) >= 0).ToArray());
        }

        /// <returns>the name with '_' for each character a file name can't hold</returns>
        public static string SafeFileNameString(string name)
        {
            return name == null ? null : new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }

        public static string UrlEncode(string text)
        {
            return HttpUtility.UrlEncode(text);
        }

        /// <returns>true when the text holds the value, in any case</returns>
        public static bool ContainsCI(this string text, string value)
        {
            return text != null && text.IndexOf(value, System.StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
