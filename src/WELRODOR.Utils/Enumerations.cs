namespace WELRODOR.Utils
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Summary description for Enumerations.
    /// </summary>
    [ComVisible(true)]
    public class Enumerations {
        /// <summary>
        /// All is -1 so it stays distinct from No = 0 and Yes = 1.
        /// </summary>
        public enum YesNo {All = -1, No = 0, Yes = 1}
    }
}
