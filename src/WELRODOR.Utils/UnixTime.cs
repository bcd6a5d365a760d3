using System;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils
{
    /// <summary>unix time stamps (milliseconds since 1970-01-01 UTC, as JavaScript sends them)</summary>
    [ComVisible(true)]
    public static class UnixTime
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime FromUnixTime(long unixTime)
        {
            return Epoch.AddMilliseconds(unixTime).ToLocalTime();
        }
    }
}
