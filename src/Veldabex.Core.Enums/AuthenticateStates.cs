/*
 * Lists the possible outcomes of a sign-in with implicit values from OK (0) upward in declaration
 * order, so reordering or inserting members changes the numbers.
 */
using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>outcome of a sign in</summary>
    [ComVisible(true)]
    public enum AuthenticateStates
    {
        OK,
        USER_NOT_AUTHENTICATED,
        USER_NOT_EXISTS,
        USER_BLOCKED,
        USER_RESIGNED,
        NO_PERMISSION,
        UNKNOWN_MANDATOR,
        PASSWORD_EXPIRED,
        PASSWORD_MUST_BE_CHANGED,
        PASSWORD_NO_LONGER_VALID,
        NOT_CONFIGURED,
        APPLICATION_ERROR
    }
}
