/*
 * PasswordSettings holds a mandator's length limits and required characters. PasswordChecker tests
 * a new password against them and returns the first failing rule, in a fixed order: too short, too
 * long, a required kind missing, same as the old password; otherwise the password is accepted.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.User
{
    /// <summary>
    /// the password rules of a mandator: minimum and maximum length (0: no limit) and the required characters,
    /// each standing for its kind: a lower case letter, an upper case letter, a digit, or any other character
    /// </summary>
    [ComVisible(true)]
    public class PasswordSettings
    {
        public PasswordSettings(int minimumLength, int maximumLength, string requiredChars)
        {
            MinimumLength = minimumLength;
            MaximumLength = maximumLength;
            // A null string means no required characters.
            RequiredChars = requiredChars ?? "";
        }

        public int MinimumLength { get; }
        public int MaximumLength { get; }
        public string RequiredChars { get; }
    }

    [ComVisible(true)]
    public class PasswordChecker
    {
        private readonly PasswordSettings _settings;

        public PasswordChecker(PasswordSettings settings)
        {
            _settings = settings;
        }

        public PasswordCheck CheckPassword(string password, string oldPassword)
        {
            // A null password counts as empty, so with a minimum above 0 it is too short.
            password = password ?? "";
            if (password.Length < _settings.MinimumLength)
                return PasswordCheck.PASSWORD_TOO_SHORT;
            // With a maximum of 12, a 13-character password is too long, while a maximum of 0 sets
            // no limit.
            if (_settings.MaximumLength > 0 && password.Length > _settings.MaximumLength)
                return PasswordCheck.PASSWORD_TOO_LONG;
            // Each required character demands at least one password character of its kind, so
            // "aA1!" needs a lower, an upper, a digit and one other; "aa" still needs only one
            // lower.
            foreach (char required in _settings.RequiredChars)
            {
                if (!password.Any(c => SameKind(c, required)))
                    return PasswordCheck.PASSWORD_REQUIRED_CHARS_MISSING;
            }
            // A null old password skips this check, and the comparison is ordinal and
            // case-sensitive.
            if (oldPassword != null && oldPassword == password)
                return PasswordCheck.PASSWORD_SAME_AS_OLD;
            return PasswordCheck.PASSWORD_ACCEPTED;
        }

        private static bool SameKind(char c, char required)
        {
            if (char.IsLower(required)) return char.IsLower(c);
            if (char.IsUpper(required)) return char.IsUpper(c);
            if (char.IsDigit(required)) return char.IsDigit(c);
            // Any required character that is not lower, upper or a digit stands for a character
            // that is neither letter nor digit, such as "!" or a space.
            return !char.IsLetterOrDigit(c);
        }
    }
}
