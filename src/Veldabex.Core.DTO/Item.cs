/*
 * Carries one item's settings between the data layer and COM-visible callers as plain settable
 * properties, with no logic or checks of its own. Yes/no settings come in two shapes: byte
 * properties, which callers compare as numbers, and bool properties. Nullable properties keep a
 * missing value apart from zero or a default.
 */
using System;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.Core.DTO
{
    /// <summary>an item (learning content) as tblItems keeps it; flags the table holds as tinyint are bytes</summary>
    [ComVisible(true)]
    public class Item
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public int ItemTypeId { get; set; }
        /// <summary>
        /// A byte rather than a bool, so a test against true does not compile; compare it as a
        /// number.
        /// </summary>
        public byte IsExternal { get; set; }
        public int? LearningTypeId { get; set; }
        public string LearningContent { get; set; }
        public int? LanguageId { get; set; }
        public string Title { get; set; }
        public string TitleForLearners { get; set; }
        public string Description { get; set; }
        public string Tag { get; set; }
        public string Tag2 { get; set; }
        public int EducationTime { get; set; }
        public Guid? CertificateId { get; set; }
        /// <summary>
        /// None (0) means the item gives no certificate, so CertYearlyInterval and
        /// CertYearlyStartYear matter only for the calendar-yearly types.
        /// </summary>
        public CertificationType CertificationType { get; set; }
        /// <summary>
        /// Nullable byte, so an interval lies in 0 to 255 or is absent.
        /// </summary>
        public byte? CertYearlyInterval { get; set; }
        public short? CertYearlyStartYear { get; set; }
        public byte IsAvailableForLearners { get; set; }
        public byte IsVisibleInEducationCard { get; set; }
        public byte CanRescore { get; set; }
        public byte CanRescoreAfterExpiration { get; set; }
        public int? OverrideInitialMonths { get; set; }
        public int? OverrideSpanMonths { get; set; }
        public int? OverrideAlertSpanMonths { get; set; }
        public int? Override2ndAlertSpanWeeks { get; set; }
        public int? RequalificationPeriodType { get; set; }
        public int? RequalificationSpanMonths { get; set; }
        /// <summary>
        /// These three reminder template ids are not nullable, unlike
        /// BeginReminderVariantTemplateId, so each always carries some Guid.
        /// </summary>
        public Guid FirstReminderVariantTemplateId { get; set; }
        public Guid SecondReminderVariantTemplateId { get; set; }
        public Guid ExpirationReminderVariantTemplateId { get; set; }
        public Guid? BeginReminderVariantTemplateId { get; set; }
        public Guid? ManagerFirstReminderNotificationVariantId { get; set; }
        /// <summary>
        /// Nullable, so null (nothing stored) stays distinct from
        /// ManagerReCertNotificationRecipient.None (0).
        /// </summary>
        public ManagerReCertNotificationRecipient? ManagerFirstReminderNotificationRecipients { get; set; }
        public Guid? ManagerSecondReminderNotificationVariantId { get; set; }
        public ManagerReCertNotificationRecipient? ManagerSecondReminderNotificationRecipients { get; set; }
        public byte IsReadonly { get; set; }
        public int? RightGlobal { get; set; }
        public int OwnerId { get; set; }
        public bool IsLinkGenerated { get; set; }
        public bool IsInfoLinkGenerated { get; set; }
        public string ContentOwner { get; set; }
        public Guid? ImageFileId { get; set; }
        public string TrainerInfo { get; set; }
        public bool IsRateable { get; set; }
        public bool ShowRatingFromOthers { get; set; }
        public int? RatingReminderWeeks { get; set; }
        public int? DeleteAfterYears { get; set; }
        public bool HasEducationTimePrecondition { get; set; }
        public bool IsAvailableForEduCatalog { get; set; }
        public bool IsRestrictedByTargetGroup { get; set; }
        /// <summary>
        /// Null (no costs given) stays distinct from a cost of 0.
        /// </summary>
        public decimal? Costs { get; set; }
        public string CancellationPolicy { get; set; }
        public string Requirements { get; set; }
        public Guid? ContactId { get; set; }
        public bool IsPermissionRequired { get; set; }
        public int? MaximumParticipants { get; set; }
        public string InfoUrl { get; set; }
    }
}
