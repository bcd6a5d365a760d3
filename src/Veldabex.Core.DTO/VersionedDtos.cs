using System;
using System.Runtime.InteropServices;

namespace Veldabex.Core.DTO
{
    /// <summary>an education offer, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class EduOffer
    {
        /// <summary>
        /// Id and Version together name one version, so the same Id appears once per version.
        /// </summary>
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
        public string Target { get; set; }
        /// <summary>
        /// Both dates are nullable, so an external item may have no start or no end.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Location { get; set; }
        public string CourseUnits { get; set; }
        public string Organizer { get; set; }
        /// <summary>
        /// Null when the external item has no category.
        /// </summary>
        public Guid? ExternalItemCategoryId { get; set; }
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

    /// <summary>a link, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class Link
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// MandatorId is a plain Guid and reads Guid.Empty when unset, while CategoryId may be
        /// null.
        /// </summary>
        public Guid MandatorId { get; set; }
        public Guid? CategoryId { get; set; }
        public string Url { get; set; }
    }

    /// <summary>a document, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class Document
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>a theme, in a version (its data access creates and removes temporary versions by id and version)</summary>
    [ComVisible(true)]
    public class Theme
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>a video, in a version (sp_GetVideo)</summary>
    [ComVisible(true)]
    public class Video
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public Guid MandatorId { get; set; }
        /// <summary>
        /// When unset, PlatformTypeInfo reads VideoPlatformType.None (0).
        /// </summary>
        public Enums.VideoPlatformType PlatformTypeInfo { get; set; }
        public string EmbeddingCode { get; set; }
        /// <summary>
        /// Units are as named: a percentage and a count of seconds.
        /// </summary>
        public int ThresholdPercent { get; set; }
        public int DurationSeconds { get; set; }
        public string LearningObjective { get; set; }
        /// <summary>
        /// Custom properties stay a JSON string and are not parsed here.
        /// </summary>
        public string CustomPropertiesJson { get; set; }
    }

    /// <summary>a module (course), in a version (sp_GetModule; sp_CreateModuleTempVersion copies it)</summary>
    [ComVisible(true)]
    public class Module
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public Guid MandatorId { get; set; }
        /// <summary>
        /// TimeRestrictionType is an int, not an enum, so its values are not checked here. The week
        /// and date limits are all nullable.
        /// </summary>
        public int TimeRestrictionType { get; set; }
        public int? AvailableFromWeeks { get; set; }
        public int? AvailableToWeeks { get; set; }
        public DateTime? AvailableFrom { get; set; }
        public DateTime? AvailableTo { get; set; }
        public int ScoringMode { get; set; }
        public bool AddItemScoreToModuleScore { get; set; }
        public string Participants { get; set; }
        public string CourseUnits { get; set; }
        public string Trainers { get; set; }
        public string Target { get; set; }
        public bool ShowInAppointments { get; set; }
        public bool NotificationEnabled { get; set; }
        /// <summary>
        /// Notification spans are in weeks and may be null.
        /// </summary>
        public int? NotificationStartWeeks { get; set; }
        public int? NotificationEndWeeks { get; set; }
        public int? RepeatNotificationInWeeks { get; set; }
        public bool AvailabilityNotificationEnabled { get; set; }
        public bool CountAllTrainingTitlesForStatus { get; set; }
        public bool IsCurriculum { get; set; }
        public int ViewMode { get; set; }
        public int LearningPathBackgroundType { get; set; }
        /// <summary>
        /// ChatId is not nullable, so it reads Guid.Empty when unset.
        /// </summary>
        public Guid ChatId { get; set; }
    }
}
