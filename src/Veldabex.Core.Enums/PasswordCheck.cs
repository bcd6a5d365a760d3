using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>outcome of a password check against the mandator's rules</summary>
    [ComVisible(true)]
    public enum PasswordCheck
    {
        /// <summary>
        /// Only PASSWORD_ACCEPTED lets the password pass; every other value names the rule it
        /// fails.
        /// </summary>
        PASSWORD_ACCEPTED,
        PASSWORD_TOO_SHORT,
        PASSWORD_TOO_LONG,
        PASSWORD_REQUIRED_CHARS_MISSING,
        PASSWORD_SAME_AS_OLD
    }
}
