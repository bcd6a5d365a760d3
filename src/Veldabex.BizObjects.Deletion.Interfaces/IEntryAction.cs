using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Deletion.Interfaces
{
    /// <summary>one step of a deletion: the command that deletes, moves or restores entries</summary>
    [ComVisible(true)]
    public interface IEntryAction<T>
    {
        /// <summary>
        /// The text run for this step. DBDeletionManager runs it as SQL when T is string.
        /// </summary>
        T Command { get; }
    }
}
