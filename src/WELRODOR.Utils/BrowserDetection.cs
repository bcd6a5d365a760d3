/*
 * Reports Safari on Apple devices: the user agent must contain an Apple device token followed
 * later by "Safari".
 */
namespace WELRODOR.Utils
{
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Runtime.InteropServices;

    [ComVisibleAttribute(true)]
    public static class BrowserHelper
    {
        static Regex safariBased = 
            new Regex(@"(Macintosh|iPad|iPhone|iPod).+Safari",
                      RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static Regex nonAppleSafari =
            new Regex(@"(CriOS|FxiOS|EdgiOS|Chrome)",
                      RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsMacSafari(string userAgentString)
        {
            // For example, an iPhone Chrome agent contains Safari but also CriOS, so the method
            // returns false.
            return safariBased.IsMatch(userAgentString) &&
                   !nonAppleSafari.IsMatch(userAgentString);
        }
    }
}
