using System;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.Core.DTO
{
    /// <summary>an organisation unit a user is assigned to</summary>
    [ComVisible(true)]
    public class OrgUnitPosition
    {
        public Guid OrganisationUnitId { get; set; }
        public string OrgUnitPath { get; set; }
        /// <summary>
        /// When unset, NodeType reads unassigned, the first member (0).
        /// </summary>
        public OrgUnitNodeType NodeType { get; set; }
    }
}
