/*
 * Exercises settings readers, resource texts, learning type mappings and the log and resigned user
 * deletion jobs. Each test uses a Mandator built from temporary Settings.config and
 * Resources.1031.config files in the default folder. Values set in the files are read back, and
 * the remaining assertions show the fallbacks and defaults the readers use when a key is absent.
 */
using System;
using System.IO;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core.Enums;
using Xunit;

namespace Program.Tests.Part4;

[Collection("DefaultMandator")]
public class MandatorSettingsTests
{
    // The default mandator reads <ConfigurationBasePath>default/Settings.config and Resources.<languageId>.config.
    private static Mandator DefaultMandatorWith(string settings, string germanTexts)
    {
        string folder = Path.Combine(ConfigAccessor.ConfigurationBasePath, "default");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Settings.config"), "<settings>" + settings + "</settings>");
        File.WriteAllText(Path.Combine(folder, "Resources.1031.config"), "<resources>" + germanTexts + "</resources>");
        try
        {
            var mandator = new Mandator();
            // Writing only Resources.1031.config makes 1031 the mandator's first user language.
            // The check runs inside try, before finally deletes the folder.
            Assert.Equal(1031, mandator.ResourceBundles.UserLanguages[0]);
            return mandator;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SettingsReadersReadTheMandatorsSettingsWithFallbacksAndDefaults()
    {
        // Only these keys are set; every other value asserted below comes from a fallback or a
        // default.
        Mandator mandator = DefaultMandatorWith(
            "<add key='Jobs.Deletion.Logs.All.TimeFrame' value='24'/><add key='Jobs.Deletion.Logs.Login.TimeFrame' value='6'/>" +
            "<add key='AdminTool.DefaultValues.ItemAuthorization.Global.Test' value='read'/>" +
            "<add key='General.AuthPageLanguageId' value='1033'/>" +
            "<add key='Features.Trainings.MailSettings.ParticipantListExportFormat' value='EXCEL_PDF'/>" +
            "<add key='TargetGroupAssignmentRule.Field.entryDate.Type' value='Date'/>" +
            "<add key='AdminTool.DefaultValues.MailTemplates.MailHeaderSensitivity' value='Private'/>" +
            "<add key='LearnerDesktop.UI.LearnerProfile.Tabs.MySettings.Visible' value='false'/>", "");
        VeldabexSettings settings = mandator.VeldabexSettings;

        // Login has its own time frame of 6, and ActionLog has none and falls back to the All
        // value, 24. The user time frame is unset and defaults to 120 months.
        Assert.Equal(6, settings.Jobs.DataDeletion.LogsTimeFrameMonths(LogDataDeletionSettings.LogDataEnum.Login));
        Assert.Equal(24, settings.Jobs.DataDeletion.LogsTimeFrameMonths(LogDataDeletionSettings.LogDataEnum.ActionLog));
        Assert.Equal(120, settings.Jobs.DataDeletion.UserTimeFrameMonths());
        // The global Test authorization is set to read. The org-unit value for Forum is unset and
        // comes out as write, and RatingReminderWeeks defaults to 2.
        Assert.Equal(Right.read, settings.AdminTool.DefaultValues.ItemAuthorization.GetGlobalValue(ItemType.Test));
        Assert.Equal(Right.write, settings.AdminTool.DefaultValues.ItemAuthorization.GetOrgUnitValue(ItemType.Forum));
        Assert.Equal(2, settings.AdminTool.DefaultValues.RatingReminderWeeks);
        Assert.Equal(1033, settings.General.AuthPageLanguageId);
        Assert.Equal(ExportFormat.EXCEL_PDF, settings.Features.Trainings.MailSettings.GetParticipantListExportFormat());
        // entryDate has a configured type, Date. LastName gives Text with no setting, and an
        // unknown field such as shoeSize gives Unknown.
        Assert.Equal(FieldType.Date, AssignmentRuleModel.GetFieldType(mandator, "entryDate"));
        Assert.Equal(FieldType.Text, AssignmentRuleModel.GetFieldType(mandator, "LastName"));
        Assert.Equal(FieldType.Unknown, AssignmentRuleModel.GetFieldType(mandator, "shoeSize"));
        // Browser redirection is on and the sensitivity is read from the 'Private' setting.
        Assert.True(settings.General.ClientRequirements.DoRedirectToSupportedBrowser);
        Assert.Equal(MessageHeader.MessageSensitivityLevel.Private, settings.AdminTool.DefaultValues.MailTemplates.GetMailHeaderSensitivity());
        // Only MySettings is hidden; UserProfile stays visible by default, and the curriculum
        // initial view defaults to TopicAreaView.
        Assert.False(settings.LearnerProfile.ItemTypeTabs(LearnerProfileSettings.Tabs.MySettings).Visible);
        Assert.True(settings.LearnerProfile.ItemTypeTabs(LearnerProfileSettings.Tabs.UserProfile).Visible);
        Assert.Equal(CurriculumAssignedCoursesViewMode.TopicAreaView, settings.LearnerDesktop.UI.CurriculumInitialView.GetInitialViewValue());
    }

    [Fact]
    public void TextsComeInTheLanguageElseTheDefaultLanguageElseTheKey()
    {
        Mandator mandator = DefaultMandatorWith("<add key='DefaultLanguageId' value='1031'/>", "<add key='Greeting' value='Hallo'/>");

        // Only 1031 has a resource file, so only it counts as a language of the mandator.
        Assert.True(mandator.HasLanguage(1031));
        Assert.False(mandator.HasLanguage(1033));
        Assert.Equal("Hallo", mandator.ResourceString(1031, "Greeting"));
        // 1033 has no resources, so the text comes from the default language 1031. A key found
        // nowhere is returned unchanged.
        Assert.Equal("Hallo", mandator.ResourceString(1033, "Greeting"));
        Assert.Equal("Missing.Key", mandator.ResourceString(1031, "Missing.Key"));
        Assert.True(mandator.IsFunctionActiveForMandator(Function.FcnIsAuthorizedForAllTGs));
    }

    [Fact]
    public void LearningTypesAndContentsMapFromTheSettings()
    {
        Mandator mandator = DefaultMandatorWith("<add key='LearningType.Seminar.ReferenceId' value='3'/><add key='LearningType.Seminar.ExportKey' value='sem'/>" +
            "<add key='LearningContent.Technology' value='T1'/>", "");

        // Keys of the form LearningType.<name>.<property> are grouped into one mapping entry per
        // name.
        Assert.Equal(3, mandator.LearningTypeMapping["Seminar"].ReferenceId);
        Assert.Equal("sem", mandator.LearningTypeMapping["Seminar"].ExportKey);
        // The lookup 't1' finds the value written as 'T1' in the settings.
        Assert.Equal("Technology", mandator.ReverseLearningContentMapping["t1"]);
    }

    [Fact]
    public void LogAndResignedUserDeletionIsSkippedWhenTheMandatorKeepsThemForever()
    {
        // A time frame of 0 keeps the data, so each deletion returns an empty result.
        Mandator mandator = DefaultMandatorWith("<add key='Jobs.Deletion.Logs.All.TimeFrame' value='0'/><add key='Jobs.Deletion.Users.Retired.TimeFrame' value='0'/>", "");

        Assert.Empty(BOLogDataMaintenance.DeleteLoginData(mandator));
        Assert.Empty(BOLogDataMaintenance.DeleteActionLogData(mandator));
        Assert.Empty(BOResignedUsersMaintenance.DeleteResignedUsers(mandator));
    }
}
