/*
 * Plain record of one item's placement in a module at a given assignment version. ModuleId and
 * ItemId identify the pair, Version marks the assignment version, and the remaining flags and
 * dates carry how the item is shown and whether it is a precondition. It holds no logic.
 */
using System;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// An item assigned to a module, in a version of the module's assignments.
    /// </summary>
    [Serializable]
    public class ModuleItem
    {
        public int Id { get; set; }
        public Guid ModuleId { get; set; }
        public Guid ItemId { get; set; }
        public int Version { get; set; }
        public bool Hidden { get; set; }
        public bool ManualStart { get; set; }
        public DateTime? AvailableFrom { get; set; }
        public DateTime? AvailableTo { get; set; }
        public bool ShowInAppointments { get; set; }
        /// <summary>
        /// Gives the item's position among the module's items.
        /// </summary>
        public int SortOrder { get; set; }
        public bool IsPrecondition { get; set; }
        public bool DependsOnPreconditions { get; set; }
        public bool IsOptional { get; set; }
    }
}
