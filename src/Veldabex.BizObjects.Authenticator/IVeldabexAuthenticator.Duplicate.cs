using System.Runtime.InteropServices;
using Veldabex.BLL;
using Veldabex.Configuration;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authenticator
{
    /// <summary>
    /// Veldabex authenticator abstraction.
    /// IVeldabexAuthenticator is an abstraction of Veldabex Authenticator logic
    /// </summary>
    [ComVisible(true)]
    public interface IVeldabexAuthenticator
    {
        /// <summary>
        /// Redirects the user to a page in the administrative tool.
        /// The target page varies depending on if Veldabex authenticator is configured for authenticating employees or targetgroup members.
        /// </summary>
        /// <param name="endResponse">See: HttpResponse.Redirect()</param>
        /// <remarks>
        /// If redirecting members, the user is redirected to the </MemberHomePath/> of the website's mandator
        /// If redirecting administrators, the user is redirected to the </AdministratorHomePath/> in the <Global/> section of the configuration.
        /// </remarks>
        void UnauthenticatedRedirect(bool endResponse = false);

        /// <summary>
        /// Gets the URL that links to the "browser-settings-info-page".
        /// </summary>
        /// <remarks>
        /// Calls <see cref="View.VeldabexView.RedirectToBrowserInfoPage(string)"/> and if today is 20 Dec. 2016 than the URL is rewritten with a proper warning message
        /// </remarks>
        string GetInvalidBrowserEdgeUrl();

        /// <summary>
        /// Get the URL to the default start page for users
        /// </summary>
        /// <returns></returns>
        string GetDefaultPageUrl();

        /// <summary>
        /// Redirecting to Azure Logout with defined postLogoutRedirectUri
        /// </summary>
        void PostLogoutRedirect();

        /// <summary>
        /// put steps in here to happen on every login (including basic sanity checks for license and client ip address)
        /// </summary>
        void LogIn();


        /// <summary>
        /// Logs off the current Authenticator instance.
        /// </summary>
        void LogOut();

        /// <summary>
        /// Redirects the user to a blank page.
        /// </summary>
        /// <param name="reason">Specify a reason to report it to the logging.</param>
        /// <remarks>This is only for unauthorized member requests</remarks>
        void NotAuthorizedRedirect(NotAuthorizedReason? reason = null);

        /// <summary>
        /// Sets the authentication cookie and sets it to expire after using Sliding Session technique
        /// </summary>
        /// <param name="userName"></param>
        void SetAuthCookie(string userName);
    }

}
