namespace Veldabex.Web.UI.ViewModel.Values.MetaItem
{
    /// <summary>A typed value of an item's property, as a tab of the item shows it.</summary>
    public class PropertyValue<T>
    {
        public T Value { get; private set; }

        public void SetValue(T value)
        {
            Value = value;
        }
    }
}
