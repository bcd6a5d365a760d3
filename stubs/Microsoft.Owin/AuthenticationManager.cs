// Stand-in for Microsoft.Owin.Security (not served by NuGet): only the members the authenticators call.
using System;
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public bool IsPersistent { get; set; }
        public bool? AllowRefresh { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
        public string RedirectUri { get; set; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            Principal = principal;
            Properties = properties;
        }

        public ClaimsPrincipal Principal { get; }
        public ClaimsIdentity Identity => Principal.Identity as ClaimsIdentity;
        public AuthenticationProperties Properties { get; }
    }

    public interface IAuthenticationManager
    {
        AuthenticationResponseGrant AuthenticationResponseGrant { get; }
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
    }

    /// <summary>keeps the sign in, sign out and challenge of the request</summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        public AuthenticationResponseGrant AuthenticationResponseGrant { get; private set; }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(identities), properties);
        }

        public void SignOut(params string[] authenticationTypes)
        {
            AuthenticationResponseGrant = null;
        }

        /// <summary>
        /// Records nothing in this stub; the OWIN manager keeps the challenge for the
        /// authentication middleware to act on.
        /// </summary>
        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
        }
    }
}
