using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>right on an item, ordered: a higher right includes the lower ones</summary>
    [ComVisible(true)]
    public enum Right
    {
        /// <summary>
        /// A higher number includes the lower rights, so a test like right &gt;= read also accepts
        /// write.
        /// </summary>
        none = 0,
        read = 1,
        write = 2
    }

    /// <summary>level of an item authorization (the key part of AdminTool.Components.ItemAuthorization.&lt;level&gt;)</summary>
    [ComVisible(true)]
    public enum AuthorizationLevel
    {
        Global,
        OrgUnit
    }
}
