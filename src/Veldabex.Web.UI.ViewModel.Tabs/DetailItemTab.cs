namespace Veldabex.Web.UI.ViewModel.Tabs
{
    using Veldabex.Web.UI.ViewModel.Values.MetaItem;

    /// <summary>The detail tab of an item.</summary>
    public class DetailItemTab
    {
        /// <summary>The item's base properties (LoadBaseDetailItemProperties fills them).</summary>
        public class Properties
        {
            public PropertyValue<string> Title { get; } = new PropertyValue<string>();
            public PropertyValue<string> Description { get; } = new PropertyValue<string>();
        }
    }
}
