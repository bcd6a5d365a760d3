using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>kind of the object a generated link leads to (linkedObjectTypeId)</summary>
    [ComVisible(true)]
    public enum LinkedObjectType
    {
        /// <summary>
        /// None = 0 is also the default value.
        /// </summary>
        None = 0,
        Test = 1
    }

    /// <summary>platform a video is embedded from</summary>
    [ComVisible(true)]
    public enum VideoPlatformType
    {
        None = 0
    }
}
