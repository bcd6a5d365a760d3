using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>state of a user's booking request on an item (fn_GetBookingRequestState); None: no request</summary>
    [ComVisible(true)]
    public enum BookingState
    {
        /// <summary>
        /// None = 0 also equals default(BookingState).
        /// </summary>
        None = 0
    }
}
