/*
 * Appends one URL-encoded name=value pair to the query of a URL while keeping any #fragment at the
 * end. As an extension method on string, it lets link builders chain calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;

namespace Veldabex.BizObjects.Linker
{
    /// <summary>builds the links of the platform</summary>
    [ComVisible(true)]
    public static class LinkBuilder
    {
        /// <returns>the URL with the parameter added to its query</returns>
        public static string AddQueryParam(this string url, string name, object value)
        {
            string parameter = HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(Convert.ToString(value));
            // The split at the first '#' matters because a parameter placed after the fragment
            // would not be part of the query.
            int fragment = url.IndexOf('#');
            string tail = fragment < 0 ? "" : url.Substring(fragment);
            string head = fragment < 0 ? url : url.Substring(0, fragment);
            // For example, a.aspx?x=1#top with (id, 5) gives a.aspx?x=1&id=5#top. A head ending in
            // ? or & gets no extra separator, and a head without ? gets one.
            return head + (head.Contains("?") ? (head.EndsWith("?") || head.EndsWith("&") ? "" : "&") : "?") + parameter + tail;
        }
    }
}
