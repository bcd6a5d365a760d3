/*
 * Reads visibility flags for learner-profile tabs, with one reader instance bound to one tab.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class LearnerProfileSettings : ConfigurationReader
    {
        /// <summary>
        /// The tab whose key Visible reads; it is fixed for the life of the instance.
        /// </summary>
        private Tabs _tab;

        internal LearnerProfileSettings(Tabs tab, Func<String, String> settingReader) : base(settingReader)
        {
            _tab = tab;
        }

        /// <summary>
        /// Returns a sibling reader for another tab that shares the same delegate; this instance is
        /// left unchanged.
        /// </summary>
        public LearnerProfileSettings ItemTypeTabs(Tabs tab)
        {
            return new LearnerProfileSettings(tab, _settingReader);
        }

        public enum Tabs
        {
            All,
            UserProfile,
            EditProfile,
            MySettings,
            AdditionalInformation
        }

        /// <summary>
        /// For tab MySettings, the key is
        /// "LearnerDesktop.UI.LearnerProfile.Tabs.MySettings.Visible". A missing or non-boolean
        /// value leaves the tab visible.
        /// </summary>
        public bool Visible
        {
            get
            {
                string key = string.Format("LearnerDesktop.UI.LearnerProfile.Tabs.{0}.Visible", _tab.ToString());
                bool value;
                if (!bool.TryParse(_settingReader(key), out value))
                {
                    value = true;
                }
                return value;
            }
        }
    }
}
