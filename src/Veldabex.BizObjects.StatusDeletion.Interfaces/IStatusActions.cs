using System.Collections.Generic;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Deletion.Interfaces;

namespace Veldabex.BizObjects.StatusDeletion.Interfaces
{
    /// <summary>the commands that delete the status of a user on an item, prepare that deletion, or restore the status</summary>
    [ComVisible(true)]
    public interface IStatusActions
    {
        List<IEntryAction<string>> DeleteActions();
        List<IEntryAction<string>> PreDeleteActions();
        List<IEntryAction<string>> RestoreActions();
    }
}
