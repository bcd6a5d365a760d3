using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>which managers of a user get the reminders of a recertification</summary>
    [ComVisible(true)]
    public enum ManagerReCertNotificationRecipient
    {
        /// <summary>
        /// None = 0 notifies no manager and is also the default.
        /// </summary>
        None = 0,
        DirectManager = 1,
        AllManagers = 2
    }

    /// <summary>the notifications a user gets about his items</summary>
    [ComVisible(true)]
    public enum UserNotificationType
    {
        /// <summary>
        /// Numbering starts at 1, so default(UserNotificationType), which is 0, is no named member.
        /// </summary>
        CalendarYearlyBeginNotification = 1,
        CalendarYearlyExpireNotification = 2
    }
}

namespace Veldabex.Core.Enums
{
    /// <summary>how a user was added to or removed from a target group (passed to the stored procedures as number)</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum TgAssignmentType
    {
    }
}
