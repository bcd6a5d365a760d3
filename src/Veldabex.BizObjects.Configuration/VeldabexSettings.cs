/*
 * Root of the settings tree and the only reader here with a public constructor. It takes the
 * key-to-value delegate, and each property returns a new group reader over it, so every setting in
 * the tree is read through that single delegate.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>all settings readers of a mandator over one setting reader (e.g. Mandator.GetSetting)</summary>
    [ComVisible(true)]
    public class VeldabexSettings : ConfigurationReader
    {
        public VeldabexSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        public AdminToolSettings AdminTool => new AdminToolSettings(_settingReader);
        public AuthenticationSettings Authentications => new AuthenticationSettings(_settingReader);
        public FeaturesSettings Features => new FeaturesSettings(_settingReader);
        public GeneralSettings General => new GeneralSettings(_settingReader);
        public JobsSettings Jobs => new JobsSettings(_settingReader);
        public LearnerDesktopSettings LearnerDesktop => new LearnerDesktopSettings(_settingReader);
        /// <summary>
        /// LearnerProfile is the only group here built with an extra argument,
        /// LearnerProfileSettings.Tabs.All, passed before the delegate.
        /// </summary>
        public LearnerProfileSettings LearnerProfile => new LearnerProfileSettings(LearnerProfileSettings.Tabs.All, _settingReader);
    }
}
