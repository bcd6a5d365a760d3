using Veldabex.BizObjects;
using Veldabex.Core;
using Veldabex.Core.Enums;
using log4net;
using System;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;

namespace Veldabex.BizObjects
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public static class Authentication
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Authentication));

        /// <summary>
        /// Pairs an authentication state with the mandator it applies to; the mandator falls back
        /// to the default mandator whenever no usable one is given.
        /// </summary>
        public class AuthenticationResult
        {
            public AuthenticationResult(AuthenticateStates state)
            {
                this.State = state;
                // The default is kept in _default so the second constructor can fall back to it
                // when a lookup by id yields null.
                _default = Veldabex.BizObjects.BOMandator.DefaultMandator;
                this.Mandator = _default;
            }

            public AuthenticationResult(AuthenticateStates state, Guid mandatorId)
                : this(state)
            {
                // Guid.Empty means "no mandator", so the default set by the chained constructor is
                // kept and no lookup is done.
                if (mandatorId != Guid.Empty)
                {
                    this.Mandator = Veldabex.BizObjects.BOMandator.GetMandator(mandatorId);
                    if (this.Mandator == null)
                        this.Mandator = _default;
                }
            }

            public AuthenticateStates State { get; set; }
            public Mandator Mandator { get; set; }
            private Mandator _default;
        }

        public static AuthenticationResult AuthenticateMobileUser(string mandatorName, string userName, string password)
        {
            // The blocked, missing and resigned checks run first; any state other than OK is
            // returned unchanged before the mobile or password checks.
            AuthenticationResult authenticationResult = Authentication.UserValidityCheck(mandatorName, userName);
            try
            {
                Guid id = BOMandator.MandantId(mandatorName);
                if (authenticationResult.State != AuthenticateStates.OK)
                    return authenticationResult;
                // The checks after this run in a fixed order and the first match wins: mobile
                // access disabled, wrong password, forced change, expiry, then the current
                // password policy. A user with a wrong password therefore never sees an expiry
                // state.
                if (!BOMandator.GetMandator(id).MobileAppAccessAllowed)
                    authenticationResult.State = AuthenticateStates.NOT_CONFIGURED;
                else if (BOUser.DoesUserPasswordMatch(id, userName, password))
                {
                    if (Authentication.DoesUserHaveToChangePassword(authenticationResult.Mandator, userName))
                        authenticationResult.State = AuthenticateStates.PASSWORD_MUST_BE_CHANGED;
                    else if (BOUser.PasswordExpired(authenticationResult.Mandator, userName, new DateTime?()))
                        authenticationResult.State = AuthenticateStates.PASSWORD_EXPIRED;
                    else if (!Authentication.IsPasswordStillValid(authenticationResult.Mandator, password))
                        authenticationResult.State = AuthenticateStates.PASSWORD_NO_LONGER_VALID;
                    else
                        authenticationResult.State = AuthenticateStates.OK;
                }
                else
                    authenticationResult.State = AuthenticateStates.USER_NOT_AUTHENTICATED;
            }
            catch (Exception ex)
            {
                Authentication.log.Error("Authentication problem", ex);
                authenticationResult.State = AuthenticateStates.APPLICATION_ERROR;
            }
            return authenticationResult;
        }

        public static AuthenticationResult AuthenticateUserIdentity(IIdentity identity, out AppUser user)
        {
            // Starts as APPLICATION_ERROR so that any exception below leaves that state. In that
            // case user is null or holds the partly resolved AppUser.
            AuthenticationResult authenticationResult = new AuthenticationResult(AuthenticateStates.APPLICATION_ERROR);
            user = null;
            try
            {
                string mandatorName = Authentication.GetLogonNameFromIdentity(identity);
                user = new AppUser(mandatorName, identity.AuthenticationType, new BOUser.UserType?());
                authenticationResult = Authentication.UserValidityCheck(user.Mandator.Name, user.UserName);
            }
            catch (Exception ex)
            {
                Authentication.log.Error("User identity authentication problem", ex);
            }
            return authenticationResult;
        }

        public static string GetLogonNameFromIdentity(IIdentity identity)
        {
            string logonName = identity.Name;

            log.DebugFormat("AuthenticationType {0}", identity.AuthenticationType);
            log.DebugFormat("FullLogonName {0}", identity.Name);

            // Only Forms identities skip claim inspection; every other authentication type goes
            // through the claims path and must be a ClaimsIdentity.
            if (!identity.AuthenticationType.Equals("Forms", StringComparison.OrdinalIgnoreCase))
            {
                string strLogname = identity.Name;

                try
                {
                    var authentication = HttpContext.Current.GetOwinContext().Authentication;
                    var claimsIdentity = identity as ClaimsIdentity;
                    var win = claimsIdentity.FindFirst("http://schemas.microsoft.com/ws/2008/06/identity/claims/windowsaccountname");
                    var ppid = claimsIdentity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/privatepersonalidentifier");
                    var pun = claimsIdentity.FindFirst("preferred_username");
                    var upn = claimsIdentity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn");
                    var unique_name = claimsIdentity.FindFirst("unique_name");
                    var mandatorId = claimsIdentity.FindFirst(UrlParams.MandatorId);

                    log.DebugFormat("WindowsAccountName {0}", win != null ? win.Value : "");
                    log.DebugFormat("ppid {0}", ppid != null ? ppid.Value : "");
                    log.DebugFormat("pun {0}", pun != null ? pun.Value : "");
                    log.DebugFormat("upn {0}", upn != null ? upn.Value : "");
                    log.DebugFormat("unique_name {0}", unique_name != null ? unique_name.Value : "");
                    log.DebugFormat("mandator_id {0}", mandatorId != null ? mandatorId.Value : "");

                    // Priority order: Windows account name, private personal identifier,
                    // preferred_username, UPN, then unique_name. If none has a value,
                    // identity.Name is kept.
                    if (win != null && !string.IsNullOrEmpty(win.Value))
                    {
                        //Windows shib SSO
                        strLogname = win.Value;
                    }
                    else if (ppid != null && !string.IsNullOrEmpty(ppid.Value))
                    {
                        strLogname = ppid.Value;
                    }
                    else if (pun != null && !string.IsNullOrEmpty(pun.Value))
                    {
                        strLogname = pun.Value;
                    }
                    else if (upn != null && !string.IsNullOrEmpty(upn.Value))
                    {
                        //ADFS federation
                        strLogname = upn.Value;
                    }
                    else if (unique_name != null && !string.IsNullOrEmpty(unique_name.Value))
                    {
                        //OIDC authentication
                        strLogname = unique_name.Value;
                    }

                    // A missing name becomes "<default mandator>\Anonymous" so that the split and
                    // lookups below always get a string.
                    if (strLogname == null)
                        strLogname = BOMandator.DefaultMandator.DefaultMandator + @"\Anonymous";

                    // Writes the chosen name into the identity-provider and name-identifier claims
                    // when they are missing, so later code reading those claims sees the same
                    // logon name. This changes the identity object that was passed in.
                    if (claimsIdentity.FindFirst("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider") == null)
                    {
                        Claim claim = new Claim("http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider", strLogname);
                        claimsIdentity.AddClaim(claim);
                    }

                    if (claimsIdentity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier") == null)
                    {
                        Claim claim = new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", strLogname);
                        claimsIdentity.AddClaim(claim);
                    }

                    // A mandator-id claim that holds a non-empty Guid of a known mandator adds
                    // that mandator's name in front. For example, "jdoe" becomes "Sales\jdoe", and
                    // the domain check below then keeps it as is.
                    if (mandatorId != null && !string.IsNullOrEmpty(mandatorId.Value))
                    {
                        string mandator_id = mandatorId.Value.ToString();
                        if (mandator_id != Guid.Empty.ToString())
                        {
                            var mandator = BOMandator.GetMandator(new Guid(mandatorId.Value));

                            if (mandator != null)
                            {
                                strLogname = string.Format("{0}\\{1}", mandator.Name, strLogname);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The log message only labels the failure by authentication type. The
                    // exception is always rethrown to the caller.
                    if (identity.AuthenticationType.Equals("Federation", StringComparison.OrdinalIgnoreCase))
                    {
                        log.Error("Error during Federation authentication.", ex);
                    }
                    else if (identity.AuthenticationType.Equals("Cookies", StringComparison.OrdinalIgnoreCase))
                    {
                        log.Error("Error during OIDC authentication.", ex);
                    }
                    else
                    {
                        log.Error("Error during unknown SSO authentication.", ex);
                    }

                    throw;
                }

                // args[0] is the part before the first backslash, or the whole name if there is
                // none. args[1] is the user part, and anything after a second backslash is
                // dropped.
                string[] args = strLogname.Split('\\');

                if (args.GetLength(0) >= 2)
                {
                    logonName = args[1];
                }
                else
                {
                    logonName = strLogname;
                }

                // Get mandator id
                Guid mandatorId1 = BOMandator.MandantId(args[0]);

                if (mandatorId1 != Guid.Empty)
                {
                    logonName = strLogname;
                }

				// SelectMandatorFromDomain enabled
				// Get mandator by host name
                else if (BOMandator.DefaultMandator.SelectMandatorFromDomain)
                {
                    var mandator = BOMandator.GetMandatorFromHost(args[0]);

                    if (mandator != null)
                    {
                        logonName = mandator.Name + @"\" + logonName;
                    }
                    else
                    {
                        logonName = BOMandator.DefaultMandator.DefaultMandator + @"\" + logonName;
                    }
                }
                else
                {
                    // Without domain mapping, the mandator is chosen from the first letter of the
                    // user name through the numbered configuration entries.
                    logonName = GetMandantFromLoginName(logonName) + @"\" + logonName;
                }
            }
            else
            {
                logonName = identity.Name;

                if (logonName.IndexOf(@"\") < 0)
                {
                    logonName = GetMandantFromLoginName(logonName) + @"\" + logonName;
                }
            }

            log.DebugFormat("logonName {0}", logonName);

            return logonName;
        }

        /// <summary>
        /// Finds a mandator name for a logon from numbered config pairs (UserFirstLetters prefix +
        /// n, UserOrganisationname prefix + n) for n = 0, 1, …, stopping at the first missing
        /// letters key. A null, empty or whitespace name, or no match, gives the default mandator's
        /// name.
        /// </summary>
        private static string GetMandantFromLoginName(string loginName)
        {
            if (loginName == null)
                return BOMandator.DefaultMandator.DefaultMandator;
            loginName = loginName.ToLower().Trim();
            if (loginName.Equals(string.Empty))
                return BOMandator.DefaultMandator.DefaultMandator;
            int num = 0;
            string str;
            // Example: letters entry 0 = "abc" with organisation entry 0 = "North", and login
            // "Bob". The check "b" in "abc" passes, so the method returns North's stored name if
            // North resolves to a mandator id. Otherwise it moves on to entry 1.
            while ((str = ConfigAccessor.GetValue(string.Format("{0}{1}", ConfigAccessor.UserFirstLetters, num), null)) != null)
            {
                str = str.Trim().ToLower();
                // An empty letters value is skipped, not treated as a stop, so later numbered
                // entries are still read.
                if (!str.Equals(string.Empty) && str.IndexOf(loginName[0]) >= 0)
                {
                    string strMandatorName = ConfigAccessor.GetValue(string.Format("{0}{1}", ConfigAccessor.UserOrganisationname, num), null);
                    if (strMandatorName != null && !strMandatorName.Equals(string.Empty))
                    {
                        Guid mandatorId = BOMandator.MandantId(strMandatorName);
                        if (!mandatorId.Equals(Guid.Empty))
                            return BOMandator.MandantName(mandatorId);
                    }
                }
                ++num;
            }
            return BOMandator.DefaultMandator.DefaultMandator;
        }

        /// <summary>
        /// Resolves the mandator by name and turns the user's blocked or expiry code into a state.
        /// Exceptions are logged and reported as APPLICATION_ERROR, so the method does not throw.
        /// </summary>
        private static AuthenticationResult UserValidityCheck(string mandatorName, string userName)
        {
            AuthenticationResult authenticationResult = new AuthenticationResult(AuthenticateStates.APPLICATION_ERROR);
            int num = 0;
            try
            {
                Guid mandatorId = BOMandator.MandantId(mandatorName);
                // The Mandator is set from the lookup even when the id is Guid.Empty, which
                // replaces the default assigned by the constructor.
                authenticationResult.Mandator = BOMandator.GetMandator(mandatorId);
                if (mandatorId == Guid.Empty)
                {
                    authenticationResult.State = AuthenticateStates.UNKNOWN_MANDATOR;
                }
                else
                {
                    if ((num = BOUser.IsUserBlockedOrAccountExpired(mandatorId, userName)) != 0)
                    {
                        // USER_NOT_AUTHENTICATED stays as the result for any non-zero code other
                        // than 1 (blocked), 2 (not existing) or 3 (resigned).
                        authenticationResult.State = AuthenticateStates.USER_NOT_AUTHENTICATED;
                        switch (num)
                        {
                            case 1:
                                authenticationResult.State = AuthenticateStates.USER_BLOCKED;
                                break;
                            case 2:
                                authenticationResult.State = AuthenticateStates.USER_NOT_EXISTS;
                                break;
                            case 3:
                                authenticationResult.State = AuthenticateStates.USER_RESIGNED;
                                break;
                        }
                    }
                    else
                        authenticationResult.State = AuthenticateStates.OK;
                }
            }
            catch (Exception ex)
            {
                Authentication.log.Error("Authentication- user check problem", ex);
                authenticationResult.State = AuthenticateStates.APPLICATION_ERROR;
            }
            return authenticationResult;
        }

        private static bool DoesUserHaveToChangePassword(Mandator mandator, string userName)
        {
            // A forced change applies only when password expiry is enabled (PasswordExpiryDays not
            // 0) and no password-change date has been recorded for the user.
            return mandator.PasswordExpiryDays != 0 && !BOUser.GetUserPasswordChanged(mandator.Id, userName).HasValue;
        }

        private static bool IsPasswordStillValid(Mandator mandator, string password)
        {
            return new Veldabex.BizObjects.User.PasswordChecker(new Veldabex.BizObjects.User.PasswordSettings(mandator.PasswordMinimumLength, 0, mandator.PasswordRequiredChars)).CheckPassword(password, null) == Veldabex.Core.Enums.PasswordCheck.PASSWORD_ACCEPTED;
        }

        /// <summary>
        /// Maps a state to a localized message through the given resource lookup (language id,
        /// key). OK, the password states, USER_RESIGNED and any other unlisted state return an
        /// empty string.
        /// </summary>
        public static string AuthenticateStateText(Veldabex.Core.Enums.AuthenticateStates authenticateState, int languageId, Func<int, string, string> resource)
        {
            switch (authenticateState)
            {
                case Veldabex.Core.Enums.AuthenticateStates.APPLICATION_ERROR:
                    return resource(languageId, "Services.MobileContent.ResultMessage.ApplicationError");
                case Veldabex.Core.Enums.AuthenticateStates.NO_PERMISSION:
                    return resource(languageId, "Services.MobileContent.ResultMessage.NoPermission");
                case Veldabex.Core.Enums.AuthenticateStates.UNKNOWN_MANDATOR:
                    return resource(languageId, "Services.MobileContent.ResultMessage.MandatorNotFound");
                case Veldabex.Core.Enums.AuthenticateStates.USER_BLOCKED:
                    return resource(languageId, "Services.MobileContent.ResultMessage.UserBlocked");
                case Veldabex.Core.Enums.AuthenticateStates.USER_NOT_AUTHENTICATED:
                    return resource(languageId, "Services.MobileContent.ResultMessage.NotAuthenticated");
                case Veldabex.Core.Enums.AuthenticateStates.USER_NOT_EXISTS:
                    return resource(languageId, "Services.MobileContent.ResultMessage.UserNotFound");
                case Veldabex.Core.Enums.AuthenticateStates.NOT_CONFIGURED:
                    return resource(languageId, "Services.MobileContent.ResultMessage.NotConfigured");
                default:
                    return string.Empty;
            }
        }
    }
}
