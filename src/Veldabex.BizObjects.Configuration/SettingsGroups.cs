/*
 * Declares the readers for eight configuration groups, each a ConfigurationReader over a delegate
 * that maps a setting key to its value. Six of them add nothing but an internal constructor.
 * UserPropertiesSettings and UISettings each expose one sub-reader, created anew over the same
 * delegate on every access.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>AdminTool.Validations.* settings</summary>
    [ComVisible(true)]
    public class ValidationsSettings : ConfigurationReader
    {
        /// <summary>
        /// The constructors of all these groups are internal, so code outside the assembly cannot
        /// create a group reader with its own delegate and must obtain one from a reader that
        /// passes its delegate along.
        /// </summary>
        internal ValidationsSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }
    }

    /// <summary>AdminTool.UserProperties.* settings</summary>
    [ComVisible(true)]
    public class UserPropertiesSettings : ConfigurationReader
    {
        internal UserPropertiesSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>
        /// Returns a fresh CustomDateAttributeSettings on each access, sharing this reader's
        /// delegate; callers holding the result do not see later readers and vice versa, but both
        /// read through the same delegate.
        /// </summary>
        public CustomDateAttributeSettings CustomDateAttributes => new CustomDateAttributeSettings(_settingReader);
    }

    /// <summary>AdminTool.DefaultValues.TargetGroupsAuthorization.* settings</summary>
    [ComVisible(true)]
    public class TargetGroupsAuthorizationSettings : ConfigurationReader
    {
        internal TargetGroupsAuthorizationSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }
    }

    /// <summary>AdminTool.DefaultValues.TrainingParticipantListPrint.* settings</summary>
    [ComVisible(true)]
    public class TrainingParticipantListPrintSettings : ConfigurationReader
    {
        internal TrainingParticipantListPrintSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }
    }

    /// <summary>AdminTool.DefaultValues.RatingCategory.* settings</summary>
    [ComVisible(true)]
    public class RatingCategorySettings : ConfigurationReader
    {
        internal RatingCategorySettings(Func<String, String> settingReader) : base(settingReader)
        {
        }
    }

    /// <summary>AdminTool.DefaultValues.Trainings.* settings</summary>
    [ComVisible(true)]
    public class TrainingsSettings : ConfigurationReader
    {
        /// <summary>
        /// Like its siblings here, this group defines no members of its own, so its only behaviour
        /// is what ConfigurationReader supplies.
        /// </summary>
        internal TrainingsSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }
    }

    /// <summary>Jobs.QualificationNotifications.* settings</summary>
    [ComVisible(true)]
    public class QualificationNotificationSettings : ConfigurationReader
    {
        internal QualificationNotificationSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }
    }

    /// <summary>LearnerDesktop UI settings</summary>
    [ComVisible(true)]
    public class UISettings : ConfigurationReader
    {
        internal UISettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>
        /// Returns a fresh CurriculumInitialViewSettings over the same delegate each time it is
        /// read.
        /// </summary>
        public CurriculumInitialViewSettings CurriculumInitialView => new CurriculumInitialViewSettings(_settingReader);
    }
}
