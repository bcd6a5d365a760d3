/*
 * Abstract base model for content-management items (videos, documents, themes, links, training
 * titles), holding their shared editable properties together with change tracking and validation.
 * A page calls InitPageData, which may run the overridable LoadDataFromDatabase. It then keeps a
 * clone in _originalModel when the concrete type implements ICloneable, and clears the changed
 * flag. Editing code marks changes with ChangeDetected and reads HasChanged. Validate defaults to
 * SimpleValidate, which only checks the title and builds its localized message through
 * InvalidResult.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Veldabex.BizObjects;
using Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// The common properties of the items of the content management (tests, trainings, documents ...).
    /// </summary>
    [Serializable]
    public abstract class ItemModel : Veldabex.BizObjects.Authorization.IAuthorized
    {
        /// <summary>
        /// One logger is shared by every instance of every derived model, because it is static.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(ItemModel));

        protected Guid _createdByMandator;
        protected DateTime? _created;
        protected string _createdBy = string.Empty;
        protected int? _createdByUserId;
        protected DateTime _versionCreated;
        protected string _versionCreatedBy = string.Empty;
        protected int? _versionCreatedByUserId;
        /// <summary>
        /// Snapshot taken in InitPageData. It stays null unless the concrete model implements
        /// ICloneable and its Clone returns an ItemModel.
        /// </summary>
        protected ItemModel _originalModel;
        /// <summary>
        /// Set only through ChangeDetected. It is cleared by InitPageData and by the base
        /// LoadDataFromDatabase and SaveDataToDatabase.
        /// </summary>
        private bool _changed;

        /// <summary>
        /// Each new model gets a fresh Guid even before it is loaded. Loading or assigning can
        /// replace it, and it may also be set to null.
        /// </summary>
        public Guid? Id { get; set; } = Guid.NewGuid();
        public ItemType ItemType { get; set; }
        public string Title { get; set; }
        public string TitleForLearners { get; set; }
        public string Description { get; set; }
        public Guid? CertificateId { get; set; }
        public string Tag { get; set; }
        public string Tag2 { get; set; }
        public int EducationTime { get; set; }
        public bool HasEducationTimePrecondition { get; set; }
        public int? LearningTypeId { get; set; }
        public string LearningContent { get; set; }
        public int? LanguageId { get; set; }
        public bool CanRescore { get; set; }
        public bool CanRescoreAfterExpiration { get; set; }
        public bool IsVisibleInEducationCard { get; set; }
        /// <summary>
        /// Starts as the shared DefaultAuthorization value instead of null.
        /// </summary>
        public Veldabex.BizObjects.Authorization.Authorization Authorization { get; set; } = Veldabex.BizObjects.Authorization.Authorization.DefaultAuthorization;
        /// <summary>
        /// These two defaults are virtual, so a derived item type can change the rights it starts
        /// with (read for org units, none globally here).
        /// </summary>
        public virtual Right OrgUnitRightDefaultValue => Right.read;
        public virtual Right GlobalRightDefaultValue => Right.none;
        public string CancellationPolicy { get; set; }
        public int? ContactId { get; set; }
        public ContactInformation ContactInformation { get; set; } = new ContactInformation();
        public decimal? Costs { get; set; }
        public List<Guid> ExcludedRatingCategories { get; set; } = new List<Guid>();
        public Guid? ImageFileId { get; set; }
        public bool IsLinkGenerated { get; set; }
        public bool IsInfoLinkGenerated { get; set; }
        public bool IsAvailableForEduCatalog { get; set; }
        public bool IsAvailableForLearners { get; set; }
        public bool IsExternal { get; set; }
        public bool IsPermissionRequired { get; set; }
        public bool IsRateable { get; set; }
        public bool IsRestrictedByTargetGroup { get; set; }
        public bool ItemTypeIsExpirable { get; set; }
        public bool ShowRatingFromOthers { get; set; }
        public int? MaximumParticipants { get; set; }
        public List<int> RecertificationExcludedTargetGroups { get; set; } = new List<int>();
        public string Requirements { get; set; }
        public Dictionary<int, string> SelectedTargetGroups { get; set; } = new Dictionary<int, string>();
        public List<Guid> SelectedOUsForEduCatalog { get; set; } = new List<Guid>();
        public string TrainerInfo { get; set; }
        public int? DeleteAfterYears { get; set; }
        public int? RatingReminderWeeks { get; set; }
        public int? StatusOverrideSpanMonths { get; set; }
        public int? StatusOverrideAlertSpanMonths { get; set; }
        public int? StatusOverrideInitialSpanMonths { get; set; }
        public int? StatusOverride2ndAlertSpanWeeks { get; set; }
        public int? RequalificationPeriodType { get; set; }
        public int? RequalificationSpanMonths { get; set; }
        public Guid? FirstReminderVariantTemplateId { get; set; }
        public Guid? SecondReminderVariantTemplateId { get; set; }
        public Guid? ExpirationReminderVariantTemplateId { get; set; }
        public Guid? BeginReminderVariantTemplateId { get; set; }
        public CertificationType CertificationType { get; set; }
        public int? CertYearlyInterval { get; set; }
        public int? CertYearlyStartYear { get; set; }
        public Guid? ManagerFirstReminderNotificationVariantId { get; set; }
        public ManagerReCertNotificationRecipient? ManagerFirstReminderNotificationRecipients { get; set; }
        public Guid? ManagerSecondReminderNotificationVariantId { get; set; }
        public ManagerReCertNotificationRecipient? ManagerSecondReminderNotificationRecipients { get; set; }
        public string ContentOwner { get; set; }
        public string InfoUrl { get; set; }
        public Dictionary<Guid, int> ModuleAssignments { get; set; } = new Dictionary<Guid, int>();
        /// <summary>
        /// Each Original*Assignments dictionary sits beside its live counterpart. Both start empty,
        /// so comparing them before loading finds no difference.
        /// </summary>
        public Dictionary<Guid, int> OriginalModuleAssignments { get; set; } = new Dictionary<Guid, int>();
        public Dictionary<Guid, int> QualificationAssignments { get; set; } = new Dictionary<Guid, int>();
        public Dictionary<Guid, int> OriginalQualificationAssignments { get; set; } = new Dictionary<Guid, int>();
        public Dictionary<Guid, int> TopicAreaAssignments { get; set; } = new Dictionary<Guid, int>();
        public Dictionary<Guid, int> OriginalTopicAreaAssignments { get; set; } = new Dictionary<Guid, int>();
        public int? Version { get; set; }
        public int? MainVersion { get; set; }
        public DateTime VersionCreated { get { return _versionCreated; } set { _versionCreated = value; } }
        /// <summary>
        /// This property and the next two are read-only to callers. Only derived classes can set
        /// their backing fields.
        /// </summary>
        public Guid CreatedByMandator { get { return _createdByMandator; } }
        public string VersionCreatedBy { get { return _versionCreatedBy; } }
        public int? VersionCreatedByUserid { get { return _versionCreatedByUserId; } }

        /// <summary>
        /// True when a property changed since the model was loaded.
        /// </summary>
        public virtual bool HasChanged
        {
            // Derived classes may override this to add their own checks. The base version reports
            // only the flag.
            get { return _changed; }
        }

        public void ChangeDetected()
        {
            _changed = true;
        }

        /// <summary>
        /// Prepares the model for a page: loads it from the database when asked and keeps a copy to detect changes.
        /// </summary>
        public void InitPageData(AppUser currentUser, bool loadFromDatabase)
        {
            // Loading comes before the clone, so the snapshot holds the loaded values and not the
            // defaults.
            if (loadFromDatabase)
                LoadDataFromDatabase(currentUser);
            // The "as" casts yield null when the type does not implement ICloneable or Clone
            // returns something that is not an ItemModel, so the snapshot is simply absent.
            _originalModel = (this as ICloneable)?.Clone() as ItemModel;
            // The copy is given this model's Id, so the snapshot keeps the same identity even if
            // Clone gave it a new Guid.
            if (_originalModel != null)
                _originalModel.Id = Id;
            // Cleared last, so nothing set during loading or cloning counts as a user change.
            _changed = false;
        }

        /// <summary>
        /// The base implementation loads nothing and only clears the flag. Overrides fill the
        /// properties.
        /// </summary>
        protected virtual void LoadDataFromDatabase(AppUser currentUser)
        {
            _changed = false;
        }

        /// <summary>
        /// Here the base only clears the flag, so a save counts as the point where there are no
        /// pending changes.
        /// </summary>
        protected virtual void SaveDataToDatabase(AppUser currentUser)
        {
            _changed = false;
        }

        /// <summary>
        /// Checks the properties all items need.
        /// </summary>
        public IEnumerable<ValidationResult> SimpleValidate(ValidationContext validationContext, AppUser currentUser)
        {
            List<ValidationResult> result = new List<ValidationResult>();
            // An empty, whitespace-only or null title is an error. This is the only check in the
            // base validation.
            if (string.IsNullOrWhiteSpace(Title))
                result.Add(InvalidResult("General.Messages.Title.Empty", "Title", currentUser));
            return result;
        }

        /// <summary>
        /// Overrides can add item-specific checks. By default the result equals SimpleValidate.
        /// </summary>
        public virtual IEnumerable<ValidationResult> Validate(ValidationContext validationContext, AppUser currentUser)
        {
            return SimpleValidate(validationContext, currentUser);
        }

        protected ValidationResult InvalidResult(string resourceKey, string memberName, AppUser currentUser)
        {
            // The message text is looked up for currentUser's resources, and the result points at
            // the single named member.
            return new ValidationResult(currentUser.ResourceString(resourceKey), new[] { memberName });
        }
    }

    /// <summary>
    /// Contact person of an item.
    /// </summary>
    [Serializable]
    public class ContactInformation
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string TelephoneNumber { get; set; }
        public string Description { get; set; }
        public Guid? Foto_file_id { get; set; }
    }
}
