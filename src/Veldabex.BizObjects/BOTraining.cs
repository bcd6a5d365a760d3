using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{
    /// <summary>trainings (training events of a training title) and the bookings of their participants</summary>
    [ComVisible(true)]
    public class BOTraining
    {
        /// <summary>the booking status of a user on a training; the number is the status code</summary>
        public enum BookingStatus
        {
            S20_BOOKABLE = 20,
            S25_EXPIRED = 25,
            S30_BOOKED = 30,
            S50_INVITED = 50,
            S55_INVITATION_ACKNOWLEDGED = 55,
            S60_CANCELLED = 60,
            S65_TRAINING_CANCELLED = 65,
            S68_HAS_WAITLIST = 68,
            S70_FULL = 70,
            S82_WAS_PRESENT = 82,
            S85_PARTICIPATED_NO_POLLS = 85,
            S90_PARTICIPATED = 90
        }

        /// <summary>how a participant takes part in a hybrid training (column hybridParticipation)</summary>
        public enum HybridParticipation
        {
        }

        /// <summary>the overnight stay a participant books with a training (column overnightOption)</summary>
        public enum OvernightOption
        {
        }

        /// <returns>the status of its name ("S30_BOOKED") or code ("30")</returns>
        public static BookingStatus ParseBookingStatus(string status)
        {
            BookingStatus result;
            if (string.IsNullOrEmpty(status) || !Enum.TryParse(status.Trim(), true, out result) || !Enum.IsDefined(typeof(BookingStatus), result))
            {
                throw new ArgumentException(string.Format("'{0}' is no booking status", status));
            }
            return result;
        }
    }
}
