using System;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils.Extensions
{
    [ComVisible(true)]
    public static class StringExtensions
    {
        /// <returns>the text after the last separator (e.g. the logon name without its domain); the text when it has none</returns>
        public static string RemoveTextBefore(this string text, string separator)
        {
            int index = text.LastIndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(index + separator.Length);
        }
    }
}
