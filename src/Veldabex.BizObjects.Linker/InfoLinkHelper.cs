using System;
using System.Runtime.InteropServices;
using System.Web;

namespace Veldabex.BizObjects.Linker
{
    /// <summary>absolute links to pages of the platform</summary>
    [ComVisible(true)]
    public static class InfoLinkHelper
    {
        /// <summary>
        /// "~/page" is a page of the application root, "~page" a page beside the request (requestDirectory);
        /// the link gets the scheme and host of the request, or the mandator's external base URL when it has one
        /// </summary>
        public static string MapPathToRootAbsolute(string path, Uri requestUrl, string requestDirectory, Guid mandatorId)
        {
            string relative = path;
            if (path.StartsWith("~/"))
            {
                // For example, app path /lms and "~/x.aspx" give /lms/x.aspx, and the root app
                // path "/" gives /x.aspx.
                relative = (HttpRuntime.AppDomainAppVirtualPath ?? "/").TrimEnd('/') + path.Substring(1);
            }
            else if (path.StartsWith("~"))
            {
                // For example, directory /lms/pages/ and "~x.aspx" give /lms/pages/x.aspx.
                relative = (requestDirectory ?? "/").TrimEnd('/') + "/" + path.Substring(1);
            }
            // An empty mandator id skips the lookup. A missing base URL falls back to the scheme
            // and host of the request.
            string baseUrl = mandatorId == Guid.Empty ? null : BOMandator.GetMandator(mandatorId).BaseExternalUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = requestUrl.GetLeftPart(UriPartial.Authority);
            }
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }
    }
}
