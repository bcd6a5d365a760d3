namespace Veldabex.Web.ViewModel.DTO.React.Enums
{
    /// <summary>The status of a user on an item, as the database gives it (numbered as Veldabex.Core.Enums.ProgressState).</summary>
    public enum StatusLevel
    {
        Untouched = 0,
        InProgress = 1,
        Passed = 2,
        Failed = 3
    }
}
