/*
 * Holds the filters of an education history search. One constructor targets a single user, and the
 * other targets the users of organisation units and target groups. Every other filter starts at
 * All, and Area starts at AdminTool, until it is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;
using Veldabex.Core.Enums.Filtering;

namespace Veldabex.Core.DTO.Filters
{
    /// <summary>the filters of an education history: one user, or the users of organisation units and target groups</summary>
    [ComVisible(true)]
    public class SearchOptions
    {
        /// <summary>
        /// The unit and group lists keep their empty initial lists.
        /// </summary>
        public SearchOptions(int userId, bool optionMode)
        {
            UserId = userId;
            OptionMode = optionMode;
        }

        /// <summary>
        /// Null lists become empty lists, so callers can enumerate them without null checks; UserId
        /// stays null here.
        /// </summary>
        public SearchOptions(List<Guid> orgUnits, List<int> targetGroups, bool optionMode)
        {
            OrgUnits = orgUnits ?? new List<Guid>();
            TargetGroups = targetGroups ?? new List<int>();
            OptionMode = optionMode;
        }

        /// <summary>
        /// Null unless set directly or by the single user constructor.
        /// </summary>
        public int? UserId { get; set; }
        public List<Guid> OrgUnits { get; set; } = new List<Guid>();
        public List<int> TargetGroups { get; set; } = new List<int>();
        public bool OptionMode { get; set; }
        public EducationCardArea Area { get; set; } = EducationCardArea.AdminTool;
        public ItemType Types { get; set; } = ItemType.All;
        public ItemsStatus Status { get; set; } = ItemsStatus.All;
        public Assignment AssignmentMode { get; set; } = Assignment.All;
        public Certificate Certificate { get; set; } = Certificate.All;
        public bool OULeafManagersOnly { get; set; }
        public bool IsAuthorizedForAllTgsContent { get; set; }
        public string GlobalFilter { get; set; }
    }
}
