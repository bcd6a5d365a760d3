/*
 * Typed property holders for a test's detail tab, on top of the title and description inherited
 * from DetailItemTab.Properties. Each property is getter-only with its own PropertyValue instance,
 * so callers fill it with SetValue rather than replacing the holder.
 */
namespace Veldabex.Web.UI.ViewModel.Tabs
{
    using Veldabex.Web.UI.ViewModel.Values.MetaItem;

    /// <summary>The detail tab of a test.</summary>
    public class DetailTestInfoTab
    {
        /// <summary>The test's properties (LoadDetailTestInfoProperties fills them).</summary>
        public class Properties : DetailItemTab.Properties
        {
            public PropertyValue<int> QuestionCount { get; } = new PropertyValue<int>();
            /// <summary>
            /// Stored as a bool despite its "Mode" name, so only two modes can be expressed.
            /// </summary>
            public PropertyValue<bool> SummaryResultCalculationMode { get; } = new PropertyValue<bool>();
            /// <summary>
            /// This threshold, the next two, TimeLimit and MaxNumExecutions are nullable, so "not
            /// set" stays separate from zero.
            /// </summary>
            public PropertyValue<int?> MainSubjectGroupThreshold { get; } = new PropertyValue<int?>();
            public PropertyValue<int?> OtherSubjectGroupsThreshold { get; } = new PropertyValue<int?>();
            public PropertyValue<int?> SummaryThreshold { get; } = new PropertyValue<int?>();
            public PropertyValue<int?> TimeLimit { get; } = new PropertyValue<int?>();
            public PropertyValue<string> TestType { get; } = new PropertyValue<string>();
            public PropertyValue<int?> MaxNumExecutions { get; } = new PropertyValue<int?>();
        }
    }
}
