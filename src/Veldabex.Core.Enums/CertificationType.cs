using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>how an item certifies (0: no certificate)</summary>
    [ComVisible(true)]
    public enum CertificationType
    {
        /// <summary>
        /// None = 0 is also the default certification type of Item.
        /// </summary>
        None = 0,
        CalendarYearlyOnce = 1,
        CalendarYearlyRecurrent = 2
    }

    /// <summary>why a sign in was refused (the reason parameter of the NotAuthorized page)</summary>
    [ComVisible(true)]
    public enum NotAuthorizedReason
    {
        /// <summary>
        /// Unknown = 0 is the default reason.
        /// </summary>
        Unknown = 0,
        CodeFlowAuthenticationError = 1
    }
}
