// Stand-in for Microsoft.Owin / Microsoft.Owin.Host.SystemWeb (not served by NuGet): only the members the authenticators call.
// Sign-in is not rebuilt: the authentication manager keeps what it is told (grant, sign out, challenge) for the request.
using System.Web;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IAuthenticationManager Authentication { get; }
    }

    public class OwinContext : IOwinContext
    {
        public IAuthenticationManager Authentication { get; } = new AuthenticationManager();
    }
}

namespace System.Web
{
    public static class HttpContextExtensions
    {
        private const string OwinContextKey = "owin.Context";

        /// <returns>the OWIN context of the request, one per request</returns>
        public static Microsoft.Owin.IOwinContext GetOwinContext(this HttpContext context)
        {
            var owinContext = context.Items[OwinContextKey] as Microsoft.Owin.IOwinContext;
            if (owinContext == null)
            {
                owinContext = new Microsoft.Owin.OwinContext();
                context.Items[OwinContextKey] = owinContext;
            }
            return owinContext;
        }
    }
}
