/*
 * Settings for scheduled jobs, grouped into log and user data deletion and qualification
 * notifications, each built fresh from the shared delegate.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class JobsSettings : ConfigurationReader
    {
        internal JobsSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        public LogDataDeletionSettings DataDeletion
        {
            get { return new LogDataDeletionSettings(_settingReader); }
        }

        public QualificationNotificationSettings QualificationNotifications
        {
            get { return new QualificationNotificationSettings(_settingReader); }
        }
    }

    [ComVisible(true)]
    public class LogDataDeletionSettings : ConfigurationReader
    {
        internal LogDataDeletionSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>
        /// All is the member whose name forms the shared fallback key for every log type.
        /// </summary>
        public enum LogDataEnum
        {
            All = 0,
            Login,
            ActionLog,
            SystemLog
        }

        /// <summary>
        /// For Login, reads "Jobs.Deletion.Logs.Login.TimeFrame", then
        /// "Jobs.Deletion.Logs.All.TimeFrame". No DefaultValue is set, so when both are empty the
        /// result is default(int), which is 0.
        /// </summary>
        public int LogsTimeFrameMonths(LogDataEnum type)
        {
            var specificSettingName = "Jobs.Deletion.Logs.{0}.TimeFrame";
            var specificSetting = new DynamicConfigurationValue
            {
                Key = specificSettingName,
                Placeholders = new object[] { type.ToString() }
            };

            var fallbackSetting = new DynamicConfigurationValue
            {
                // Use the global setting/key as the fallback
                Key = specificSettingName,
                Placeholders = new object[] { LogDataEnum.All.ToString() }
            };

            return new FallbackConfigurationReader<int>(_settingReader)
            {
                SpecificValue = specificSetting,
                FallbackValue = fallbackSetting,
            }.Value;
        }

        /// <summary>
        /// There is a single key with no fallback; when it is empty, 120 months is returned.
        /// </summary>
        public int UserTimeFrameMonths()
        {
            var setting = "Jobs.Deletion.Users.Retired.TimeFrame";

            var specificSetting = new DynamicConfigurationValue
            {
                Key = setting
            };

            // 10 Years = 120
            int defaultValue = 120;

            return new FallbackConfigurationReader<int>(_settingReader)
            {
                SpecificValue = specificSetting,
                DefaultValue = defaultValue,
            }.Value;
        }
    }
}
