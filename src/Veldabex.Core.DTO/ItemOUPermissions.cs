using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Veldabex.Core.DTO
{
    /// <summary>the rights the organisation units have on an item (organisation unit id → right), in a version</summary>
    [ComVisible(true)]
    public class ItemOUPermissions
    {
        public Guid ItemId { get; set; }
        /// <summary>
        /// Keyed by organisation unit id, so each unit holds exactly one right. Starts empty and is
        /// never null unless replaced.
        /// </summary>
        public Dictionary<Guid, int> Permissions { get; set; } = new Dictionary<Guid, int>();
        public int Version { get; set; }
    }
}
