/*
 * Reads general application settings: the language id for the authentication page and, through a
 * nested reader, client browser requirements.
 */
using System;
using WELRODOR.Utils;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class GeneralSettings : ConfigurationReader
    {
        public GeneralSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        public ClientRequirementSettings ClientRequirements
        {
            get { return new ClientRequirementSettings(_settingReader); }
        }

        /// <summary>
        /// The one-argument GetInt overload yields int?, so an unset id can stay null.
        /// </summary>
        public Int32? AuthPageLanguageId => CommonHelper.GetInt(_settingReader("General.AuthPageLanguageId"));
    }
    [ComVisible(true)]
    public class ClientRequirementSettings : ConfigurationReader
    {
        public ClientRequirementSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>
        /// Browser redirection is on unless the key says otherwise.
        /// </summary>
        public bool DoRedirectToSupportedBrowser => CommonHelper.GetBool(_settingReader("General.ClientRequirement.DoRedirectToSupportedBrowser"), true);
    }
}
