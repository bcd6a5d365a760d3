/*
 * Fills the property set of the detail test info tab for one item. The shared item-group
 * properties are loaded first. Then the test is fetched through a database data layer for the
 * given user, and its question count, pass thresholds, time limit, mode and execution limit are
 * copied into the tab's properties. Poll tests get only the question count and the execution
 * limit.
 */
namespace Veldabex.BizObjects.Tas.ViewModelManager
{
    #region Using Directives

    using System;

    using Veldabex.Core;
    using Veldabex.Web.UI.ViewModel.Columns;
    using Veldabex.Web.UI.ViewModel.Tabs;
    using Veldabex.BizObjects.Tas.DataLayers;
    using Veldabex.BizObjects.Tas.SubjectGroups;
    using Veldabex.BizObjects.Tas.Tests;
    using Veldabex.BizObjects.ViewModelManager;
    using Veldabex.Web.UI.ViewModel.Values.MetaItem;
    using Veldabex.Core.Properties;
    using Veldabex.BizObjects.DataObjects;
    using WELRODOR.Utils.DataObjects;

    #endregion

    /// <summary>
    /// Loads the properties for the detail test info tab.
    /// </summary>
    public static class LoadDetailTestInfoProperties
    {
        /// <summary>
        /// String keys for this tab's columns; Load sets its values through the typed props object
        /// and does not read these keys.
        /// </summary>
        internal static class Columns
        {
            public const string QUESTIONCOUNT = "questionCount";
            public const string SUMMARYTRESHOLD = "summaryThreshold";
            public const string TIMELIMIT = "timeLimit";
            public const string TESTTYPE = "testType";
        }

        /// <summary>
        /// Loads all necessary data into the property set.
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="version"></param>
        /// <param name="props"></param>
        /// <param name="user"></param>
        public static void Load(System.Guid itemId, int? version, DetailTestInfoTab.Properties props, AppUser user)
        {
            //fülle die basis-itemgroup-properties
            LoadBaseDetailItemProperties.Load(itemId, version, props);

            //daten für test oder testsession laden
            DataLayer dataLayer = new DataLayerDb();

            // A missing version is passed as -1. When no test comes back, only the base properties
            // filled above are set.
            Test test = dataLayer.GetTestByUser(itemId, version.HasValue ? version.Value : -1, SerializeOptions.Default, user);
            if (test != null)
            {
                props.QuestionCount.SetValue(test.GetQuestionCount());
                // Thresholds, time limit and test type are set only for non-poll tests; polls go
                // straight to the execution limit.
                if (!test.Mode.Equals(Test.TestMode.Poll))
                {
                    // True only for summary calculation; any other mode, by subject group
                    // included, stores false.
                    props.SummaryResultCalculationMode.SetValue(test.ResultCalculationMode == Test.TestResultCalulcationMode.Summary);
                    // By-subject-group tests carry two thresholds, one for the main group and one
                    // for the other groups; every other calculation mode uses the single summary
                    // threshold. Each is set only when it has a value, so an absent one leaves the
                    // property untouched.
                    if (test.ResultCalculationMode == Test.TestResultCalulcationMode.BySubjectGroup)
                    {
                        if (test.MainSubjectGroupThreshold.HasValue)
                        {
                            props.MainSubjectGroupThreshold.SetValue(test.MainSubjectGroupThreshold);
                        }
                        if (test.OtherSubjectGroupsThreshold.HasValue)
                        {
                            props.OtherSubjectGroupsThreshold.SetValue(test.OtherSubjectGroupsThreshold);
                        }
                    }
                    else
                    {
                        if (test.SummaryPassingThreshold.HasValue)
                        {
                            props.SummaryThreshold.SetValue(test.SummaryPassingThreshold);
                        }
                    }

                    // The stored limit is divided by 60 before it is set, so 5400 becomes 90; a
                    // test without a limit stores null.
                    props.TimeLimit.SetValue(test.TimeLimit.HasValue ? test.TimeLimit / 60 : null);
                    props.TestType.SetValue(test.Mode.ToString());
                }
                // Set for every test that was found, polls included.
                props.MaxNumExecutions.SetValue(test.MaximumExecutions);
            }
        }
    }
}
