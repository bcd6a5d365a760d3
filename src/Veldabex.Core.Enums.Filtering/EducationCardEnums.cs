using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums.Filtering
{
    /// <summary>status filter of the education history (All: no filter)</summary>
    [ComVisible(true)]
    public enum ItemsStatus
    {
        /// <summary>
        /// All = 0 is the default, so an unset status filter filters nothing.
        /// </summary>
        All = 0,
        Passed = 1
    }

    /// <summary>assignment filter of the education history (All: no filter)</summary>
    [ComVisible(true)]
    public enum Assignment
    {
        All = 0
    }

    /// <summary>certificate filter of the education history (All: no filter)</summary>
    [ComVisible(true)]
    public enum Certificate
    {
        All = 0
    }

    /// <summary>where the education history is shown</summary>
    [ComVisible(true)]
    public enum EducationCardArea
    {
        /// <summary>
        /// AdminTool = 0 is the default area of SearchOptions.
        /// </summary>
        AdminTool = 0,
        LearnerDesktop = 1
    }
}

namespace Veldabex.Core.Enums.Sorting
{
    /// <summary>sort orders of the education history (education card)</summary>
    [ComVisible(true)]
    public enum EducationCard
    {
        /// <summary>
        /// StartDateDesc = 0 is the default sort order.
        /// </summary>
        StartDateDesc = 0,
        StartDateAsc = 1
    }
}
