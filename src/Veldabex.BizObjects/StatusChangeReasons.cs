using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{
    /// <summary>why a user's status on an item changed (column createdReason_id)</summary>
    [ComVisible(true)]
    public enum StatusChangeReasons
    {
        CompleteStatusByCorrectionView = 10,
        VoluntaryOverrideOperation = 11
    }
}
