using System.Runtime.InteropServices;

namespace Veldabex.BizObjects
{
    /// <summary>what the availability of an object (forum, message, data exchange area) depends on</summary>
    [ComVisible(true)]
    public class BODependencies
    {
        /// <summary>column dependencyType_id: none, or the target groups of the object</summary>
        public enum DependencyTypeId
        {
            None = 0,
            TargetGroup = 1
        }
    }

    /// <summary>the sort orders of the data exchange areas list (passed to the stored procedure as number)</summary>
    [ComVisible(true)]
    public enum DataExchangeSortSpec
    {
    }
}
