using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>progress of a user on an item</summary>
    [ComVisible(true)]
    public enum ProgressState
    {
        /// <summary>
        /// The numbers are explicit, so reordering members never changes a value.
        /// </summary>
        Untouched = 0,
        InProgress = 1,
        Passed = 2,
        Failed = 3,
        Empty = 4
    }
}
