using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.VoluntaryOverride
{
    /// <summary>starts the voluntary override of an item: locks the item for the user and runs the override</summary>
    [ComVisible(true)]
    public class VoluntaryOverrideManager
    {
        private readonly IVoluntaryOverrideData _data;

        public VoluntaryOverrideManager(IVoluntaryOverrideData data)
        {
            _data = data;
        }

        /// <returns>false when the item is locked for the user already (an override is running)</returns>
        public bool Start(int userId, Guid itemId, LongTermOperationFeedbackDelegate feedback)
        {
            // The lock is taken before the operation starts, so a second Start for the same user
            // and item returns false instead of running the override twice.
            if (!_data.LockUserItem(userId, itemId))
            {
                return false;
            }
            // The override covers only this one item, passed as a one-element list.
            new LongTermVoluntaryOverrideOperation(_data, userId, itemId, new List<Guid> { itemId }).Run(feedback);
            return true;
        }
    }
}
