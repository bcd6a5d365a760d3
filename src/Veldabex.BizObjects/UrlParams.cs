using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{
    /// <summary>names of the URL (and claim) parameters</summary>
    [ComVisible(true)]
    public static class UrlParams
    {
        /// <summary>
        /// The same string names the URL parameter and the claim, so changing it affects both.
        /// </summary>
        public const string MandatorId = "mandator_id";
    }
}
