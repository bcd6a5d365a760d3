/*
 * Exposes the admin-tool configuration as a tree of reader objects that all share one
 * setting-reader delegate. Each navigation property builds a new child reader on every access, so
 * values are looked up again each time and nothing is cached. Scalar properties read one fixed key
 * and hand the raw string, with a default, to CommonHelper. Methods that depend on an item type
 * use FallbackConfigurationReader. It tries the key for that type first, then the same key built
 * with ItemType.All, then a hard-coded default.
 */
using System;
using Veldabex.Core.Enums;
using WELRODOR.Utils;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// Root of the admin-tool settings; it holds no values itself, only the delegate that its child
    /// readers reuse.
    /// </summary>
    [ComVisible(true)]
    public class AdminToolSettings : ConfigurationReader
    {
        /// <summary>
        /// The base constructor throws ArgumentException when the delegate is null, so every child
        /// built from _settingReader gets a non-null delegate.
        /// </summary>
        public AdminToolSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        public ValidationsSettings Validations
        {
            // A new instance on each get; because it shares the delegate, a changed setting is
            // seen on the next access.
            get { return new ValidationsSettings(_settingReader); }
        }

        public DefaultValuesSettings DefaultValues
        {
            get { return new DefaultValuesSettings(_settingReader); }
        }

        public UserPropertiesSettings UserProperties
        {
            get { return new UserPropertiesSettings(_settingReader); }
        }
    }

    /// <summary>
    /// Default values for admin-tool forms and features, plus nested groups for authorization,
    /// printing, rating, mail templates and trainings.
    /// </summary>
    [ComVisible(true)]
    public class DefaultValuesSettings : ConfigurationReader
    {
        internal DefaultValuesSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }
        
        public ItemAuthorizationSettings ItemAuthorization
        {
            get { return new ItemAuthorizationSettings(_settingReader); }
        }

        public TargetGroupsAuthorizationSettings TargetGroupsAuthorization
        {
            get { return new TargetGroupsAuthorizationSettings(_settingReader); }
        }

        public TrainingParticipantListPrintSettings TrainingParticipantListPrint
        {
            get { return new TrainingParticipantListPrintSettings(_settingReader); }
        }

        public RatingCategorySettings RatingCategory
        {
            get { return new RatingCategorySettings(_settingReader); }
        }

        /// <summary>
        /// 2 is the default handed to CommonHelper.GetInt for this key.
        /// </summary>
        public int RatingReminderWeeks => CommonHelper.GetInt(_settingReader("AdminTool.DefaultValues.RatingReminderWeeks"), 2);
        public bool RatingReminderChecked => CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.RatingReminderChecked"), false);

        /// <summary>
        /// The integer is cast straight to the enum with no range check, so any stored number
        /// becomes a TrainingTitlesSelectionType value; 0 is the default handed in.
        /// </summary>
        public TrainingTitlesSelectionType TrainingsDropdownFilterForTrainingTitlesSelection => (TrainingTitlesSelectionType)CommonHelper.GetInt(_settingReader("AdminTool.DefaultValues.Inhalte.Trainings.DropdownFilter.TrainingTitlesSelection"), 0);

        public bool StatusYearResetActive => CommonHelper.GetBool(_settingReader("Feature.EducationTime.StatusYearReset"), true);

        public int YearResetStatusFirstAlertWeeks => CommonHelper.GetInt(_settingReader("Feature.EducationTime.YearResetStatusFirstAlertWeeks"), 4);

        public int YearResetStatusSecondAlertWeeks => CommonHelper.GetInt(_settingReader("Feature.EducationTime.YearResetStatusSecondAlertWeeks"), 2);

        public MailTemplateSettings MailTemplates { get { return new MailTemplateSettings(_settingReader); } }

        public TrainingsSettings Trainings { get { return new TrainingsSettings(_settingReader); } }

        /// <summary>
        /// True only when both keys read true. Since &amp;&amp; short-circuits, the calendar-yearly
        /// key is not read at all while recertification is off.
        /// </summary>
        public bool CalendarYearlyRecertificationActive => CommonHelper.GetBool(_settingReader("Feature.Recertification.Enabled"), false) && CommonHelper.GetBool(_settingReader("Feature.CalendarYearlyRecertification"), false);

        public int MandatoryDefaultValue => CommonHelper.GetInt(_settingReader("AdminTool.DefaultValues.Inhalt.EduOffers.GeneralProperty.MandatorySelection"), 0);

        /// <summary>
        /// No FallbackValue is set, so an empty or missing key goes straight to the default of
        /// true.
        /// </summary>
        public bool IsAlertPopUpForUpdateTabEnabled()
        {
            var specificSetting = new DynamicConfigurationValue()
            {
                Key = "AdminTool.DefaultValues.Wbt.ReImport.UpdateTab.AlertPopUp.Enabled"
            };

            return new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = specificSetting,
                DefaultValue = true,
            }.Value;
        }

        public bool ExcludePartiallyMandatorySelection => CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.Inhalt.EduOffers.GeneralProperty.ExcludePartiallyMandatorySelection"), false);
        public bool AlternativeTasPlayerOption => CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.AlternativeTasPlayerOption"), false);
        public bool ReadConfirmationOption => CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.ReadConfirmationOption"), false);
        public int TasPlayerInitialOption => CommonHelper.GetInt(_settingReader("AdminTool.DefaultValues.TasPlayer.InitialOption"), 2);
        public bool CopyTrainingTitleTag2ToTrainingEvent => CommonHelper.GetBool(_settingReader("AdminTool.DefaultValues.CopyTrainingTitleTag2ToTrainingEvent"), false);

        /// <summary>
        /// Unlike the other properties, the key and the delegate are passed to the helper rather
        /// than the raw value; the list 1, 2, 3, 4 is the default handed in.
        /// </summary>
        public List<int> StatusOverride2AlertSpanChoiceWeeks => CommonHelper.GetSettingIntList("StatusOverride2AlertSpanChoiceWeeks", new List<int> { 1, 2, 3, 4 }, _settingReader);
        public bool TrainerTeamsLinkEnabled => CommonHelper.GetBool(_settingReader("TrainerTeamsLinkEnabled"), false);
    }

    /// <summary>
    /// Default rights for new items, resolved per item type with a shared fallback for all types.
    /// </summary>
    [ComVisible(true)]
    public class ItemAuthorizationSettings : ConfigurationReader
    {
        internal ItemAuthorizationSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>
        /// For item type X, reads "AdminTool.DefaultValues.ItemAuthorization.OrgUnit.X" first, then
        /// "…OrgUnit.All" (String.Format renders the enum placeholder by name), and returns
        /// Right.write when both are empty. When itemType is All, both keys are the same and the
        /// key is read twice.
        /// </summary>
        public Right GetOrgUnitValue(ItemType itemType)
        {
            var fallbackSetting = new DynamicConfigurationValue()
            {
                Key = "AdminTool.DefaultValues.ItemAuthorization.OrgUnit.{0}",
                Placeholders = new object[] { ItemType.All }
            };

            var specificSetting = new DynamicConfigurationValue
            {
                Key = "AdminTool.DefaultValues.ItemAuthorization.OrgUnit.{0}",
                Placeholders = new object[] { itemType.ToString() }
            };

            return new FallbackConfigurationReader<Right>(_settingReader)
            {
                SpecificValue = specificSetting,
                FallbackValue = fallbackSetting,
                DefaultValue = Right.write
            }.Value;
        }

        /// <summary>
        /// Same three-step lookup as GetOrgUnitValue, but under the "Global" key family.
        /// </summary>
        public Right GetGlobalValue(ItemType itemType)
        {
            var fallbackSetting = new DynamicConfigurationValue()
            {
                Key = "AdminTool.DefaultValues.ItemAuthorization.Global.{0}",
                Placeholders = new object[] { ItemType.All }
            };

            var specificSetting = new DynamicConfigurationValue
            {
                Key = "AdminTool.DefaultValues.ItemAuthorization.Global.{0}",
                Placeholders = new object[] { itemType.ToString() }
            };

            return new FallbackConfigurationReader<Right>(_settingReader)
            {
                SpecificValue = specificSetting,
                FallbackValue = fallbackSetting,
                DefaultValue = Right.write
            }.Value;
        }

        /// <summary>
        /// Same lookup pattern under "Inherit"; with neither key set, inheritance defaults to
        /// false.
        /// </summary>
        public bool GetInheritValue(ItemType itemType)
        {
            var fallbackSetting = new DynamicConfigurationValue()
            {
                Key = "AdminTool.DefaultValues.ItemAuthorization.Inherit.{0}",
                Placeholders = new object[] { ItemType.All }
            };

            var specificSetting = new DynamicConfigurationValue
            {
                Key = "AdminTool.DefaultValues.ItemAuthorization.Inherit.{0}",
                Placeholders = new object[] { itemType.ToString() }
            };

            return new FallbackConfigurationReader<bool>(_settingReader)
            {
                SpecificValue = specificSetting,
                FallbackValue = fallbackSetting,
                DefaultValue = false
            }.Value;
        }
    }

    [ComVisible(true)]
    public class CurriculumInitialViewSettings : ConfigurationReader
    {
        internal CurriculumInitialViewSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>
        /// SpecificValue and FallbackValue are one object, so an empty value causes a second read
        /// of the same key before TopicAreaView is returned.
        /// </summary>
        public CurriculumAssignedCoursesViewMode GetInitialViewValue()
        {
            var setting = new DynamicConfigurationValue()
            {
                Key = "LearnerDesktop.Curriculum.View.Initial"
            };

            return new FallbackConfigurationReader<CurriculumAssignedCoursesViewMode>(_settingReader)
            {
                SpecificValue = setting,
                FallbackValue = setting,
                DefaultValue = CurriculumAssignedCoursesViewMode.TopicAreaView
            }.Value;
        }
    }

    [ComVisible(true)]
    public class CustomDateAttributeSettings : ConfigurationReader
    {
        internal CustomDateAttributeSettings(Func<String, String> settingReader) : base(settingReader)
        {
        }

        /// <summary>
        /// The TypeConverter for int? parses the stored number; an empty or missing key returns
        /// null because both the fallback and the default are null.
        /// </summary>
        public int? ConvertSqlDateFormatOption()
        {
            var setting = new DynamicConfigurationValue()
            {
                Key = "AdminTool.UserProperties.CustomDateAttributes.ConvertSqlDateFormat"
            };

            return new FallbackConfigurationReader<int?>(_settingReader)
            {
                SpecificValue = setting,
                FallbackValue = null,
                DefaultValue = null
            }.Value;
        }
    }
}
