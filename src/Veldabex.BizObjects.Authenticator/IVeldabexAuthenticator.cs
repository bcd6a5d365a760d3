using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Xml.Serialization;

using Microsoft.Owin;
using Microsoft.Owin.Security;

using Newtonsoft.Json.Linq;

using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Linker;
using Veldabex.Core.DAL;
using Veldabex.Core.Enums;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Authenticator
{
    /// <summary>
    /// Interface required to implement authentification
    /// </summary>
    [ComVisible(true)]
    public interface IVeldabexAuthenticator
    {
        /// <summary>
        /// Returns the default page appropriate for the current authentication method
        /// </summary>
        /// <returns>url/path of default page</returns>
        string GetDefaultPageUrl();

        /// <summary>
        /// the browser edge redirect url
        /// </summary>
        /// <returns></returns>
        string GetInvalidBrowserEdgeUrl();

        /// <summary>
        /// client redirect
        /// </summary>
        /// <param name="endResponse"></param>
        void UnauthenticatedRedirect(bool endResponse = false);

        /// <summary>
        /// client redirect after log out
        /// </summary>
        void PostLogoutRedirect();

        /// <summary>
        /// log in the user
        /// </summary>
        void LogIn();

        /// <summary>
        /// log out the user
        /// </summary>
        void LogOut();

        /// <summary>
        /// sets the auth cookie
        /// </summary>
        /// <param name="userName"></param>
        void SetAuthCookie(string userName);
    }

    /// <summary>
    /// Class Base VeldabexAuthenticator implements generic methodes to be called
    /// </summary>
    [ComVisible(true)]
    public abstract class BaseVeldabexAuthenticator
    {
        /// <summary>
        /// log4net reference
        /// </summary>
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private Mandator _mandator;

        /// <summary>
        /// Gets the mandator.
        /// </summary>
        /// <value>The mandator.</value>
        protected Mandator Mandator
        {
            get { return _mandator; }
        }

        /// <summary>
        /// base Constructor
        /// </summary>
        /// <param name="mandator">current mandator</param>
        public BaseVeldabexAuthenticator(Mandator mandator)
        {
            _mandator = mandator;
        }

        /// <summary>
        /// client redirect with reason attribute
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        public void NotAuthorizedRedirect(NotAuthorizedReason? reason = null)
        {
            string parameter = reason != null ? string.Format("?reason={0}", reason.GetHashCode()) : "";
            HttpContext.Current.Response.Redirect("~/Login/NotAuthorized.aspx" + parameter, true);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// OWIN sets the auth cookie
        /// </summary>
        /// <param name="userName">preferred username</param>
        /// <returns></returns>
        protected void OwinSetAuthCookie(string userName)
        {
            // The authentication manager has to sign out before signing in the user.

            var context = HttpContext.Current.GetOwinContext();
            if (context != null)
            {
                IAuthenticationManager authenticationManager = context.Authentication;
                var claims = new List<Claim> { new Claim("preferred_username", userName) };
                const string authType = "Cookies";
                var identity = new ClaimsIdentity(claims, authType);
                authenticationManager.SignOut(authType);
                authenticationManager.SignIn(new AuthenticationProperties()
                {
                    IsPersistent = true,
                    AllowRefresh = true,
                    ExpiresUtc = DateTimeOffset.UtcNow.AddDays(7) // force re-auth if idle for 7 days
                }, identity);

                // Set the current user for the 'current request.' This one causes the current request to be correct.
                HttpContext.Current.User = authenticationManager.AuthenticationResponseGrant.Principal;
            }
        }
    }

    /// <summary>
    /// Authenticator class using forms authentication.
    /// </summary>
    [ComVisible(true)]
    public class FormsVeldabexAuthenticator : BaseVeldabexAuthenticator, IVeldabexAuthenticator
    {
        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="mandator">current mandator</param>
        public FormsVeldabexAuthenticator(Mandator mandator) : base(mandator)
        {
        }

        /// <summary>
        /// Returns the default page appropriate for the current authentication method
        /// </summary>
        /// <returns>url/path of default page</returns>
        public string GetDefaultPageUrl()
        {
            return "~/default.aspx";
        }

        /// <summary>
        /// Invalid Browser Edge page
        /// </summary>
        /// <returns>Calculated Url for error page </returns>
        public string GetInvalidBrowserEdgeUrl()
        {
            string url = InfoLinkHelper.MapPathToRootAbsolute("~Login.aspx", HttpContext.Current.Request.Url, VirtualPathUtility.GetDirectory(HttpContext.Current.Request.Path), Mandator.Id);
            if (!string.IsNullOrWhiteSpace(HttpContext.Current.Request.Params["ReturnUrl"]))
            {
                url = LinkBuilder.AddQueryParam(url, "ReturnUrl", HttpContext.Current.Request.Params["ReturnUrl"]);
            }

            return url;
        }

        /// <summary>
        /// client redirect
        /// </summary>
        /// <param name="endResponse"></param>
        public void UnauthenticatedRedirect(bool endResponse = false)
        {
            FormsAuthentication.RedirectToLoginPage();
            if (endResponse)
            {
                HttpContext.Current.Response.End();
            }
        }

        /// <summary>
        /// client redirect after log out
        /// </summary>
        public void PostLogoutRedirect()
        {
            string redirectUrl = Mandator.LogoutRedirectLink;
            if (string.IsNullOrEmpty(redirectUrl))
            {
                redirectUrl = InfoLinkHelper.MapPathToRootAbsolute(string.Format("~/login/login.aspx?mandator_id={0}", Mandator.Id), HttpContext.Current.Request.Url, VirtualPathUtility.GetDirectory(HttpContext.Current.Request.Path), Mandator.Id);
            }

            HttpContext.Current.Response.Redirect(redirectUrl, false);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// log in the user
        /// </summary>
        public void LogIn()
        {
            string redirectUrl = InfoLinkHelper.MapPathToRootAbsolute(string.Format("~/login/login.aspx?mandator_id={0}", Mandator.Id), HttpContext.Current.Request.Url, VirtualPathUtility.GetDirectory(HttpContext.Current.Request.Path), Mandator.Id);
            redirectUrl = LinkBuilder.AddQueryParam(redirectUrl, "ReturnUrl", HttpContext.Current.Request.Url.OriginalString);
            if (!string.IsNullOrWhiteSpace(HttpContext.Current.Request.Url.Query))
            {
                redirectUrl = redirectUrl + "&" + HttpContext.Current.Request.Url.Query;
            }

            HttpContext.Current.Response.Redirect(redirectUrl, true);
        }

        /// <summary>
        /// log out the user
        /// </summary>
        public void LogOut()
        {
            FormsAuthentication.SignOut();

            HttpContext.Current.Request.Cookies.Clear();
            HttpContext.Current.Session.Abandon();
            PostLogoutRedirect();
        }

        /// <summary>
        /// sets the auth cookie
        /// </summary>
        /// <param name="userName"></param>
        public void SetAuthCookie(string userName)
        {
            FormsAuthentication.SetAuthCookie(userName, false);
        }
    }

    /// <summary>
    /// class to use azure as authenticator
    /// </summary>
    [ComVisible(true)]
    public class AzureVeldabexAuthenticator : BaseVeldabexAuthenticator, IVeldabexAuthenticator
    {
        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="mandator">current mandator</param>
        public AzureVeldabexAuthenticator(Mandator mandator) : base(mandator)
        {
        }

        /// <summary>
        /// Returns the default page appropriate for the current authentication method
        /// Uses VeldabexSettings.Authentications.RedirectUri and returns the absolute URL (not path)
        /// </summary>
        /// <returns>url of default page</returns>
        public string GetDefaultPageUrl()
        {
            var settings = new VeldabexSettings(Mandator.GetSetting);
            return settings.Authentications.RedirectUri;
        }

        /// <summary>
        /// client redirect
        /// </summary>
        /// <param name="endResponse"></param>
        public void UnauthenticatedRedirect(bool endResponse = false)
        {
            string url = LinkBuilder.AddQueryParam(GetDefaultPageUrl(), UrlParams.MandatorId, Mandator.Id);
            HttpContext.Current.Response.Redirect(url, endResponse);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// handle Invalid Browser Edge
        /// </summary>
        /// <returns>calculated url</returns>		
        public string GetInvalidBrowserEdgeUrl()
        {
            return InfoLinkHelper.MapPathToRootAbsolute(GetDefaultPageUrl(), HttpContext.Current.Request.Url, HttpRuntime.AppDomainAppVirtualPath, Mandator.Id);
        }

        /// <summary>
        /// client redirect after log out
        /// </summary>
        public void PostLogoutRedirect()
        {
            if (string.IsNullOrEmpty(Mandator.LogoutRedirectLink))
            {
                UnauthenticatedRedirect();
                return;
            }

            HttpContext.Current.Response.Redirect(Mandator.LogoutRedirectLink, false);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Log in
        /// </summary>
        public void LogIn()
        {
            string redirectUrl = LinkBuilder.AddQueryParam(GetDefaultPageUrl(), UrlParams.MandatorId, Mandator.Id);
            HttpContext.Current.GetOwinContext().Authentication.Challenge(new AuthenticationProperties() { RedirectUri = redirectUrl }, Mandator.Name, "Cookies");
        }

        /// <summary>
        /// Log out
        /// </summary>
        public void LogOut()
        {
            HttpContext.Current.GetOwinContext().Authentication.SignOut(Mandator.Name, "Cookies");
            PostLogoutRedirect();
        }

        /// <summary>
        /// sets the auth cookie
        /// </summary>
        /// <param name="userName"></param>
        public void SetAuthCookie(string userName)
        {
            OwinSetAuthCookie(userName);
        }
    }

    /// <summary>
    /// class to use the federated authenticator of ADFS
    /// </summary>
    [ComVisible(true)]
    public class FederatedVeldabexAuthenticator : BaseVeldabexAuthenticator, IVeldabexAuthenticator
    {
        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="mandator">current mandator</param>
        public FederatedVeldabexAuthenticator(Mandator mandator) : base(mandator)
        {
        }

        /// <summary>
        /// Returns the default page appropriate for the current authentication method
        /// Uses VeldabexSettings.Authentications.Wtrealm
        /// </summary>
        /// <returns>url of default page</returns>
        public string GetDefaultPageUrl()
        {
            var settings = new VeldabexSettings(Mandator.GetSetting);
            return settings.Authentications.Wtrealm;
        }

        /// <summary>
        /// client redirect
        /// </summary>
        /// <param name="endResponse"></param>
        public void UnauthenticatedRedirect(bool endResponse = false)
        {
            string redirectUrl = LinkBuilder.AddQueryParam(GetDefaultPageUrl(), UrlParams.MandatorId, Mandator.Id);
            HttpContext.Current.Response.Redirect(redirectUrl, endResponse);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// handle Invalid Browser Edge
        /// </summary>
        /// <returns>calculated url</returns>		
        public string GetInvalidBrowserEdgeUrl()
        {
            return InfoLinkHelper.MapPathToRootAbsolute(GetDefaultPageUrl(), HttpContext.Current.Request.Url, HttpRuntime.AppDomainAppVirtualPath, Mandator.Id);
        }

        /// <summary>
        /// client redirect after log out
        /// </summary>
        public void PostLogoutRedirect()
        {
            if (string.IsNullOrEmpty(Mandator.LogoutRedirectLink))
            {
                UnauthenticatedRedirect();
                return;
            }

            HttpContext.Current.Response.Redirect(Mandator.LogoutRedirectLink, false);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Log in
        /// </summary>
        public void LogIn()
        {
            string redirectUrl = LinkBuilder.AddQueryParam(GetDefaultPageUrl(), UrlParams.MandatorId, Mandator.Id);
            HttpContext.Current.GetOwinContext().Authentication.Challenge(new AuthenticationProperties() { RedirectUri = redirectUrl }, Mandator.Name, "Cookies");
        }

        /// <summary>
        /// Log out
        /// </summary>
        public void LogOut()
        {
            HttpContext.Current.GetOwinContext().Authentication.SignOut(Mandator.Name, "Cookies");
            PostLogoutRedirect();
        }

        /// <summary>
        /// sets the auth cookie
        /// </summary>
        /// <param name="userName"></param>
        public void SetAuthCookie(string userName)
        {
            OwinSetAuthCookie(userName);
        }
    }

    /// <summary>
    /// class to use the authorization code flow as authenticator
    /// </summary>
    [ComVisible(true)]
    public class CodeFlowVeldabexAuthenticator : BaseVeldabexAuthenticator, IVeldabexAuthenticator
    {
        /// <summary>
        /// log4net reference
        /// </summary>
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// cookie that keeps the state of the request for the code, to be checked when the code comes back
        /// </summary>
        private const string StateCookieName = "CodeFlowState";

        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="mandator">current mandator</param>
        public CodeFlowVeldabexAuthenticator(Mandator mandator) : base(mandator)
        {
        }

        /// <summary>
        /// Returns the default page appropriate for the current authentication method
        /// Uses VeldabexSettings.Authentications.RedirectUri and returns the absolute URL (not path)
        /// </summary>
        /// <returns>url of default page</returns>
        public string GetDefaultPageUrl()
        {
            var settings = new VeldabexSettings(Mandator.GetSetting);
            return settings.Authentications.RedirectUri;
        }

        /// <summary>
        /// handle Invalid Browser Edge
        /// </summary>
        /// <returns>calculated url</returns>		
        public string GetInvalidBrowserEdgeUrl()
        {
            return InfoLinkHelper.MapPathToRootAbsolute(GetDefaultPageUrl(), HttpContext.Current.Request.Url, HttpRuntime.AppDomainAppVirtualPath, Mandator.Id);
        }

        /// <summary>
        /// client redirect after log out
        /// </summary>
        public void PostLogoutRedirect()
        {
            if (string.IsNullOrEmpty(Mandator.LogoutRedirectLink))
            {
                UnauthenticatedRedirect();
                return;
            }

            HttpContext.Current.Response.Redirect(Mandator.LogoutRedirectLink, false);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// client redirect
        /// </summary>
        /// <param name="endResponse"></param>
        public void UnauthenticatedRedirect(bool endResponse = false)
        {
            string redirectUrl = GetDefaultPageUrl();
            if (!redirectUrl.Contains(UrlParams.MandatorId + "="))
            {
                redirectUrl = LinkBuilder.AddQueryParam(redirectUrl, UrlParams.MandatorId, Mandator.Id);
            }

            HttpContext.Current.Response.Redirect(redirectUrl, endResponse);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Log in
        /// </summary>
        public void LogIn()
        {
            string code = HttpContext.Current.Request.Form["code"];

            if (!AuthorizationCodeFlow(code))
            {
                NotAuthorizedRedirect(NotAuthorizedReason.CodeFlowAuthenticationError);
            }
        }

        private bool AuthorizationCodeFlow(string code)
        {
            var settings = new VeldabexSettings(Mandator.GetSetting).Authentications;
            HttpCookie stateCookie = HttpContext.Current.Request.Cookies[StateCookieName];

            if (string.IsNullOrEmpty(code))
            {
                // a random state, kept in a cookie of this browser: the code is taken only with the same state
                var stateBytes = new byte[16];
                using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    random.GetBytes(stateBytes);
                }
                string state = HttpServerUtility.UrlTokenEncode(stateBytes);
                HttpContext.Current.Response.Cookies.Add(new HttpCookie(StateCookieName, state) { HttpOnly = true });

                // (AAD) v2.0 authorization request in form_post
                var requestUrl = string.Format("{0}?client_id={1}&response_type=code&scope=openid&response_mode=form_post&state={3}&redirect_uri={2}",
                    settings.AuthorizationEndpoint, settings.ClientId, settings.RedirectUri, state);
                log.DebugFormat("request for the code = {0}", requestUrl);
                HttpContext.Current.Response.Redirect(requestUrl, true);
            }
            else if (stateCookie != null && stateCookie.Value == HttpContext.Current.Request.Form["state"])
            {
                try
                {
                    log.Debug("code in form_post received");

                    using (var client = new System.Net.Http.HttpClient())
                    {
                        var data = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            { "client_id", settings.ClientId },
                            { "client_secret", settings.ClientSecret },
                            { "grant_type", "authorization_code" },
                            { "code", code },
                            { "scope", "openid profile" },
                            { "redirect_uri", settings.RedirectUri }
                        });

                        data.Headers.Clear();
                        data.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                        var response = client.PostAsync(settings.TokenEndpoint, data).Result;

                        log.DebugFormat("response.StatusCode = {0}", response.StatusCode);

                        var jsonResponse = response.Content.ReadAsStringAsync().Result;

                        log.DebugFormat("response.Content length = {0}", jsonResponse.Length);

                        var jsonObject = JObject.Parse(jsonResponse);

                        // Extract the token from the Json object
                        JToken token = ""; // default value
                        jsonObject.TryGetValue("id_token", out token);
                        log.Debug("idToken received");

                        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();

                        var jwtToken = handler.ReadJwtToken(token.ToString());

                        foreach (var claim in jwtToken.Claims)
                        {
                            log.DebugFormat("Type = {0}, Value = {1}", claim.Type, claim.Value);
                        }

                        var claims = new List<Claim>();
                        claims.AddRange(jwtToken.Claims);
                        claims.Add(new Claim("id_token", token.ToString()));
                        claims.Add(new Claim(UrlParams.MandatorId, Mandator.Id.ToString())); // claim for restoring correct mandator
                        var identity2 = new ClaimsIdentity(claims, "Cookies");
                        IOwinContext owinContext = HttpContext.Current.GetOwinContext();
                        owinContext.Authentication.SignIn(
                            new AuthenticationProperties() { IsPersistent = true },
                            identity2);
                    }

                    HttpContext.Current.Response.Redirect(settings.RedirectUri, false);
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    NotAuthorizedRedirect(NotAuthorizedReason.CodeFlowAuthenticationError);
                }
            }

            return false;
        }

        /// <summary>
        /// Log out
        /// </summary>
        public void LogOut()
        {
            HttpContext.Current.GetOwinContext().Authentication.SignOut(HttpContext.Current.User.Identity.AuthenticationType);
            PostLogoutRedirect();
        }

        /// <summary>
        /// sets the auth cookie
        /// </summary>
        /// <param name="userName"></param>
        public void SetAuthCookie(string userName)
        {
            OwinSetAuthCookie(userName);
        }
    }
}
