using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>the outcome of a booking action: the users it booked</summary>
    [ComVisible(true)]
    public class ItemBookingActionResult
    {
        /// <summary>
        /// Starts as an empty list, so it is not null unless a caller sets it so.
        /// </summary>
        public List<int> BookedUserIds { get; set; } = new List<int>();
    }
}
