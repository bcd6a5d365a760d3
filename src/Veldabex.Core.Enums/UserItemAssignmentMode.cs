using System;
using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>how an item came to a user (column assigned, the flags combined)</summary>
    [Flags]
    [ComVisible(true)]
    public enum UserItemAssignmentMode
    {
        /// <summary>
        /// Each value is its own bit so the modes can be combined with |; None means no bit is set.
        /// </summary>
        None = 0,
        DirectAssignedItem = 1,
        DirectAssignedChildItem = 2,
        EduOfferTargetGroupChain = 4
    }
}
