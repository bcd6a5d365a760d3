using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>header values of the mails the platform sends</summary>
    [ComVisible(true)]
    public class MessageHeader
    {
        /// <summary>values of the mail header "Sensitivity"</summary>
        public enum MessageSensitivityLevel
        {
            /// <summary>
            /// Normal is first, so it is also the default value of the enum.
            /// </summary>
            Normal,
            Personal,
            Private,
            Confidential
        }
    }
}
