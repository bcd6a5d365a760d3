/*
 * Exposes single sign-on and OAuth settings, mostly as raw strings passed through from the
 * delegate unchanged, so a missing key yields whatever the delegate returns.
 */
using System;
using WELRODOR.Utils;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class AuthenticationSettings : ConfigurationReader
    {
        public AuthenticationSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        public bool DoUpdateUserProfileFromSSO => CommonHelper.GetBool(_settingReader("DoUpdateUserProfileFromSSO"), false);

        public String Wtrealm => _settingReader("ida:Wtrealm");

        public String FedMetadataURI => _settingReader("ida:FedMetadataURI");

        public String ClientId => _settingReader("ClientId");

        public string Tenant => _settingReader("Tenant");

        /// <summary>
        /// When "Authority" is null, the built-in template is used. Either template gets Tenant in
        /// place of {0}, so tenant "t1" gives a URL containing "/t1/v2.0". A null Tenant formats as
        /// an empty string.
        /// </summary>
        public string Authority => string.Format(CultureInfo.InvariantCulture, _settingReader("Authority") ?? "https://login.microsoftonline.com/{0}/v2.0", Tenant);

        public string RedirectUri => _settingReader("redirectUri");
        public string ClientSecret => _settingReader("ClientSecret");
        public string AuthorizationEndpoint => _settingReader("AuthorizationEndpoint");
        public string TokenEndpoint => _settingReader("TokenEndpoint");
    }
}
