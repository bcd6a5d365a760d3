using System.Runtime.InteropServices;

namespace Veldabex.Core.DTO
{
    /// <summary>the basic details of a user as the notification queries read them</summary>
    [ComVisible(true)]
    public class UserBasicDetails
    {
        /// <summary>
        /// UserId is nullable, and the string fields may also be null.
        /// </summary>
        public int? UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Logon { get; set; }
    }
}
