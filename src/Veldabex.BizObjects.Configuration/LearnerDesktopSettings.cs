/*
 * Learner-desktop settings: nested UI settings, booking rules resolved per item type with an All
 * fallback, and optional timing values.
 */
using System;
using WELRODOR.Utils;
using Veldabex.Core.Enums;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class LearnerDesktopSettings : ConfigurationReader
    {
        public LearnerDesktopSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        public UISettings UI
        {
            get { return new UISettings(_settingReader); }
        }

        /// <summary>
        /// For item type X, tries "LearnerDesktop.Booking.AllowAlternativeManagerWhenBooking.X",
        /// then the ".All" key, and otherwise returns false.
        /// </summary>
        public bool AllowAlternativeManagerWhenBooking(ItemType itemType)
        {
            var fallbackSetting = new DynamicConfigurationValue()
            {
                Key = "LearnerDesktop.Booking.AllowAlternativeManagerWhenBooking.{0}",
                Placeholders = new object[] { ItemType.All }
            };

            var specificSetting = new DynamicConfigurationValue
            {
                Key = "LearnerDesktop.Booking.AllowAlternativeManagerWhenBooking.{0}",
                Placeholders = new object[] { itemType.ToString() }
            };

            return new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = specificSetting,
                FallbackValue = fallbackSetting,
                DefaultValue = false
            }.Value;
        }

        /// <summary>
        /// Nullable result, so callers can tell an unset value from a configured number.
        /// </summary>
        public int? RatingAvailabilityWeeks => CommonHelper.GetInt(_settingReader("LearnerDesktop.RatingAvailabilityWeeks"));

        /// <summary>
        /// Loading Indicator Wait Time in Seconds
        /// </summary>
        public int? LoadingIndicatorWaitTimeSeconds => CommonHelper.GetInt(_settingReader("LearnerDesktop.LoadingIndicatorWaitTimeSeconds"));
    }
}
