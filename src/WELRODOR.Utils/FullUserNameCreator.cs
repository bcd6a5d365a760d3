using System;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils {
    using WELRODOR.Utils.Extensions;

    /// <summary>
    /// Create a consistent (all fields trimmed, no empty parenthesis) user name
    /// </summary>
    [ComVisible(true)]
    public class FullUserNameCreator {
        /// <summary>
        /// Null arguments throw at Trim. "Jane", "Doe" gives "Jane, Doe". With both names empty but
        /// a login part, the result begins with a space, e.g. " (jdoe)".
        /// </summary>
        public static string Create(string firstName, string lastName, string logonName) {
            firstName = firstName.Trim(); // seems to have sometimes spaces after or before... :-(
            lastName = lastName.Trim();
            var loginName = logonName.RemoveTextBefore(@"\");
            var fullName = "";
            if(lastName != string.Empty) {
                if(firstName != string.Empty) {
                    fullName = firstName + ", " + lastName;
                } else {
                    fullName = lastName;
                }
            } else {
                fullName = firstName; // Vorname (Benutzername)
            }
            if(loginName != string.Empty) {
                fullName = fullName + " (" + loginName + ")";
            }
            return fullName;
        }
    }
}
