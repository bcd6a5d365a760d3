namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>The info page of an item.</summary>
    public class ItemInfoTab
    {
        /// <summary>Names of the tabs, as given in the query parameter "tabname".</summary>
        public static class TabNames
        {
            public const string TestLearningRecommendations = "TestLearningRecommendations";
        }
    }
}
