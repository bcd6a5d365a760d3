using System.Runtime.InteropServices;

namespace WELRODOR.Utils
{
    /// <summary>platform constants</summary>
    [ComVisible(true)]
    public static class BO_PLC
    {
        /// <summary>language ids (LCID) of the platform languages</summary>
        public enum LanguageIDC
        {
            German = 1031,
            English = 1033,
            Spanish = 1034,
            French = 1036
        }
    }
}
