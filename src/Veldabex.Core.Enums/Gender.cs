using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>gender of a user (tblUsers.gender)</summary>
    [ComVisible(true)]
    public enum Gender
    {
        /// <summary>
        /// The numbers are implicit: none = 0, male = 1, female = 2. Reordering changes them.
        /// </summary>
        none,
        male,
        female
    }

    /// <summary>kind of the node a user is assigned to in the organisation tree</summary>
    [ComVisible(true)]
    public enum OrgUnitNodeType
    {
        /// <summary>
        /// unassigned = 0 is the default, and node and leaf follow as 1 and 2.
        /// </summary>
        unassigned,
        node,
        leaf
    }
}
