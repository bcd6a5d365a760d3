using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums.Communication
{
    /// <summary>when the tutors of a forum are reminded of new entries (column remindAdmins)</summary>
    [ComVisible(true)]
    public enum ForumNotificationInterval
    {
        /// <summary>
        /// These are the fixed numbers of column remindAdmins. Renumbering changes what stored rows
        /// mean.
        /// </summary>
        None = 0,
        ASAP = 1,
        Daily = 2
    }

    /// <summary>who is notified of new forum entries</summary>
    [ComVisible(true)]
    public enum ForumNotificationRecipientType
    {
        /// <summary>
        /// As the only member it is 0, which is also the default value.
        /// </summary>
        TargetGroupAuthorized = 0
    }
}
