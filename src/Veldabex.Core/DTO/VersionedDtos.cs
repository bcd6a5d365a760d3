using System;
using System.Runtime.InteropServices;

namespace Veldabex.Core.DTO
{
    /// <summary>an education offer, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class EduOffer
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>the structure (chapters, SCOs) of a theme, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class ThemeStructure
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>the target groups excluded from the recertification of an item, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class RecertificationExcludedTargetGroups
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>an external item (a learning content held outside the platform), in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class ExternalItem
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>a target group, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class TargetGroup
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>the rights the organisation units have on a target group, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class TargetGroupOUPermission
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>a qualification, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class Qualification
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>the items assigned to a qualification, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class QualificationItems
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>the target groups assigned to a qualification, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class QualificationTargetGroups
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }
}
