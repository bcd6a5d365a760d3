/*
 * Reads the Features.Trainings.MailSettings branch of the settings. Each level is a
 * ConfigurationReader whose property builds the next level over the same key-to-value delegate.
 * The leaf method reads the participant list export format, defaulting to EXCEL.
 */
using System;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class FeaturesSettings : ConfigurationReader
    {
        internal FeaturesSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>
        /// A new reader is built on every access; nothing is cached at this level.
        /// </summary>
        public TrainingsFeatureSettings Trainings => new TrainingsFeatureSettings(_settingReader);
    }

    [ComVisible(true)]
    public class TrainingsFeatureSettings : ConfigurationReader
    {
        internal TrainingsFeatureSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        public TrainingMailSettings MailSettings => new TrainingMailSettings(_settingReader);
    }

    [ComVisible(true)]
    public class TrainingMailSettings : ConfigurationReader
    {
        internal TrainingMailSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>the format of the participant list the training mails carry (EXCEL when not set)</summary>
        public ExportFormat GetParticipantListExportFormat()
        {
            // The full dotted key is given here, so the reader's position in the tree does not
            // affect which setting is read.
            var setting = new DynamicConfigurationValue
            {
                Key = "Features.Trainings.MailSettings.ParticipantListExportFormat"
            };

            // Specific and fallback values point at the same key, so only one key is ever
            // consulted; ExportFormat.EXCEL is the default handed to the reader.
            return new FallbackConfigurationReader<ExportFormat>(_settingReader)
            {
                SpecificValue = setting,
                FallbackValue = setting,
                DefaultValue = ExportFormat.EXCEL
            }.Value;
        }
    }
}
