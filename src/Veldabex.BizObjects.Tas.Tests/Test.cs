/*
 * Holds every setting of one test: run mode, print and result options, pass thresholds, grades,
 * and the ordered list of test parts whose question blocks and pools hold the questions. Most
 * property setters call ChangeDetected only when the value really differs, and HasChanged adds a
 * view comparison against the original model on top of the base check. LoadTestData copies a whole
 * test field by field and deep-clones grades, parts and the frozen session; the copy constructor,
 * Clone and LoadDataFromDatabase all rely on it. Persistence runs through DataLayerDb in Save and
 * LoadDataFromDatabase. ToXml with ItemToXml, and FromXml, map the object to and from a custom XML
 * element whose attribute and tag names come from the constants below.
 */
namespace Veldabex.BizObjects.Tas.Tests {
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Data;
    using System.Linq;
    using System.Xml;
    using Veldabex.BizObjects.Tas.Categories;
    using Veldabex.BizObjects.Tas.Comparers;
    using Veldabex.BizObjects.Tas.DataLayers;
    using Veldabex.BizObjects.Tas.Questions;
    using Veldabex.Core.Enums;
    using Veldabex.Web.Model.AdminTool.ContentManagement;
    using WELRODOR.Utils;

    /// <summary>
    /// Serializable test model built on ItemModel, so catalogue data such as title, description,
    /// visibility and certification settings travel with the test-specific settings declared here.
    /// </summary>
    [Serializable]
    public class Test : ItemModel, IXmlSerializable, ICloneable {
        /// <summary>
        /// Shared logger that LoadDataFromDatabase uses to report an empty id or a record that
        /// could not be fetched.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(Test));
        /// <summary>
        /// The declaration order matters: Exercise and Exam come before Poll, and several members
        /// test Mode &lt; Poll or Mode &gt;= Poll to tell scored runs from Poll and Feedback runs.
        /// </summary>
        [Serializable]
        public enum TestMode { Exercise, Exam, Poll, Feedback }

        /// <summary>
        /// Stored and read as its integer value by ToXml and FromXml, so the member order is part
        /// of the XML format.
        /// </summary>
        [Serializable]
        public enum TestResultCalulcationMode { Summary, BySubjectGroup }

        /// <summary>
        /// The ordering that QuestionOrdering derives from the mix and manual-ordering flags; it is
        /// handed to question blocks when reference session questions are built.
        /// </summary>
        [Serializable]
        public enum MixQuestionsMode { NoMixing, MixQuestions, OrderQuestions }

        /// <summary>
        /// Values are none = 0, MonitoringAndLearnerDesktop = 1, MonitoringOnly = 2, and NoOutput
        /// is a second name for none. ToXml writes the integer, and FromXml also accepts a boolean,
        /// mapping True to 1 and False to 0.
        /// </summary>
        [Serializable]
        public enum EnumPrintResultDetails { none, MonitoringAndLearnerDesktop, MonitoringOnly, NoOutput = none }

        #region Model Properties
        /// <summary>
        /// Plain flag with no change tracking, so setting it never makes HasChanged true.
        /// </summary>
        private bool _isReadFromCache;

        /// <summary>
        /// Like the other NotViewEquatable members with plain setters, assigning this does not call
        /// ChangeDetected.
        /// </summary>
        [NotViewEquatable]
        public bool IsReadFromCache {
            get { return _isReadFromCache; }
            set { _isReadFromCache = value; }
        }
        #region Versioning

        /// <summary>
        /// Backing field of Mode; a new test starts as Exercise because that member has the value
        /// 0.
        /// </summary>
        private TestMode _mode;
        /// <summary>
        /// Plain accessor over the version timestamp; LoadItemDataFromCache fills the backing field
        /// directly and ItemToXml writes it as the VersionCreated attribute.
        /// </summary>
        [NotViewEquatable]
        public DateTime VersionCreated {
            get { return _versionCreated; }
            set { _versionCreated = value; }
        }

        /// <summary>
        /// The copy constructor sets this to the new Id, CloneSynchronized restores the source's
        /// value, New(Guid) and FromXml set it explicitly, and LoadDataFromDatabase takes it from
        /// the fetched record.
        /// </summary>
        [NotViewEquatable]
        public Guid CreationId {
            get { return _creationId; }
            set { _creationId = value; }
        }
        #endregion

        #region CommonViewProperties

        /// <summary>
        /// Kept in the _createdByMandator field. FromXml reads it from the mandator_id attribute,
        /// and it is passed as the owner when an embedded contact photo has to be uploaded.
        /// </summary>
        [NotViewEquatable]
        public Guid MandatorId {
            get { return this._createdByMandator; }
            set { this._createdByMandator = value; }
        }
        #region CreatedAndModified
        /// <summary>
        /// The audit accessors from here down assign their fields directly and never call
        /// ChangeDetected, so loading audit data does not count as an edit.
        /// </summary>
        [NotViewEquatable]
        public string CreatedBy {
            get { return _createdBy; }
            set { this._createdBy = value; }
        }

        /// <summary>
        /// Written to XML twice, as author and as createdBy_user_id. It also serves as the
        /// uploading user for a contact photo during FromXml, with 0 when it is null.
        /// </summary>
        [NotViewEquatable]
        public int? CreatedByUserId {
            get { return this._createdByUserId; }
            set { this._createdByUserId = value; }
        }


        /// <summary>
        /// ToXml writes a null value as an empty attribute, and FromXml turns an empty attribute
        /// back into null.
        /// </summary>
        [NotViewEquatable]
        public DateTime? Created {
            get { return this._created; }
            set { this._created = value; }
        }

        [NotViewEquatable]
        public DateTime? Deleted {
            get { return this._deleted; }
            set { this._deleted = value; }
        }

        [NotViewEquatable]
        public string DeletedBy {
            get { return _deletedBy; }
            set { this._deletedBy = value; }
        }

        [NotViewEquatable]
        public int? DeletedByUserId {
            get { return this._deletedByUserId; }
            set { this._deletedByUserId = value; }
        }

        /// <summary>
        /// Serialized under both the updated and the modified attribute names. FromXml reads both,
        /// and the modified attribute is read second, so its value wins.
        /// </summary>
        [NotViewEquatable]
        public DateTime? Modified {
            get { return this._modified; }
            set { this._modified = value; }
        }
        [NotViewEquatable]
        public string ModifiedBy {
            get { return _modifiedBy; }
            set { this._modifiedBy = value; }
        }
        [NotViewEquatable]
        public int? ModifiedByUserId {
            get { return this._modifiedByUserId; }
            set { this._modifiedByUserId = value; }
        }

        /// <summary>
        /// The by-name strings start as empty strings rather than null, so a fresh test writes
        /// empty attributes for them.
        /// </summary>
        private DateTime? _modified;
        private int? _modifiedByUserId;
        private string _modifiedBy = string.Empty;
        private DateTime? _deleted;
        private int? _deletedByUserId;

        private String _deletedBy = string.Empty;
        #endregion

        #endregion

        /// <summary>
        /// The mode decides how several other members behave: MixAnswerPartOrder is forced false
        /// and the learnway default is off for Poll and Feedback, and the MaximumExecutions
        /// validation runs only for Exercise and Exam.
        /// </summary>
        public TestMode Mode {
            get { return this._mode; }
            set {
                if (this._mode != value) {
                    this.ChangeDetected();
                    this._mode = value;
                }
            }
        }
        /// <summary>
        /// Nullable mode with a plain setter and no change tracking, unlike Mode.
        /// </summary>
        [NotViewEquatable]
        public TestMode? LastTestMode {
            get { return this._lastTestMode; }
            set { this._lastTestMode = value; }
        }

        private TestMode? _lastTestMode;

        /// <summary>
        /// Object.Equals copes with either side being null and uses the text type's own equality,
        /// so assigning an equal footer raises no change. ToXml writes the footer only when it is
        /// not null.
        /// </summary>
        public PlainMultilingualText PrintFooterLeft {
            get { return this._printFooterLeft; }
            set {
                if (!Object.Equals(this._printFooterLeft, value)) {
                    this.ChangeDetected();
                    this._printFooterLeft = value;
                }
            }
        }
        public PlainMultilingualText PrintFooterRight {
            get { return this._printFooterRight; }
            set {
                if (!Object.Equals(this._printFooterRight, value)) {
                    this.ChangeDetected();
                    this._printFooterRight = value;
                }
            }
        }
        /// <summary>
        /// Same pattern as most setters in this class: ChangeDetected runs before the store and
        /// only when the new value differs, so re-assigning the current value leaves the change
        /// state alone.
        /// </summary>
        public bool PrintPageNumbers {
            get { return this._printPageNumbers; }
            set {
                if (this._printPageNumbers != value) {
                    this.ChangeDetected();
                    this._printPageNumbers = value;
                }
            }
        }
        public bool ShowWrongQuestions {
            get { return this._showWrongQuestions; }
            set {
                if (this._showWrongQuestions != value) {
                    this.ChangeDetected();
                    this._showWrongQuestions = value;
                }

            }
        }
        /// <summary>
        /// Defaults to 2 and has no range check. FromXml reads it with Convert.ToInt16, so text
        /// outside the short range fails there with an ArgumentException.
        /// </summary>
        public int ColumnsPerPrintPage {
            get { return this._columnsPerPrintPage; }
            set {
                if (this._columnsPerPrintPage != value) {
                    this.ChangeDetected();
                    this._columnsPerPrintPage = value;
                }
            }
        }

        /// <summary>
        /// Hides the base property. The getter falls back to Title whenever the stored learner
        /// title is null or empty, so readers never see an empty value while Title is set. The
        /// setter compares and stores the raw base value.
        /// </summary>
        public new string TitleForLearners {
            get {
                if (!string.IsNullOrEmpty(base.TitleForLearners)) {
                    return base.TitleForLearners;
                }
                return Title;
            }
            set {
                if (base.TitleForLearners != value) {
                    ChangeDetected();
                    base.TitleForLearners = value;
                }
            }
        }

        /// <summary>
        /// ToXml writes the text element only when it is not null; FromXml reads it with
        /// ReadElementContentAsString, so markup-free text round-trips exactly.
        /// </summary>
        public string StartPageText {
            get { return this._startPageText; }
            set {
                if (this._startPageText != value) {
                    this.ChangeDetected();
                    this._startPageText = value;
                }
            }
        }
        public string ResultPageText {
            get { return this._resultPageText; }
            set {
                if (this._resultPageText != value) {
                    this.ChangeDetected();
                    this._resultPageText = value;
                }
            }
        }
        /// <summary>
        /// Defaults to true. It is serialized under the tag UseStartPageText, which differs from
        /// the property name.
        /// </summary>
        public bool UseStandardStartPageText {
            get { return this._useStandardStartPageText; }
            set {
                if (this._useStandardStartPageText != value) {
                    this.ChangeDetected();
                    this._useStandardStartPageText = value;
                }
            }
        }
        public bool UseStandardResultPageText {
            get { return this._useStandardResultPageText; }
            set {
                if (this._useStandardResultPageText != value) {
                    this.ChangeDetected();
                    this._useStandardResultPageText = value;
                }
            }
        }

        /// <summary>
        /// The stored flag only takes effect for Exercise and Exam. For Poll and Feedback the
        /// getter returns false whatever is stored, while the setter still records the value.
        /// </summary>
        public bool MixAnswerPartOrder {
            get { return this.Mode < TestMode.Poll ? this._mixAnswerPartOrder : false; }
            set {
                if (this._mixAnswerPartOrder != value) {
                    this.ChangeDetected();
                    this._mixAnswerPartOrder = value;
                }
            }
        }

        /// <summary>
        /// Only consulted by QuestionOrdering when answer-part mixing is off.
        /// </summary>
        public bool ManualOrdering {
            get { return this._manualOrdering; }
            set {
                if (this._manualOrdering != value) {
                    this.ChangeDetected();
                    this._manualOrdering = value;
                }
            }
        }

        /// <summary>
        /// Reads the backing fields, not the MixAnswerPartOrder property, so mixing wins over
        /// manual ordering regardless of Mode. For example, mix true and manual true gives
        /// MixQuestions; mix false and manual true gives OrderQuestions; both false gives NoMixing.
        /// </summary>
        [NotViewEquatable]
        public MixQuestionsMode QuestionOrdering {
            get {
                return this._mixAnswerPartOrder ? MixQuestionsMode.MixQuestions :
                    this._manualOrdering ? MixQuestionsMode.OrderQuestions : MixQuestionsMode.NoMixing;
            }
        }

        /// <summary>
        /// Null is accepted and negatives throw, but only when the value differs from the current
        /// one. Validation later checks it against CheckLRbeforeExecution.
        /// </summary>
        public int? MaximumExecutions {
            get { return this._maximumExecutions; }
            set {
                if (this._maximumExecutions != value) {
                    if (value != null && value < 0) {
                        throw new ArgumentOutOfRangeException("Maximum number of executions can't be negative.");
                    }
                    this.ChangeDetected();
                    this._maximumExecutions = value;
                }
            }
        }
        /// <summary>
        /// Same rule as MaximumExecutions: null or zero and above is accepted, a negative value
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public int? MaximumAnswerAttempts {
            get { return this._maximumAnswerAttempts; }
            set {
                if (this._maximumAnswerAttempts != value) {
                    if (value != null && value < 0) {
                        throw new ArgumentOutOfRangeException("Maximum number of question attempts can't be negative.");
                    }
                    this.ChangeDetected();
                    this._maximumAnswerAttempts = value;
                }

            }
        }
        public bool ShowSolution {
            get { return this._showSolution; }
            set {
                if (this._showSolution != value) {
                    this.ChangeDetected();
                    this._showSolution = value;
                }

            }
        }

        public bool ShowProgressBar {
            get { return this._showProgressBar; }
            set {
                if (this._showProgressBar != value) {
                    this.ChangeDetected();
                    this._showProgressBar = value;
                }
            }
        }
        /// <summary>
        /// With more than one part the limit is the sum of the part limits, and it falls back to
        /// the stored value as soon as any part has none. For example, parts of 20 and 30 minutes
        /// give 50, while parts of 20 and null return _timeLimit. With zero or one part only the
        /// stored value counts.
        /// </summary>
        public int? TimeLimit {
            get {
                if (this.TestParts.Count > 1) {
                    var sum = 0;
                    foreach (var tp in this.TestParts) {
                        if (tp.TimeLimit == null) {
                            return this._timeLimit;             //if there's >1 testpart and one doesn't have a limit then the whole test hasn't a limit
                        }
                        sum += (int)tp.TimeLimit;
                    }
                    return sum;
                } else {
                    return this._timeLimit;
                }
            }
            // Validation and the change notice happen only when the value differs. Here the store
            // comes before ChangeDetected, the reverse of most setters.
            set {
                if (this._timeLimit != value) {
                    // Lifted comparison: for null, value >= 0 is false but value == null is true,
                    // so null passes and only negative numbers throw.
                    if (!(value >= 0 || value == null)) {
                        throw new ArgumentOutOfRangeException(
                            "A test's time limit must either be null (not set) or >= 0 minutes)");
                    }
                    // Stored even when the test has several parts; the getter then ignores it
                    // unless some part lacks its own limit.
                    this._timeLimit = value;
                    this.ChangeDetected();
                }

            }
        }
        public bool ShowResultBulb {
            get { return this._showResultBulb; }
            set {
                if (this._showResultBulb != value) {
                    this.ChangeDetected();
                    this._showResultBulb = value;
                }
            }
        }
        public bool EnableTestPartSelection {
            get { return this._enableTestPartSelection; }
            set {
                if (this._enableTestPartSelection != value) {
                    this.ChangeDetected();
                    this._enableTestPartSelection = value;
                }
            }
        }
        public bool ShowRevision {
            get { return this._showRevision; }
            set {
                if (this._showRevision != value) {
                    this.ChangeDetected();
                    this._showRevision = value;
                }
            }
        }
        public bool ShowResults {
            get { return this._showResults; }
            set {
                if (this._showResults != value) {
                    this.ChangeDetected();
                    this._showResults = value;
                }
            }
        }
        public bool EnableResultPrinting {
            get { return this._enableResultPrinting; }
            set {
                if (this._enableResultPrinting != value) {
                    this.ChangeDetected();
                    this._enableResultPrinting = value;
                }
            }
        }
        /// <summary>
        /// ToXml writes the integer value of the enum; FromXml accepts either that integer or a
        /// boolean.
        /// </summary>
        public EnumPrintResultDetails PrintResultDetails {
            get { return this._printResultDetails; }
            set {
                if (this._printResultDetails != value) {
                    this.ChangeDetected();
                    this._printResultDetails = value;
                }
            }
        }

        public bool PrintCertificate {
            get { return this._printCertificate; }
            set {
                if (this._printCertificate != value) {
                    this.ChangeDetected();
                    this._printCertificate = value;
                }
            }
        }
        /// <summary>
        /// On a real change it also sets IsAvailableForLearners to the opposite value, so a
        /// printer-only test is withdrawn from learners. Assigning the current value leaves
        /// availability untouched.
        /// </summary>
        public bool PrinterOnly {
            get { return this._printerOnly; }
            set {
                if (this._printerOnly != value) {
                    this.ChangeDetected();
                    this._printerOnly = value;
                    IsAvailableForLearners = !value;
                }
            }
        }
        /// <summary>
        /// Defaults to true and is round-tripped as a boolean element.
        /// </summary>
        public bool SaveStatisticalInformations {
            get { return this._saveStatisticalInformations; }
            set {
                if (this._saveStatisticalInformations != value) {
                    this.ChangeDetected();
                    this._saveStatisticalInformations = value;
                }
            }
        }

        public bool IsTemplate {
            get { return this._isTemplate; }
            set {
                if (this._isTemplate != value) {
                    this.ChangeDetected();
                    this._isTemplate = value;
                }
            }
        }

        /// <summary>
        /// A percentage from 0 to 100 inclusive, default 50. The check sits inside the
        /// changed-and-not-null branch, so assigning null is silently ignored and the old value
        /// stays; there is no way to clear it through this setter.
        /// </summary>
        public int? SummaryPassingThreshold {
            get { return this._summaryPassingThreshold; }
            set {
                // Because of the value != null part of the condition, null never reaches the range
                // check or the store.
                if (this._summaryPassingThreshold != value && value != null) {
                    if (value != null && (value < 0 || value > 100)) {
                        throw new ArgumentOutOfRangeException("SummaryPassingThreshold must be between 0 and 100, as it is a percentage value");
                    }
                    this.ChangeDetected();
                    this._summaryPassingThreshold = value;
                }
            }
        }
        /// <summary>
        /// Same rules as SummaryPassingThreshold, with a default of 30: 0 to 100 inclusive, and
        /// null assignments ignored.
        /// </summary>
        public int? MainSubjectGroupThreshold {
            get { return this._mainSubjectGroupThreshold; }
            set {
                if (this._mainSubjectGroupThreshold != value && value != null) {
                    if (value != null && (value < 0 || value > 100)) {
                        throw new ArgumentOutOfRangeException("MainSubjectGroupThreshold must be between 0 and 100, as it is a percentage value");
                    }
                    this.ChangeDetected();
                    this._mainSubjectGroupThreshold = value;
                }
            }
        }
        /// <summary>
        /// Same rules again, default 50; the exception message spells the name slightly differently
        /// from the property.
        /// </summary>
        public int? OtherSubjectGroupsThreshold {
            get { return this._otherSubjectGroupsThreshold; }
            set {
                if (this._otherSubjectGroupsThreshold != value && value != null) {
                    if (value != null && (value < 0 || value > 100)) {
                        throw new ArgumentOutOfRangeException("OtherSubjectGroupThreshold must be between 0 and 100, as it is a percentage value");
                    }
                    this.ChangeDetected();
                    this._otherSubjectGroupsThreshold = value;
                }
            }
        }
        /// <summary>
        /// GetQuestionCount asks the frozen session for a count only while this is true and a
        /// session is present.
        /// </summary>
        public bool Frozen {
            get { return this._frozen; }
            set {
                if (this._frozen != value) {
                    this.ChangeDetected();
                    this._frozen = value;
                }
            }
        }
        public bool ConsiderLearningTargets {
            get { return this._considerLearningTargets; }
            set {
                if (this._considerLearningTargets != value) {
                    this.ChangeDetected();
                    this._considerLearningTargets = value;
                }
            }
        }
        public bool ConsiderExcludingQuestions {
            get { return this._considerExcludingQuestions; }
            set {
                if (this._considerExcludingQuestions != value) {
                    this.ChangeDetected();
                    this._considerExcludingQuestions = value;
                }
            }
        }
        /// <summary>
        /// Round-tripped as an integer, so values depend on the enum's member order.
        /// </summary>
        public TestResultCalulcationMode ResultCalculationMode {
            get { return this._resultCalculationMode; }
            set {
                if (this._resultCalculationMode != value) {
                    this.ChangeDetected();
                    this._resultCalculationMode = value;
                }
            }
        }
        /// <summary>
        /// When set, this is serialized with the Grades list written next to it; the grades
        /// themselves are kept regardless of this flag.
        /// </summary>
        public bool UseGrading {
            get { return this._useGrading; }
            set {
                if (this._useGrading != value) {
                    this.ChangeDetected();
                    this._useGrading = value;
                }
            }
        }
        /// <summary>
        /// Read-only list reference. Adding through AddGrade enforces non-overlapping ranges, while
        /// adding to the list directly bypasses that check and raises no change notice.
        /// </summary>
        public List<TestGrade> Grades {
            get { return this._grades; }
        }
        /// <summary>
        /// The setter compares references only. LoadTestData assigns a clone, so a copied test
        /// never shares the session object.
        /// </summary>
        [NotViewEquatable]
        public TestSession FrozenTestSession {
            get { return this._frozenTestSession; }
            set {
                if (this._frozenTestSession != value) {
                    this.ChangeDetected();
                    this._frozenTestSession = value;
                }
            }
        }
        private TestSession _frozenTestSession;
        /// <summary>
        /// The setter compares list references; adding or removing parts on the existing list
        /// raises no change notice. Among the structure methods here, only AddQuestion calls
        /// ChangeDetected itself.
        /// </summary>
        [NotViewEquatable]
        public List<TestPart> TestParts {
            get { return this._testParts; }
            set {
                if (this._testParts != value) {
                    this.ChangeDetected();
                    this._testParts = value;
                }
            }
        }

        /// <summary>
        /// An explicit value wins. Otherwise the default follows Mode: true for Exam and Exercise,
        /// false for Poll and Feedback. Mode changes therefore alter the result until something is
        /// assigned.
        /// </summary>
        public bool GenerateLearnwayRecommendations {
            get {
                if (_generateLearnwayRecommendations != null) {
                    return _generateLearnwayRecommendations.Value;
                } else {
                    return this.Mode == TestMode.Exam || this.Mode == TestMode.Exercise;
                }
            }
            set {
                // The bool value is lifted to bool?, so the first assignment always differs from
                // null and marks a change. After that the field is never null again through this
                // setter.
                if (_generateLearnwayRecommendations != value) {
                    this.ChangeDetected();
                    this._generateLearnwayRecommendations = value;

                }
            }
        }


        /// <summary>
        /// Round-tripped as the enum's integer value; FromXml leaves it unchanged when the text is
        /// not an integer.
        /// </summary>
        public TasPlayer PlayerId {
            get { return this._playerId; }
            set {
                if (this._playerId != value) {
                    this.ChangeDetected();
                    this._playerId = value;
                }
            }
        }

        /// <summary>
        /// The default -1 marks the value as unset. ToXml writes it only when it is zero or more,
        /// so an unset value stays -1 after a round trip.
        /// </summary>
        public int NavigationLanguageId {
            get { return this._navigationLanguageId; }
            set {
                if (this._navigationLanguageId != value) {
                    this.ChangeDetected();
                    this._navigationLanguageId = value;
                }
            }
        }

        /// <summary>
        /// Compared with MaximumExecutions during validation. FromXml reads empty text as 0.
        /// </summary>
        public int CheckLRbeforeExecution {
            get { return this._checkLRbeforeExecution; }
            set {
                if (this._checkLRbeforeExecution != value) {
                    this.ChangeDetected();
                    this._checkLRbeforeExecution = value;
                }
            }
        }
        /// <summary>
        /// Plain list property without change tracking; it is not copied by LoadTestData.
        /// </summary>
        [NotViewEquatable]
        public List<int> RecertificationExcludedTargetGroupsOriginal {
            get { return _recertificationExcludedTargetGroupsOriginal; }
            set { _recertificationExcludedTargetGroupsOriginal = value; }
        }

        public bool ResetScormData {
            get { return _resetScormData; }
            set {
                if (_resetScormData != value) {
                    ChangeDetected();
                    _resetScormData = value;
                }
            }
        }

        /// <summary>
        /// Passed to the data layer by LoadDataFromDatabase when the record is fetched; Save takes
        /// its options as a parameter instead.
        /// </summary>
        [NotViewEquatable]
        public SerializeOptions XmlSerializeOptions {
            get { return this._xmlSerializeOptions; }
            set { this._xmlSerializeOptions = value; }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Every new instance gets a fresh random id here. It is internal so that New(Guid) can
        /// overwrite it in an object initializer, and CloneSynchronized reassigns it after copying.
        /// </summary>
        internal System.Guid _creationId = System.Guid.NewGuid();
        private PlainMultilingualText _printFooterLeft;
        private PlainMultilingualText _printFooterRight;
        private bool _printPageNumbers;
        private bool _showWrongQuestions;
        private string _startPageText;
        private string _resultPageText;
        private bool _manualOrdering;
        private int? _maximumExecutions;
        private int? _maximumAnswerAttempts;
        private bool _showSolution;
        private bool _showProgressBar;
        private bool _showResultBulb;
        private bool _enableTestPartSelection;
        private bool _showRevision;
        private bool _showResults;
        private bool _isTemplate;
        private bool _frozen;
        private bool _considerLearningTargets;
        private TestResultCalulcationMode _resultCalculationMode;
        private bool _useGrading;
        private bool _printerOnly;
        private int? _timeLimit;
        private bool? _generateLearnwayRecommendations;
        private int _checkLRbeforeExecution;
        private bool _resetScormData;
        /// <summary>
        /// Defaults for a brand-new test. Copies made through LoadTestData overwrite every one of
        /// them with the source's values.
        /// </summary>
        private int _columnsPerPrintPage = 2;
        private bool _useStandardStartPageText = true;
        private bool _useStandardResultPageText = true;
        private bool _mixAnswerPartOrder = true;
        private bool _enableResultPrinting = true;
        private EnumPrintResultDetails _printResultDetails = EnumPrintResultDetails.MonitoringAndLearnerDesktop;
        private bool _printCertificate = true;
        /// <summary>
        /// Percent thresholds, kept in the 0 to 100 range by their setters.
        /// </summary>
        private int? _summaryPassingThreshold = 50;
        private int? _mainSubjectGroupThreshold = 30;
        private int? _otherSubjectGroupsThreshold = 50;
        private bool _considerExcludingQuestions = true;
        private List<TestGrade> _grades = new List<TestGrade>();
        private bool _saveStatisticalInformations = true;
        private List<TestPart> _testParts = new List<TestPart>();
        /// <summary>
        /// A new test starts with the TasPlayer.New player value.
        /// </summary>
        private TasPlayer _playerId = TasPlayer.New;
        private int _navigationLanguageId = -1;
        private List<int> _recertificationExcludedTargetGroupsOriginal = new List<int>();

        /// <summary>
        /// Public switch, true by default, pushed into the frozen session both when it is read in
        /// FromXml and right before it is written in ToXml, so the session follows the owning
        /// test's choice.
        /// </summary>
        public bool SerializeXMLWithTestSessionQuestions = true;
        #endregion

        #region Xml tags
        /// <summary>
        /// Element and attribute names of the serialized form. The string values, not the constant
        /// names, are what readers match, so changing one makes previously written XML unreadable
        /// for that field.
        /// </summary>
        private const string XML_TAG_ROOT = "Test";
        private const string XML_ATT_ID = "id";
        private const string XML_ATT_CREATIONID = "creation_id";
        private const string XML_ATT_MANDATORID = "mandator_id";
        private const string XML_ATT_TIMELIMIT = "timeLimit";
        private const string XML_TAG_TITLE = "Title";
        private const string XML_TAG_NAME = "Name";
        private const string XML_TAG_TITLEFORLEARNERS = "TitleForLearners";
        private const string XML_TAG_INTERNALNAME = "InternalName";
        private const string XML_TAG_DESCRIPTION = "Description";
        /// <summary>
        /// ToXml always writes the plain-string description under this tag. FromXml also accepts
        /// the multilingual Description element.
        /// </summary>
        private const string XML_TAG_DESCRIPTION_81 = "Description81";
        private const string XML_TAG_CERTIFICATELAYOUTID = "CertificateLayoutId";
        private const string XML_TAG_PRINTFOOTERLEFT = "PrintFooterLeft";
        private const string XML_TAG_PRINTFOOTERRIGHT = "PrintFooterRight";
        private const string XML_TAG_PRINTPAGENUMBERS = "PrintPageNumbers";
        private const string XML_TAG_COLUMNSPERPRINTPAGE = "ColumnsPerPrintPage";
        private const string XML_TAG_CONSIDEREXCLUDINGQUESTIONS = "ConsiderExcludingQuestions";
        private const string XML_TAG_CONSIDERLEARNINGTARGETS = "ConsiderLearningTargets";
        private const string XML_TAG_VISIBLEINEDUCATIONCARD = "VisibleInEducationCard";
        private const string XML_TAG_AVAILABLESCORE = "AvailableScore";
        private const string XML_TAG_EDUCATIONTIME = "EducationTime";
        private const string XML_TAG_LEARNINGTYPEID = "LearningTypeId";
        private const string XML_TAG_LEARNINGCONTENT = "LearningContent";
        private const string XML_TAG_CANRESCORE = "CanRescore";
        private const string XML_TAG_ENABLERESULTPRINTING = "EnableResultPrinting";
        private const string XML_TAG_ENABLETESTPARTSELECTION = "EnableTestPartSelection";
        private const string XML_TAG_FROZEN = "Frozen";
        private const string XML_TAG_GRADES = "Grades";
        private const string XML_TAG_ISTEMPLATE = "IsTemplate";
        private const string XML_TAG_MAINSUBJECTGROUPTHRESHOLD = "MainSubjectGroupThreshold";
        private const string XML_TAG_MAXIMUMANSWERATTEMPTS = "MaximumAnswerAttempts";
        private const string XML_TAG_MAXIMUMEXECUTIONS = "MaximumExecutions";
        private const string XML_TAG_MIXANSWERPARTORDER = "MixAnswerPartOrder";
        private const string XML_TAG_MANUALORDERING = "ManualOrdering";
        private const string XML_TAG_TESTMODE = "Mode";
        private const string XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD = "OtherSubjectGroupsThreshold";
        private const string XML_TAG_PRINTCERTIFICATE = "PrintCertificate";
        private const string XML_TAG_PRINTERONLY = "PrinterOnly";
        private const string XML_TAG_PRINTRESULTDETAILS = "PrintResultDetails";
        private const string XML_TAG_RESULTCALCULATIONMODE = "ResultCalculationMode";
        private const string XML_TAG_SAVESTATISTICALINFORMATIONS = "SaveStatisticalInformations";
        private const string XML_TAG_SHOWPROGRESSBAR = "ShowProgressBar";
        private const string XML_TAG_SHOWRESULTBULB = "ShowResultBulb";
        private const string XML_TAG_SHOWRESULTS = "ShowResults";
        private const string XML_TAG_SHOWREVISION = "ShowRevision";
        private const string XML_TAG_SHOWSOLUTION = "ShowSolution";
        private const string XML_TAG_SHOWWRONGQUESTIONS = "ShowWrongQuestions";
        private const string XML_TAG_SUMMARYPASSINGTHRESHOLD = "SummaryPassingThreshold";
        private const string XML_TAG_USEGRADING = "UseGrading";
        private const string XML_TAG_FROZENTESTSESSION = "FrozenTestSession";
        private const string XML_TAG_TESTPARTS = "TestParts";
        private const string XML_TAG_GENERATELEARNWAYRECOMMENDATIONS = "GenerateLearnwayRecommendations";
        private const string XML_TAG_PLAYERID = "PlayerId";
        private const string XML_TAG_NAVIGATIONLANGUAGEID = "NavigationLanguageId";
        private const string XML_TAG_STARTPAGETEXT = "StartPageText";
        private const string XML_TAG_RESULTPAGETEXT = "ResultPageText";
        /// <summary>
        /// The strings differ from the constant names (UseStartPageText, UseResultPageText); only
        /// the strings matter on the wire.
        /// </summary>
        private const string XML_TAG_USESTANDARDSTARTPAGETEXT = "UseStartPageText";
        private const string XML_TAG_USESTANDARDRESULTPAGETEXT = "UseResultPageText";
        private const string XML_TAG_CHECKLRBEFOREEXECUTION = "CheckLRbeforeExecution";
        private const string XML_TAG_STATUSOVERRIDEINITIALMONTHS = "StatusOverrideInitialSpanMonths";
        private const string XML_TAG_EXPIRATIONSPAN = "StatusOverrideSpanMonths";
        private const string XML_TAG_EXPIRATIONALERTSPAN = "StatusOverrideAlertSpanMonths";
        private const string XML_TAG_EXPIRATION2NDALERTSPAN = "StatusOverride2ndAlertSpanWeeks";
        /// <summary>
        /// FromXml reads this name and also a separately spelled RequalificationPeriodType
        /// attribute. The one read later wins when both are present.
        /// </summary>
        private const string XML_TAG_REQUALIFICATIONPERIODTYPE = "RequalificationPerioType";
        private const string XML_TAG_NEWCREDITPOINTSSPANMONTHS = "NewCreditPointsSpanMonths";
        private const string XML_TAG_CERTIFICATIONTYPE = "CertificationType";
        private const string XML_TAG_CERTYEARLYSTARTINTERVAL = "CertYearlyInterval";
        private const string XML_TAG_CERTYEARLYSTARTYEAR = "CertYearlyStartYear";
        private const string XML_TAG_FIRSTREMINDERVARIANTTEMPLATEID = "FirstReminderVariantTemplateId";
        private const string XML_TAG_SECONDREMINDERVARIANTTEMPLATEID = "SecondReminderVariantTemplateId";
        private const string XML_TAG_EXPIRATIONREMINDERVARIANTTEMPLATEID = "ExpirationReminderVariantTemplateId";
        private const string XML_TAG_BEGINREMINDERVARIANTTEMPLATEID = "BeginReminderVariantTemplateId";
        private const string XML_TAG_RESETSCORMDATA = "ResetScormData";
        private const string XML_TAG_MANAGERFIRSTREMINDERNOTIFICATIONVARIANTID = "ManagerFirstReminderNotificationVariantId";
        private const string XML_TAG_MANAGERSECONDREMINDERNOTIFICATIONVARIANTID = "ManagerSecondReminderNotificationVariantId";
        private const string XML_TAG_MANAGERFIRSTREMINDERNOTIFICATIONRECIPIENTS = "ManagerFirstReminderNotificationRecipients";
        private const string XML_TAG_MANAGERSECONDREMINDERNOTIFICATIONRECIPIENTS = "ManagerSecondReminderNotificationRecipients";
        private const string XML_TAG_CONTENTOWNER = "ContentOwner";
        private const string XML_TAG_INFOURL = "InfoUrl";
        /// <summary>
        /// Audit attribute names on the root element. author duplicates createdBy_user_id and
        /// updated duplicates modified, and both forms are read back.
        /// </summary>
        private const string XML_ATT_CREATED = "created";
        private const string XML_ATT_CREATEDBY = "createdBy";
        private const string XML_ATT_CREATEDBYUSERID = "createdBy_user_id";
        private const string XML_ATT_MODIFIED = "modified";
        private const string XML_ATT_MODIFIEDBY = "modifiedBy";
        private const string XML_ATT_MODIFIEDBYUSERID = "modifiedBy_user_id";
        private const string XML_ATT_DELETED = "deleted";
        private const string XML_ATT_DELETEDBY = "deletedBy";
        private const string XML_ATT_DELETEDBYUSERID = "deletedBy_user_id";
        private const string XML_ATT_RATINGREMINDERWEEKS = "ratingReminderWeeks";
        private const string XML_ATT_AUTHOR = "author";
        private const string XML_ATT_UPDATED = "updated";
        private const string XML_ATT_UPDATEDBYUSER = "updatedByUser";
        #endregion

        #region Constructors and initialization

        /// <summary>
        /// Options defaulting to SerializeOptions.Default, exposed through XmlSerializeOptions.
        /// </summary>
        private SerializeOptions _xmlSerializeOptions = SerializeOptions.Default;


        /// <summary>
        /// Only the item type is set explicitly; every other value comes from the field
        /// initializers.
        /// </summary>
        public Test() {
            this.ItemType = Veldabex.Core.Enums.ItemType.Test;
        }
        /// <summary>
        /// Copy constructor behind Clone. The copy gets a new Id and a creation id equal to that
        /// Id, so it is not linked to the source until CloneSynchronized puts the source's creation
        /// id back.
        /// </summary>
        protected Test(Test that) {
            Id = Guid.NewGuid();
            _creationId = Id.Value;
            this.LoadTestData(that);
        }


        /// <summary>
        /// Copies every test and item setting from that into this instance. Setters are used, so
        /// each differing value raises ChangeDetected. Grades, test parts and the frozen session
        /// are deep-cloned, and lists and dictionaries are rebuilt as new collections. Identity
        /// fields (Id, CreationId) are left to the caller.
        /// </summary>
        private void LoadTestData(Test that) {
            this.CreatedByUserId = that.CreatedByUserId;
            this.PrintFooterLeft = that.PrintFooterLeft;
            this.PrintFooterRight = that.PrintFooterRight;
            this.PrintPageNumbers = that.PrintPageNumbers;
            this.ColumnsPerPrintPage = that.ColumnsPerPrintPage;
            this.ConsiderExcludingQuestions = that.ConsiderExcludingQuestions;
            this.ConsiderLearningTargets = that.ConsiderLearningTargets;
            this.Created = that.Created;
            this.Deleted = that.Deleted;
            this.EnableResultPrinting = that.EnableResultPrinting;
            this.EnableTestPartSelection = that.EnableTestPartSelection;
            this.CheckLRbeforeExecution = that.CheckLRbeforeExecution;
            this.Frozen = that.Frozen;
            // Cloned so the two tests never share one session; when the source has none, this test
            // keeps its current session.
            if (that.FrozenTestSession != null) {
                this.FrozenTestSession = that.FrozenTestSession.Clone() as TestSession;
            }
            // Cleared first so that repeated loads don't stack grades, then refilled through
            // AddGrade, which throws if the source list contains overlapping ranges.
            this.Grades.Clear();
            foreach (TestGrade testGrade in that.Grades) {
                this.AddGrade(testGrade.Clone() as TestGrade);
            }
            this.IsTemplate = that.IsTemplate;
            this.MainSubjectGroupThreshold = that.MainSubjectGroupThreshold;
            this.MandatorId = that.MandatorId;
            this.MaximumAnswerAttempts = that.MaximumAnswerAttempts;
            this.MaximumExecutions = that.MaximumExecutions;
            // Read through the source's getter, which yields false in Poll and Feedback mode, so
            // the copy stores false there even if the source's field is true.
            this.MixAnswerPartOrder = that.MixAnswerPartOrder;
            this.ManualOrdering = that.ManualOrdering;
            this.Mode = that.Mode;
            this.OtherSubjectGroupsThreshold = that.OtherSubjectGroupsThreshold;
            this.PrintCertificate = that.PrintCertificate;
            // This setter changes IsAvailableForLearners as a side effect; the later assignment
            // from the source's IsAvailableForLearners then restores the source's exact value.
            this.PrinterOnly = that.PrinterOnly;
            this.PrintResultDetails = that.PrintResultDetails;
            this.ResultCalculationMode = that.ResultCalculationMode;
            this.SaveStatisticalInformations = that.SaveStatisticalInformations;
            this.ShowProgressBar = that.ShowProgressBar;
            this.ShowResultBulb = that.ShowResultBulb;
            this.ShowResults = that.ShowResults;
            this.ShowRevision = that.ShowRevision;
            this.ShowSolution = that.ShowSolution;
            this.SummaryPassingThreshold = that.SummaryPassingThreshold;
            // Each part is cloned, so edits to the copy's question structure don't reach the
            // source.
            this.TestParts.Clear();
            foreach (TestPart testPart in that.TestParts) {
                this.TestParts.Add(testPart.Clone() as TestPart);
            }
            this.Modified = that.Modified;
            this.ModifiedByUserId = that.ModifiedByUserId;
            this.UseGrading = that.UseGrading;
            // Assigned after the parts are copied and read through the source's getter, so with
            // several time-limited parts the copy stores their sum as its own limit. For example,
            // 20 and 30 minutes are stored as 50.
            this.TimeLimit = that.TimeLimit;
            // Copied through the field so that an unset value stays null and keeps following Mode,
            // instead of being fixed to the derived default.
            this._generateLearnwayRecommendations = that._generateLearnwayRecommendations;
            this.NavigationLanguageId = that.NavigationLanguageId;
            this.PlayerId = that.PlayerId;
            this.StartPageText = that.StartPageText;
            this.ResultPageText = that.ResultPageText;
            this.UseStandardStartPageText = that.UseStandardStartPageText;
            this.UseStandardResultPageText = that.UseStandardResultPageText;
            this.ShowWrongQuestions = that.ShowWrongQuestions;
            this.ResetScormData = that.ResetScormData;

            //new feature set with item model
            this.ItemType = that.ItemType;
            this.Title = that.Title;
            // The ItemModel cast bypasses this class's TitleForLearners getter and its Title
            // fallback, so an unset learner title stays unset in the copy.
            base.TitleForLearners = ((ItemModel)that).TitleForLearners;
            this.Description = that.Description;
            this.CertificateId = that.CertificateId;
            this.Tag = that.Tag;
            this.Tag2 = that.Tag2;
            this.EducationTime = that.EducationTime;
            this.LearningTypeId = that.LearningTypeId;
            this.LearningContent = that.LearningContent;
            this.CanRescore = that.CanRescore;
            this.IsVisibleInEducationCard = that.IsVisibleInEducationCard;
            this.Authorization = that.Authorization;
            this.CancellationPolicy = that.CancellationPolicy;
            this.CanRescoreAfterExpiration = that.CanRescoreAfterExpiration;
            // Copied field by field into this instance's own contact object rather than sharing
            // the source's object.
            this.ContactInformation.Description = that.ContactInformation.Description;
            this.ContactInformation.Email = that.ContactInformation.Email;
            this.ContactInformation.Foto_file_id = that.ContactInformation.Foto_file_id;
            this.ContactInformation.Id = that.ContactInformation.Id;
            this.ContactInformation.Name = that.ContactInformation.Name;
            this.ContactInformation.TelephoneNumber = that.ContactInformation.TelephoneNumber;
            this.Costs = that.Costs;
            // The identity Select followed by ToList builds a new list holding the same elements,
            // so later adds or removes on either test don't affect the other.
            this.ExcludedRatingCategories = that.ExcludedRatingCategories.Select(i => { return i; }).ToList();
            this.ImageFileId = that.ImageFileId;
            this.IsLinkGenerated = that.IsLinkGenerated;
            this.IsAvailableForEduCatalog = that.IsAvailableForEduCatalog;
            // Assigned after PrinterOnly, so this explicit value overrides the availability that
            // the PrinterOnly setter may have just derived.
            this.IsAvailableForLearners = that.IsAvailableForLearners;
            this.IsExternal = that.IsExternal;
            this.IsPermissionRequired = that.IsPermissionRequired;
            this.IsRateable = that.IsRateable;
            this.IsRestrictedByTargetGroup = that.IsRestrictedByTargetGroup;
            this.IsVisibleInEducationCard = that.IsVisibleInEducationCard;
            this.ItemTypeIsExpirable = that.ItemTypeIsExpirable;
            this.LanguageId = that.LanguageId;
            this.MaximumParticipants = that.MaximumParticipants;
            this.RecertificationExcludedTargetGroups = that.RecertificationExcludedTargetGroups.Select(i => { return i; }).ToList();
            this.Requirements = that.Requirements;
            // Each dictionary is rebuilt with the same keys and values, giving the copy its own
            // dictionary instance.
            this.SelectedTargetGroups = that.SelectedTargetGroups.Select(i => { return i; }).ToDictionary(sp => sp.Key, sp => sp.Value);
            this.SelectedOUsForEduCatalog = that.SelectedOUsForEduCatalog.ToList();
            this.ShowRatingFromOthers = that.ShowRatingFromOthers;
            this.TrainerInfo = that.TrainerInfo;
            this.DeleteAfterYears = that.DeleteAfterYears;
            this.RatingReminderWeeks = that.RatingReminderWeeks;
            this.HasEducationTimePrecondition = that.HasEducationTimePrecondition;
            this.IsInfoLinkGenerated = that.IsInfoLinkGenerated;
            this.StatusOverrideSpanMonths = that.StatusOverrideSpanMonths;
            this.StatusOverrideAlertSpanMonths = that.StatusOverrideAlertSpanMonths;
            this.StatusOverrideInitialSpanMonths = that.StatusOverrideInitialSpanMonths;
            this.StatusOverride2ndAlertSpanWeeks = that.StatusOverride2ndAlertSpanWeeks;
            this.RequalificationPeriodType = that.RequalificationPeriodType;
            this.RequalificationSpanMonths = that.RequalificationSpanMonths;
            this.FirstReminderVariantTemplateId = that.FirstReminderVariantTemplateId;
            this.SecondReminderVariantTemplateId = that.SecondReminderVariantTemplateId;
            this.ExpirationReminderVariantTemplateId = that.ExpirationReminderVariantTemplateId;
            this.BeginReminderVariantTemplateId = that.BeginReminderVariantTemplateId;
            this.CertificationType = that.CertificationType;
            this.CertYearlyInterval = that.CertYearlyInterval;
            this.CertYearlyStartYear = that.CertYearlyStartYear;
            this.ManagerFirstReminderNotificationVariantId = that.ManagerFirstReminderNotificationVariantId;
            this.ManagerFirstReminderNotificationRecipients = that.ManagerFirstReminderNotificationRecipients;
            this.ManagerSecondReminderNotificationVariantId = that.ManagerSecondReminderNotificationVariantId;
            this.ManagerSecondReminderNotificationRecipients = that.ManagerSecondReminderNotificationRecipients;
            this.ContentOwner = that.ContentOwner;
            this.InfoUrl = that.InfoUrl;
            // The current and the original assignment dictionaries are both copied, so any
            // comparison between them on the copy matches the one on the source.
            this.ModuleAssignments = that.ModuleAssignments.Select(i => { return i; }).ToDictionary(sp => sp.Key, sp => sp.Value);
            this.OriginalModuleAssignments = that.OriginalModuleAssignments.Select(i => { return i; }).ToDictionary(sp => sp.Key, sp => sp.Value);
            this.QualificationAssignments = that.QualificationAssignments.Select(i => { return i; }).ToDictionary(sp => sp.Key, sp => sp.Value);
            this.OriginalQualificationAssignments = that.OriginalQualificationAssignments.Select(i => { return i; }).ToDictionary(sp => sp.Key, sp => sp.Value);
            this.TopicAreaAssignments = that.TopicAreaAssignments.Select(i => { return i; }).ToDictionary(sp => sp.Key, sp => sp.Value);
            this.OriginalTopicAreaAssignments = that.OriginalTopicAreaAssignments.Select(i => { return i; }).ToDictionary(sp => sp.Key, sp => sp.Value);


        }
        /// <summary>
        /// Factory equivalent to the parameterless constructor.
        /// </summary>
        public static Test New() {
            return new Test();
        }

        /// <summary>
        /// Creates a fresh test whose creation id is the given value instead of a random one.
        /// </summary>
        public static Test New(Guid creationId) {
            return new Test { _creationId = creationId };
        }

        /// <summary>
        /// Builds a new test and fills it from the reader's current Test element; FromXml throws on
        /// a wrong root or invalid content.
        /// </summary>
        public static Test NewFromXml(XmlReader reader, SerializeOptions options) {
            Test retVal = new Test();
            retVal.FromXml(reader, options);
            return retVal;
        }

        #endregion

        #region Loading and saving
        /// <summary>
        /// Fetches the stored test through DataLayerDb and copies it into this instance.
        /// </summary>
        protected override void LoadDataFromDatabase(AppUser currentUser) {

            // Without a usable id nothing is fetched and the base load is skipped as well; the
            // call only logs a warning.
            if (this.Id == null || this.Id == Guid.Empty) {
                Log.Warn("LoadDataFromDatabase() called when Id is Guid.Empty");
                return;
            }
            DataLayerDb dl = new DataLayerDb();
            Test test;
            // Without a version number -1 is passed to the data layer.
            if (this.Version.HasValue) {
                test = dl.GetTestData(this.Id.Value, currentUser.UserId, this.Version.Value, this.XmlSerializeOptions);
            } else {
                test = dl.GetTestData(this.Id.Value, currentUser.UserId, -1, this.XmlSerializeOptions);
            }
            // When the record is missing the method logs and returns, leaving this object and its
            // base data untouched.
            if (test == null) {
                Log.WarnFormat("Failed to retrieve Test for Id '{0}' when calling LoadFromDatabase.", this.Id);
                return;
            }

            // Set separately because LoadTestData does not touch identity fields.
            this.CreationId = test.CreationId;
            this.LoadTestData(test);

            // The base item data loads last, after the test-specific values are in place.
            base.LoadDataFromDatabase(currentUser);
        }

        /// <summary>
        /// Resolves the user id to an AppUser via AppUser.Get with false as the second argument,
        /// then delegates to the AppUser overload.
        /// </summary>
        public void Save(SerializeOptions options, int currentUserId) {
            AppUser tuser = AppUser.Get(currentUserId, false);
            Save(options, tuser);
        }

        /// <summary>
        /// A base-level change answers at once. Otherwise the current state is compared with the
        /// original model through TestComparer.ViewComparer, and any difference counts as a change.
        /// </summary>
        public override bool HasChanged {
            get {
                if (base.HasChanged) return base.HasChanged;
                Test test = this._originalModel as Test;
                return !Veldabex.BizObjects.Tas.Comparers.TestComparer.ViewComparer.Equals(test, this);
            }
        }


        /// <summary>
        /// Routes the base save hook through Save, so the change check and the test-specific save
        /// apply there too.
        /// </summary>
        protected override void SaveDataToDatabase(AppUser currentUser) {
            this.Save(SerializeOptions.Default, currentUser);
        }

        /// <summary>
        /// Writes the test only when it is new or HasChanged reports a difference, so saving an
        /// unchanged, already stored test does nothing.
        /// </summary>
        public void Save(SerializeOptions options, AppUser currentUser) {
            // Checked up front because the user id is needed by the data layer.
            if (currentUser == null) throw new ArgumentNullException("currentUser");

            // A missing or empty Id marks a test that has never been stored, which forces a save
            // even when no change was tracked.
            bool testIsNew = this.Id == null || this.Id == Guid.Empty;
            if (this.HasChanged || testIsNew) {
                // The base item data is saved first, then DataLayerDb stores the test-specific
                // part.
                base.SaveDataToDatabase(currentUser);

                DataLayerDb dl = new DataLayerDb();
                dl.SaveTest(this, options, currentUser.UserId);
            }
        }
        #endregion

        /// <summary>
        /// Collects the base results, then adds those of
        /// MaximumExecutionsWithCheckLRbeforeExecution.
        /// </summary>
        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext, AppUser currentUser) {
            List<ValidationResult>  result = base.Validate(validationContext, currentUser).ToList();
            IEnumerable<ValidationResult> exTestResult = MaximumExecutionsWithCheckLRbeforeExecution(validationContext, currentUser);

            if (exTestResult.Count() > 0) {
                result.AddRange(exTestResult);
            }
            return result;
        }

        /// <summary>
        /// Starts from SimpleValidate's results and adds one message when MaximumExecutions is
        /// positive but not above CheckLRbeforeExecution. Any exception raised along the way
        /// becomes a validation result instead of escaping.
        /// </summary>
        public IEnumerable<ValidationResult> MaximumExecutionsWithCheckLRbeforeExecution(ValidationContext validationContext, AppUser currentUser) {

            var retVal = new List<ValidationResult>(this.SimpleValidate(validationContext, currentUser));

            try {
                // Only Exercise and Exam are checked; Poll and Feedback skip the rule.
                if (Mode < Test.TestMode.Poll) {
                    if (MaximumExecutions != null) {
                        // For example, MaximumExecutions 3 with CheckLRbeforeExecution 3 is
                        // flagged, 4 with 3 passes, and 0 or null is never checked.
                        if (MaximumExecutions > 0 && MaximumExecutions <= CheckLRbeforeExecution) {
                            retVal.Add(InvalidResult(
                            "General.Messages.MaximumExecutions.InvalidSelection",
                            "AdminTestFlow.MaxNumModification",
                            currentUser));
                        }
                    }
                }
            } catch (ValidationException vex) {
                // A ValidationException carries its own result, which is kept as is; any other
                // exception is reduced to its message.
                retVal.Add(vex.ValidationResult);
            } catch (Exception e) {
                retVal.Add(new ValidationResult(e.Message));
            }

            return retVal;
        }

        #region Factory methods
        #endregion

        #region Methods
        /// <summary>
        /// Copies item-level data (catalogue, versioning, creation and authorization values) from a
        /// cached test. Any exception is logged and swallowed, so a failure can leave this object
        /// partly updated.
        /// </summary>
        private void LoadItemDataFromCache(Test cachedTest) {
            try {
                this.ItemType = cachedTest.ItemType;
                this.LanguageId = cachedTest.LanguageId;
                this.IsExternal = cachedTest.IsExternal;
                this.LearningTypeId = cachedTest.LearningTypeId;
                this.LearningContent = cachedTest.LearningContent;
                this.CertificateId = cachedTest.CertificateId;
                this.ItemTypeIsExpirable = cachedTest.ItemTypeIsExpirable;
                this.IsAvailableForLearners = cachedTest.IsAvailableForLearners;
                this.IsVisibleInEducationCard = cachedTest.IsVisibleInEducationCard;
                this.Title = cachedTest.Title;
                // Goes through this class's getter and setter, so an empty cached learner title
                // arrives here as the cached Title.
                this.TitleForLearners = cachedTest.TitleForLearners;
                this.Tag = cachedTest.Tag;
                this.Description = cachedTest.Description;
                this.EducationTime = cachedTest.EducationTime;
                this.CanRescore = cachedTest.CanRescore;
                this.CanRescoreAfterExpiration = cachedTest.CanRescoreAfterExpiration;
                this.StatusOverrideInitialSpanMonths = cachedTest.StatusOverrideInitialSpanMonths;
                this.StatusOverrideSpanMonths = cachedTest.StatusOverrideSpanMonths;
                this.StatusOverrideAlertSpanMonths = cachedTest.StatusOverrideAlertSpanMonths;
                this.RequalificationPeriodType = cachedTest.RequalificationPeriodType;
                this.RequalificationSpanMonths = cachedTest.RequalificationSpanMonths;
                this.RecertificationExcludedTargetGroups = cachedTest.RecertificationExcludedTargetGroups;
                // Creation and version data are written into fields directly, bypassing any setter
                // logic.
                this._createdByMandator = cachedTest.CreatedByMandator;
                this.Version = cachedTest.Version;
                this._created = cachedTest.Created;
                this._createdByUserId = cachedTest.CreatedByUserId;
                this._createdBy = cachedTest.CreatedBy;
                this._versionCreated = cachedTest.VersionCreated;
                this._versionCreatedBy = cachedTest.VersionCreatedBy;
                this._versionCreatedByUserId = cachedTest.VersionCreatedByUserid;
                // Authorization values are copied into this object's existing authorization
                // instance rather than replacing it.
                this.Authorization.OwnerId = cachedTest.Authorization.OwnerId;
                this.Authorization.OrganisationUnitsPermissions = cachedTest.Authorization.OrganisationUnitsPermissions;
                this.Authorization.Global = cachedTest.Authorization.Global;
                this.IsLinkGenerated = cachedTest.IsLinkGenerated;
                this.IsInfoLinkGenerated = cachedTest.IsInfoLinkGenerated;
                this.ImageFileId = cachedTest.ImageFileId;
                this.TrainerInfo = cachedTest.TrainerInfo;
                this.IsRateable = cachedTest.IsRateable;
                this.ShowRatingFromOthers = cachedTest.ShowRatingFromOthers;
                this.IsAvailableForEduCatalog = cachedTest.IsAvailableForEduCatalog;
                this.IsRestrictedByTargetGroup = cachedTest.IsRestrictedByTargetGroup;
                this.SelectedTargetGroups = cachedTest.SelectedTargetGroups;
                this.SelectedOUsForEduCatalog = cachedTest.SelectedOUsForEduCatalog;
                this.Costs = cachedTest.Costs;
                this.CancellationPolicy = cachedTest.CancellationPolicy;
                this.Requirements = cachedTest.Requirements;
                this.ContactId = cachedTest.ContactId;
                this.IsPermissionRequired = cachedTest.IsPermissionRequired;
                this.MaximumParticipants = cachedTest.MaximumParticipants;
                this.ExcludedRatingCategories = cachedTest.ExcludedRatingCategories;
            } catch (Exception ex) {
                log.ErrorFormat("{0}->{1}: {2}", "ItemModel", "UpdateItemModelFromCache", ex);
            }
        }

        /// <summary>
        /// Rebuilds the pools of every part from the given category tree and reports whether any of
        /// them changed.
        /// </summary>
        public bool RebuildQuestionPools(QuestionCategory treeRoot) {
            bool changed = false;
            bool exercise = false;
            // The flag handed to the parts is true for Poll and Feedback, the modes at or after
            // Poll.
            if (this.Mode >= TestMode.Poll) { exercise = true; }

            foreach (TestPart testPart in this.TestParts) {
                // Non-short-circuit OR, so every part is rebuilt even after an earlier one
                // reported a change.
                changed |= testPart.rebuildQuestionPools(treeRoot, exercise);
            }
            return changed;
        }

        /// <summary>
        /// Linear search by part id; returns null when no part matches.
        /// </summary>
        public TestPart GetTestPartById(Guid part_id) {
            foreach (TestPart partInfo in this.TestParts) {
                if (partInfo.Id == part_id) return partInfo;
            }
            return null;
        }
        /// <summary>
        /// Returns the first part having a block whose base pool tree contains the question, or
        /// null. Blocks without a base pool are skipped.
        /// </summary>
        public TestPart GetTestPartByQuestionId(Guid question_id) {
            foreach (TestPart testPart in this.TestParts) {
                foreach (QuestionBlock block in testPart.QuestionBlocks) {
                    if (block.BasePool != null && block.BasePool.FindQuestionPoolContainingQuestionId(question_id) != null) return testPart;
                }
            }
            return null;
        }
        /// <summary>
        /// A block matches when its topic id equals the id or when its base pool tree has a pool
        /// for that category; the first matching part wins.
        /// </summary>
        public TestPart GetTestPartByQuestionCategoryId(Guid questionCategory_id) {
            foreach (TestPart testPart in this.TestParts) {
                foreach (QuestionBlock block in testPart.QuestionBlocks) {
                    if (block.TopicId == questionCategory_id) return testPart;
                    if (block.BasePool != null && block.BasePool.FindQuestionPoolForQuestionCategory(questionCategory_id) != null) return testPart;
                }
            }
            return null;
        }

        /// <summary>
        /// While the test is frozen with a session, the session's count is used. A zero count, or
        /// no frozen session, falls back to summing the parts' counts.
        /// </summary>
        public int GetQuestionCount() {
            int count = 0;
            if (this._frozenTestSession != null && this._frozen) {
                count = this._frozenTestSession.GetQuestionCount();
            }

            // Also reached when a frozen session reports zero questions, so an empty frozen
            // session never hides the parts' questions.
            if (count == 0) {
                foreach (TestPart tp in this.TestParts) { count += tp.GetQuestionCount(); }
            }

            return count;
        }

        /// <summary>
        /// Add a grade. Throws an ArgumentException if the grade overlaps any other one
        /// </summary>
        /// <param name="g"></param>
        public void AddGrade(TestGrade g) {
            // Ranges count as overlapping when each starts at or before the other's end, with
            // inclusive bounds. For example, with 0–49 stored, 50–100 is accepted, while 49–60
            // throws because 49 >= 49 and 0 <= 60.
            foreach (TestGrade gr in this.Grades) {
                if (gr.UpperThreshold >= g.LowerThreshold && gr.LowerThreshold <= g.UpperThreshold) {
                    throw new ArgumentException("The list of grades is incorrect since the ranges of grades " + g.ToString() + " and " + gr.ToString() + " overlap.");
                }
            }
            this.Grades.Add(g);
        }

        /// <summary>
        /// Removes one grade using the list's equality rules; an unknown grade is ignored.
        /// </summary>
        public void RemoveGrade(TestGrade g) {
            this.Grades.Remove(g);
        }
        public void RemoveGrades() {
            this.Grades.Clear();
        }

        /// <summary>
        /// Unlike AddSingleQuestionCategory, no part is created here, so a test without parts
        /// ignores the call.
        /// </summary>
        public void AddQuestionCategory(QuestionCategory cat, QuestionCategoryTopic topic, int? questionNumber, bool poll) {
            TestPart tp = this.GetTestPartForTopic(topic);
            if (tp != null) {
                tp.AddQuestionCategory(cat, topic, questionNumber, poll);
            }
        }
        /// <summary>
        /// Creates a first part when there is none, so the call always has a target for a valid
        /// topic path. pathFromTopic must hold at least one element and its first entry must be a
        /// topic, otherwise nothing is added.
        /// </summary>
        public void AddSingleQuestionCategory(List<QuestionCategory> pathFromTopic, bool poll, DataLayer dl = null, int? languageId = null) {
            if (this.TestParts.Count == 0) this.TestParts.Add(TestPart.New());
            TestPart tp = this.GetTestPartForTopic(pathFromTopic[0] as QuestionCategoryTopic);
            if (tp != null) {
                tp.AddSingleQuestionCategory(pathFromTopic, poll, dl, languageId);
            }
        }
        /// <summary>
        /// Removes the pool found for the category. When that pool is the only pool under a topic's
        /// root pool, the whole question block goes instead.
        /// </summary>
        public void RemoveQuestionCategory(Guid category_id) {
            QuestionPool qp = this.GetQuestionPoolByQuestionCategoryId(category_id);
            if (qp != null && qp.Parent != null) {
                // A parent without its own parent is a block's root pool; with exactly one child
                // pool, removing that child would leave the block empty, so the block is removed.
                if (qp.Parent.Parent == null && qp.Parent.QuestionPools.Count == 1) {
                    //this is the base pool of a topic, we need to delete the whole block
                    Tests.TestPart tp = this.GetTestPartByQuestionCategoryId(category_id);
                    QuestionBlock block = tp.GetQuestionBlockByQuestionCategoryId(category_id);
                    tp.QuestionBlocks.Remove(block);
                    // A part that has become empty is dropped only while other parts remain, so
                    // the test always keeps at least one part.
                    if (tp.QuestionBlocks.Count == 0 && this.TestParts.Count > 1) {
                        this.TestParts.Remove(tp);
                    }
                } else {
                    // Any other pool is detached from its parent and the rest of the block stays.
                    qp.Parent.QuestionPools.Remove(qp);
                }
            }
        }
        /// <summary>
        /// Delegates to the part chosen for the path's topic; pathFromTopic must not be empty.
        /// </summary>
        public void RemoveQuestionCategory(List<QuestionCategory> pathFromTopic, bool leaveDirectlyAssignedQuestions) {
            TestPart tp = this.GetTestPartForTopic(pathFromTopic[0] as QuestionCategoryTopic);
            if (tp != null) {
                tp.RemoveQuestionCategory(pathFromTopic, leaveDirectlyAssignedQuestions);
            }
        }
        /// <summary>
        /// Ensures a part exists, adds the question through the part chosen for the topic and then
        /// records a change; no change is recorded when no part is found.
        /// </summary>
        public void AddQuestion(Guid questionId, List<QuestionCategory> pathFromTopic, QuestionPool.AssignmentMode mode) {
            if (this.TestParts.Count == 0) this.TestParts.Add(TestPart.New());
            TestPart tp = this.GetTestPartForTopic(pathFromTopic[0] as QuestionCategoryTopic);
            if (tp != null) {
                tp.AddQuestion(questionId, pathFromTopic, mode);
                this.ChangeDetected();
            }
        }

        /// <summary>
        /// Returns the first part holding a block for the topic. An unknown topic falls back to the
        /// first part, and a null topic or an empty part list gives null.
        /// </summary>
        private TestPart GetTestPartForTopic(QuestionCategoryTopic topic) {
            if (topic == null) return null;
            foreach (TestPart tp in this.TestParts) {
                foreach (QuestionBlock qb in tp.QuestionBlocks) {
                    if (qb.TopicId == topic.Id) {
                        return tp;
                    }
                }
            }
            if (this.TestParts.Count > 0) return this.TestParts[0];
            return null;
        }

        /// <summary>
        /// Concatenates the parts' ids in part order; an id appearing in several parts appears
        /// several times.
        /// </summary>
        public List<Guid> GetQuestionCategoryIds(bool onlyAssigned) {
            List<Guid> ret = new List<Guid>();
            foreach (TestPart tp in this.TestParts) {
                ret.AddRange(tp.GetQuestionCategoryIds(onlyAssigned));
            }
            return ret;
        }
        /// <summary>
        /// Same concatenation as GetQuestionCategoryIds, filtered by assignment mode inside each
        /// part.
        /// </summary>
        public List<Guid> GetQuestionIdsByMode(QuestionPool.AssignmentMode mode) {
            List<Guid> ret = new List<Guid>();
            foreach (TestPart tp in this.TestParts) {
                ret.AddRange(tp.GetQuestionIdsByMode(mode));
            }
            return ret;
        }
        /// <summary>
        /// Looks each distinct topic up once through the data layer and returns the distinct
        /// subject group ids in order of first appearance. Topics not found, or without a subject
        /// group, are skipped.
        /// </summary>
        public List<Guid> GetSubjectGroupIds(DataLayer dl) {
            List<Guid> subjectGroups = new List<Guid>();
            List<Guid> usedTopics = new List<Guid>();
            foreach (TestPart tp in this.TestParts) {
                foreach (QuestionBlock block in tp.QuestionBlocks) {
                    if (!usedTopics.Contains(block.TopicId)) {
                        QuestionCategoryTopic topic = dl.GetSingleQuestionCategory(block.TopicId) as QuestionCategoryTopic;
                        if (topic != null && topic.SubjectGroup != null && !subjectGroups.Contains(topic.SubjectGroup.Id))
                            subjectGroups.Add(topic.SubjectGroup.Id);
                        usedTopics.Add(block.TopicId);
                    }
                }
            }
            return subjectGroups;
        }
        /// <summary>
        /// Builds the reference question set of the whole test keyed by session-question id. The
        /// block call gets no session, the test's mandator, its mode and its ordering.
        /// </summary>
        public Dictionary<Guid, TestSessionQuestion> GetReferenceTestSessionQuestions(DataLayer dl) {
            Dictionary<Guid, TestSessionQuestion> ret = new Dictionary<Guid, TestSessionQuestion>();
            foreach (TestPart tp in this.TestParts) {
                foreach (QuestionBlock qb in tp.QuestionBlocks) {
                    // The test mode is cast numerically to the session mode, so both enums must
                    // keep matching values.
                    foreach (TestSessionQuestion tsq in qb.GetSessionQuestions(null, dl, true, this.MandatorId, (TestSession.TestSessionMode)this.Mode, this.QuestionOrdering)) {
                        // Dictionary.Add throws an ArgumentException if two blocks yield the same
                        // question id.
                        ret.Add(tsq.Id, tsq);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the first pool with that id found by asking each part in order, or null.
        /// </summary>
        public QuestionPool GetQuestionPoolById(Guid questionPoolId) {
            foreach (TestPart tp in this.TestParts) {
                QuestionPool qp = tp.GetQuestionPoolById(questionPoolId);
                if (qp != null) return qp;
            }
            return null;
        }
        /// <summary>
        /// Searches each block's base pool tree and returns the first pool holding the question, or
        /// null.
        /// </summary>
        public QuestionPool GetQuestionPoolByQuestionId(Guid question_id) {
            foreach (TestPart tp in this.TestParts) {
                foreach (QuestionBlock block in tp.QuestionBlocks) {
                    if (block.BasePool != null) {
                        QuestionPool qp = block.BasePool.FindQuestionPoolContainingQuestionId(question_id);
                        if (qp != null) return qp;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Same walk as GetQuestionPoolByQuestionId, but matches the pool assigned to a question
        /// category.
        /// </summary>
        public QuestionPool GetQuestionPoolByQuestionCategoryId(Guid questionCategory_id) {
            foreach (TestPart tp in this.TestParts) {
                foreach (QuestionBlock block in tp.QuestionBlocks) {
                    if (block.BasePool != null) {
                        QuestionPool qp = block.BasePool.FindQuestionPoolForQuestionCategory(questionCategory_id);
                        if (qp != null) return qp;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Splits the part that holds the block right after it and puts a pause at the split. The
        /// new part inherits the old part's pause settings and the old part gets the new ones, so
        /// the sequence of pauses stays intact. For example, part A (b1, b2, b3, pause P) with a
        /// pause after b1 becomes A (b1, new pause) and B (b2, b3, pause P).
        /// </summary>
        public void InsertPause(QuestionBlock block, int? pauseTimeLimit, bool pauseIsSkipable) {
            TestPart part = null;
            foreach (TestPart otherPart in this.TestParts) {
                if (otherPart.QuestionBlocks.Contains(block)) {
                    part = otherPart;
                    break;
                }
            }
            // A block that is in no part leaves the test unchanged.
            if (part != null) {
                // When the block is the last one in its part, the new part comes back empty but is
                // still inserted.
                TestPart newPart = this.SplitTestPartAtQuestionBlock(part, block);
                newPart.HasPause = part.HasPause;
                newPart.PauseTimeLimit = part.PauseTimeLimit;
                newPart.PauseIsSkipable = part.PauseIsSkipable;
                // The new part goes directly after the old one, keeping block order across parts.
                this.TestParts.Insert(this.TestParts.IndexOf(part) + 1, newPart);
                part.HasPause = true;
                part.PauseTimeLimit = pauseTimeLimit;
                part.PauseIsSkipable = pauseIsSkipable;
            }
        }
        /// <summary>
        /// Clears the pause of tp and, unless tp is the last part, merges the following part into
        /// it. A pause of the following part moves onto tp, so the pause after the merged content
        /// survives.
        /// </summary>
        public void RemovePause(TestPart tp) {
            tp.HasPause = false;
            // For the last part only the flag is cleared and no part is merged or removed.
            if (this.TestParts.IndexOf(tp) != this.TestParts.Count - 1) {
                TestPart otherPart = this.TestParts[this.TestParts.IndexOf(tp) + 1];
                // Blocks of the following part are appended in order after tp's own blocks.
                foreach (QuestionBlock qb in otherPart.QuestionBlocks) {
                    tp.QuestionBlocks.Add(qb);
                }
                if (otherPart.HasPause) {
                    tp.HasPause = otherPart.HasPause;
                    tp.PauseIsSkipable = otherPart.PauseIsSkipable;
                    tp.PauseTimeLimit = otherPart.PauseTimeLimit;
                }
                this.TestParts.Remove(otherPart);
            }

        }

        /// <summary>
        /// Moves every block after qb into a new part and returns it; qb stays in tp. Returns null
        /// when qb is not in tp.
        /// </summary>
        private TestPart SplitTestPartAtQuestionBlock(TestPart tp, QuestionBlock qb) {
            if (!tp.QuestionBlocks.Contains(qb)) {
                return null;
            }
            // For example, with blocks b0 to b3 and qb = b1, position is 2, so b2 and b3 move to
            // the new part and tp keeps b0 and b1.
            int position = tp.QuestionBlocks.IndexOf(qb) + 1;
            TestPart retVal = TestPart.New();
            for (int i = position; i < tp.QuestionBlocks.Count; i++) {
                retVal.QuestionBlocks.Add(tp.QuestionBlocks[i]);
            }
            // Removes exactly the blocks just copied, from position to the end of the list.
            tp.QuestionBlocks.RemoveRange(position, tp.QuestionBlocks.Count - position);
            return retVal;
        }

        public void SetQuestionSource(DataLayer dataLayer) {
        }

        /// <summary>
        /// Order-sensitive comparison: equal counts are required and the grades must match pairwise
        /// by index, checked from the end backwards.
        /// </summary>
        public bool CompareGrades(List<TestGrade> grades) {
            if (this.Grades.Count != grades.Count) return false;
            for (int i = grades.Count - 1; i >= 0; i--) {
                if (!this.Grades[i].Equals(grades[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Fills this test from a Test element. Root attributes are read first, then a loop walks
        /// the child nodes up to the closing Test tag. Attribute values use
        /// SerializeOptions.s_SerializeCulture, an empty attribute usually means null, an absent
        /// one leaves the current value, and any unparsable value throws an ArgumentException
        /// naming the field.
        /// </summary>
        public void FromXml(XmlReader reader, SerializeOptions options) {
            // Records which names were found; every name is entered as true when its value has
            // been read, and the root entry is added as false first.
            Dictionary<String, bool> tagsFound = new Dictionary<String, bool>();
            tagsFound[XML_TAG_ROOT] = false;
            // Skips any declaration, comments or whitespace so the reader sits on the root element
            // before the name check.
            reader.MoveToContent();
            if (reader.Name != Test.XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element) {
                throw new ArgumentException("Test.FromXml: Couldn't find root tag (Test required, read " + reader.Name + ",  NodeType:" + reader.NodeType);
            }
            // GetAttribute does not move the reader, so all root attributes can be read before the
            // child loop starts.
            String attVal = reader.GetAttribute(Test.XML_ATT_ID);
            if (attVal != null) {
                try {
                    this.Id = new Guid(attVal);
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid GUID (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_ID] = true;
            }
            // An absent or empty attribute sets TimeLimit to null. Parts are read later, so at
            // this point the setter just stores the value.
            attVal = reader.GetAttribute(Test.XML_ATT_TIMELIMIT);
            if (attVal != null && attVal != "") {
                try {
                    this.TimeLimit = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid time limit value (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_TIMELIMIT] = true;
            } else {
                TimeLimit = null;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_CREATIONID);
            if (attVal != null) {
                try {
                    this._creationId = new Guid(attVal);
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid creation id (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_CREATIONID] = true;
            }
            attVal = reader.GetAttribute(Test.XML_ATT_MANDATORID);
            if (attVal != null) {
                try {
                    this.MandatorId = new Guid(attVal);
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid mandator id value (no GUID): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_MANDATORID] = true;
            }

            // The author attribute and createdBy_user_id below both carry the creator id; this one
            // goes through the property, the later one writes the field, and the later value wins.
            attVal = reader.GetAttribute(Test.XML_ATT_AUTHOR);
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.CreatedByUserId = null;
                    } else {
                        this.CreatedByUserId = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid author value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_AUTHOR] = true;
            }

            // The empty-string check yields the same string either way; the attribute is stored as
            // read.
            attVal = reader.GetAttribute(Test.XML_ATT_CREATEDBY);
            if (attVal != null) {
                try {
                    this._createdBy = attVal.Equals(string.Empty) ? string.Empty : attVal;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid createdBy value: (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_CREATEDBY] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_CREATEDBYUSERID);
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        this._createdByUserId = null;
                    } else {
                        this._createdByUserId = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid createdBy_user_id value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_CREATEDBYUSERID] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_CREATED);
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        this.Created = null;
                    } else {
                        this.Created = DateTime.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid created value (no datetime): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_CREATED] = true;
            }

            // updated and modified both feed Modified; modified is read second and overrides a
            // different updated value.
            attVal = reader.GetAttribute(Test.XML_ATT_UPDATED);
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        this.Modified = null;
                    } else {
                        this.Modified = DateTime.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid updated value (no datetime): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_UPDATED] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_MODIFIED);
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        _modified = null;
                    } else {
                        this._modified = DateTime.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid modified value (no datetime): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_MODIFIED] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_UPDATEDBYUSER);
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        this.ModifiedByUserId = null;
                    } else {
                        this.ModifiedByUserId = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid updatedByUser value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_UPDATEDBYUSER] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_MODIFIEDBY);
            if (attVal != null) {
                try {
                    this._modifiedBy = attVal.Equals(string.Empty) ? string.Empty : attVal;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid modifiedBy value: (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_MODIFIEDBY] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_MODIFIEDBYUSERID);
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        this._modifiedByUserId = null;
                    } else {
                        this._modifiedByUserId = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid modifiedBy_user_id value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_MODIFIEDBYUSERID] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_DELETED);
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        this.Deleted = null;
                    } else {
                        this.Deleted = DateTime.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid deleted value (no datetime): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_DELETED] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_DELETEDBY);
            if (attVal != null) {
                try {
                    this._deletedBy = attVal.Equals(string.Empty) ? string.Empty : attVal;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid deletedBy value: (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_DELETEDBY] = true;
            }

            attVal = reader.GetAttribute(Test.XML_ATT_DELETEDBYUSERID);
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        this._deletedByUserId = null;
                    } else {
                        this._deletedByUserId = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid deletedBy_user_id value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_ATT_DELETEDBYUSERID] = true;
            }

            // Absent and empty attributes are treated alike here and leave CancellationPolicy
            // unchanged.
            attVal = reader.GetAttribute("CancellationPolicy");
            if (!string.IsNullOrEmpty(attVal)) {
                this.CancellationPolicy = attVal;
                tagsFound["CancellationPolicy"] = true;
            }
            // CanRescore may arrive both as this attribute and as a child element; the element is
            // read later and wins.
            attVal = reader.GetAttribute(Test.XML_TAG_CANRESCORE);
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.CanRescore = bool.Parse(attVal);
                    tagsFound[Test.XML_TAG_CANRESCORE] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid CanRescore value (no bool?): (" + attVal + ")");
                }
            }
            attVal = reader.GetAttribute("CanRescoreAfterExpiration");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.CanRescoreAfterExpiration = bool.Parse(attVal);
                    tagsFound["CanRescoreAfterExpiration"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid CanRescoreAfterExpiration value (no bool?): (" + attVal + ")");
                }
            }
            // Empty text clears Costs to null; any other text must parse as a decimal in the
            // serialization culture.
            attVal = reader.GetAttribute("Costs");
            if (attVal != null) {
                try {
                    if (attVal == string.Empty) {
                        this.Costs = null;
                    } else {
                        this.Costs = decimal.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid Costs value (no decimal?): (" + attVal + ")");
                }
                tagsFound["Costs"] = true;
            }
            // Unlike most attributes, an empty ImageFileId is not treated as null and fails the
            // GUID parse.
            attVal = reader.GetAttribute("ImageFileId");
            if (attVal != null) {
                try {
                    this.ImageFileId = new Guid(attVal);
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid ImageFileId value (no GUID): (" + attVal + ")");
                }
                tagsFound["ImageFileId"] = true;
            }
            // Boolean attributes follow one pattern from here on: absent or empty keeps the
            // current value, and other text must be True or False in any letter case for
            // bool.Parse.
            attVal = reader.GetAttribute("IsAvailableForEduCatalog");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsAvailableForEduCatalog = bool.Parse(attVal);
                    tagsFound["IsAvailableForEduCatalog"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsAvailableForEduCatalog value (no bool?): (" + attVal + ")");
                }
            }
            attVal = reader.GetAttribute("IsAvailableForLearners");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsAvailableForLearners = bool.Parse(attVal);
                    tagsFound["IsAvailableForLearners"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsAvailableForLearners value (no bool?): (" + attVal + ")");
                }
            }
            attVal = reader.GetAttribute("IsExternal");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsExternal = bool.Parse(attVal);
                    tagsFound["IsExternal"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsExternal value (no bool?): (" + attVal + ")");
                }
            }
            attVal = reader.GetAttribute("IsInfoLinkGenerated");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsInfoLinkGenerated = bool.Parse(attVal);
                    tagsFound["IsInfoLinkGenerated"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsInfoLinkGenerated value (no bool?): (" + attVal + ")");
                }
            }

            attVal = reader.GetAttribute("IsLinkGenerated");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsLinkGenerated = bool.Parse(attVal);
                    tagsFound["IsLinkGenerated"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsLinkGenerated value (no bool?): (" + attVal + ")");
                }
            }

            attVal = reader.GetAttribute("IsPermissionRequired");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsPermissionRequired = bool.Parse(attVal);
                    tagsFound["IsPermissionRequired"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsPermissionRequired value (no bool?): (" + attVal + ")");
                }
            }

            attVal = reader.GetAttribute("IsRateable");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsRateable = bool.Parse(attVal);
                    tagsFound["IsRateable"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsRateable value (no bool?): (" + attVal + ")");
                }
            }

            attVal = reader.GetAttribute("IsRestrictedByTargetGroup");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsRestrictedByTargetGroup = bool.Parse(attVal);
                    tagsFound["IsRestrictedByTargetGroup"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsRestrictedByTargetGroup value (no bool?): (" + attVal + ")");
                }
            }
            attVal = reader.GetAttribute("IsVisibleInEducationCard");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.IsVisibleInEducationCard = bool.Parse(attVal);
                    tagsFound["IsVisibleInEducationCard"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid IsVisibleInEducationCard value (no bool?): (" + attVal + ")");
                }
            }
            attVal = reader.GetAttribute("ItemTypeIsExpirable");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.ItemTypeIsExpirable = bool.Parse(attVal);
                    tagsFound["ItemTypeIsExpirable"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid ItemTypeIsExpirable value (no bool?): (" + attVal + ")");
                }
            }
            // Empty text clears LanguageId to null; the nullable integer attributes below follow
            // the same rule.
            attVal = reader.GetAttribute("LanguageId");
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.LanguageId = null;
                    } else {
                        this.LanguageId = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid LanguageId value (no int?): (" + attVal + ")");
                }
                tagsFound["LanguageId"] = true;
            }

            // Enum names are matched ignoring case; an unknown name throws.
            attVal = reader.GetAttribute("ItemType");
            if (attVal != null) {
                try {
                    this.ItemType = (ItemType)Enum.Parse(typeof(ItemType), attVal, true);
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid ItemType value (no BOItems.ItemType): (" + attVal + ")");
                }
                tagsFound["ItemType"] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_LEARNINGCONTENT);
            if (!string.IsNullOrEmpty(attVal)) {
                this.LearningContent = attVal;
                tagsFound[Test.XML_TAG_LEARNINGCONTENT] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_LEARNINGTYPEID);
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.LearningTypeId = null;
                    } else {
                        this.LearningTypeId = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid LearningTypeId value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_TAG_LEARNINGTYPEID] = true;
            }
            attVal = reader.GetAttribute("MaximumParticipants");
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.MaximumParticipants = null;
                    } else {
                        this.MaximumParticipants = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid MaximumParticipants value (no int?): (" + attVal + ")");
                }
                tagsFound["MaximumParticipants"] = true;
            }

            // A second source for RequalificationPeriodType is the RequalificationPerioType
            // attribute read further down, which overrides this value when present.
            attVal = reader.GetAttribute("RequalificationPeriodType");
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.RequalificationPeriodType = null;
                    } else {
                        this.RequalificationPeriodType = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid RequalificationPeriodType value (no int?): (" + attVal + ")");
                }
                tagsFound["RequalificationPeriodType"] = true;
            }

            attVal = reader.GetAttribute("RequalificationSpanMonths");
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.RequalificationSpanMonths = null;
                    } else {
                        this.RequalificationSpanMonths = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid RequalificationSpanMonths value (no int?): (" + attVal + ")");
                }
                tagsFound["RequalificationSpanMonths"] = true;
            }

            attVal = reader.GetAttribute("ShowRatingFromOthers");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.ShowRatingFromOthers = bool.Parse(attVal);
                    tagsFound["ShowRatingFromOthers"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid ShowRatingFromOthers value (no bool?): (" + attVal + ")");
                }
            }
            // The status override spans follow the nullable rule: empty means null, otherwise an
            // integer in the serialization culture.
            attVal = reader.GetAttribute(XML_TAG_EXPIRATIONALERTSPAN);
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.StatusOverrideAlertSpanMonths = null;
                    } else {
                        this.StatusOverrideAlertSpanMonths = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid StatusOverrideAlertSpanMonths value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_TAG_EXPIRATIONALERTSPAN] = true;
            }

            attVal = reader.GetAttribute(XML_TAG_EXPIRATION2NDALERTSPAN);
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.StatusOverride2ndAlertSpanWeeks = null;
                    } else {
                        this.StatusOverride2ndAlertSpanWeeks = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid StatusOverride2ndAlertSpanWeeks value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_TAG_EXPIRATION2NDALERTSPAN] = true;
            }

            attVal = reader.GetAttribute(XML_TAG_STATUSOVERRIDEINITIALMONTHS);
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.StatusOverrideInitialSpanMonths = null;
                    } else {
                        this.StatusOverrideInitialSpanMonths = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid StatusOverrideInitialSpanMonths value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_TAG_STATUSOVERRIDEINITIALMONTHS] = true;
            }

            attVal = reader.GetAttribute(XML_TAG_EXPIRATIONSPAN);
            if (attVal != null) {
                try {
                    if (attVal == "") {
                        this.StatusOverrideSpanMonths = null;
                    } else {
                        this.StatusOverrideSpanMonths = int.Parse(attVal, SerializeOptions.s_SerializeCulture);
                    }
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid StatusOverrideSpanMonths value (no int?): (" + attVal + ")");
                }
                tagsFound[Test.XML_TAG_EXPIRATIONSPAN] = true;
            }
            attVal = reader.GetAttribute("TrainerInfo");
            if (!string.IsNullOrEmpty(attVal)) {
                this.TrainerInfo = attVal;
                tagsFound["TrainerInfo"] = true;
            }
            attVal = reader.GetAttribute("Requirements");
            if (!string.IsNullOrEmpty(attVal)) {
                this.Requirements = attVal;
                tagsFound["Requirements"] = true;
            }
            attVal = reader.GetAttribute("Tag");
            if (!string.IsNullOrEmpty(attVal)) {
                this.Tag = attVal;
                tagsFound["Tag"] = true;
            }
            attVal = reader.GetAttribute("Tag2");
            if (!string.IsNullOrEmpty(attVal)) {
                this.Tag2 = attVal;
                tagsFound["Tag2"] = true;
            }
            // Comma-separated integers, for example 4,7,9. Any unparsable entry, including an
            // empty one from a trailing comma, fails the whole attribute.
            attVal = reader.GetAttribute("RecertificationExcludedTargetGroups");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.RecertificationExcludedTargetGroups = attVal.Split(new char[] {
                        ','
                    }).Select(int.Parse).ToList();
                    tagsFound["RecertificationExcludedTargetGroups"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid RecertificationExcludedTargetGroups value (no List<int>): (" + attVal + ")");
                }
            }
            // Entries are separated by semicolons and each is key=value with an integer key. For
            // example, 3=A;5=B gives {3: A, 5: B}. Entries that don't split into exactly two
            // pieces are dropped, and a repeated key throws.
            attVal = reader.GetAttribute("SelectedTargetGroups");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.SelectedTargetGroups =
                        attVal.Split(new char[] { ';' }).Select(part => part.Split(new char[] { '=' })).Where(part => part.Length == 2).ToDictionary(sp => int.Parse(sp[0]), sp => sp[1]);
                    tagsFound["SelectedTargetGroups"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid SelectedTargetGroups value (no Dictionary<int, string>): (" + attVal + ")");
                }
            }
            // Semicolon-separated GUIDs. This attribute is not entered into tagsFound.
            attVal = reader.GetAttribute("SelectedOUsForEduCatalog");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.SelectedOUsForEduCatalog = attVal.Split(new char[] { ';' }).Select(x => new Guid(x)).ToList();
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid SelectedOUsForEduCatalog value (no List<Guid>): (" + attVal + ")");
                }
            }
            // Comma-separated GUIDs, matching the format ToXml writes.
            attVal = reader.GetAttribute("ExcludedRatingCategories");
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    this.ExcludedRatingCategories = attVal.Split(new char[] { ',' }).Select(Guid.Parse).ToList();
                    tagsFound["ExcludedRatingCategories"] = true;
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid ExcludedRatingCategories value (no List<Guid>): (" + attVal + ")");
                }
            }
            // Converted with CommonHelper.GetInt and not wrapped in the usual try/catch.
            attVal = reader.GetAttribute("DeleteAfterYears");
            if (!string.IsNullOrEmpty(attVal)) {
                this.DeleteAfterYears = CommonHelper.GetInt(attVal);
                tagsFound["DeleteAfterYears"] = true;
            }
            attVal = reader.GetAttribute(Test.XML_ATT_RATINGREMINDERWEEKS);
            if (!string.IsNullOrEmpty(attVal)) {
                this.RatingReminderWeeks = CommonHelper.GetInt(attVal);
                tagsFound[Test.XML_ATT_RATINGREMINDERWEEKS] = true;
            }
            // Read after the RequalificationPeriodType attribute, so a non-empty value here
            // replaces it.
            attVal = reader.GetAttribute(Test.XML_TAG_REQUALIFICATIONPERIODTYPE);
            if (!string.IsNullOrEmpty(attVal)) {
                this.RequalificationPeriodType = CommonHelper.GetInt(attVal);
                tagsFound[Test.XML_TAG_REQUALIFICATIONPERIODTYPE] = true;
            }
            // Stored into RequalificationSpanMonths and read after that attribute's own name, so
            // this value wins when both are present.
            attVal = reader.GetAttribute(Test.XML_TAG_NEWCREDITPOINTSSPANMONTHS);
            if (!string.IsNullOrEmpty(attVal)) {
                this.RequalificationSpanMonths = CommonHelper.GetInt(attVal);
                tagsFound[Test.XML_TAG_NEWCREDITPOINTSSPANMONTHS] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_FIRSTREMINDERVARIANTTEMPLATEID);
            if (!string.IsNullOrEmpty(attVal)) {
                this.FirstReminderVariantTemplateId = CommonHelper.GetGuid(attVal);
                tagsFound[Test.XML_TAG_FIRSTREMINDERVARIANTTEMPLATEID] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_SECONDREMINDERVARIANTTEMPLATEID);
            if (!string.IsNullOrEmpty(attVal)) {
                this.SecondReminderVariantTemplateId = CommonHelper.GetGuid(attVal);
                tagsFound[Test.XML_TAG_SECONDREMINDERVARIANTTEMPLATEID] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_EXPIRATIONREMINDERVARIANTTEMPLATEID);
            if (!string.IsNullOrEmpty(attVal)) {
                this.ExpirationReminderVariantTemplateId = CommonHelper.GetGuid(attVal);
                tagsFound[Test.XML_TAG_EXPIRATIONREMINDERVARIANTTEMPLATEID] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_BEGINREMINDERVARIANTTEMPLATEID);
            if (!string.IsNullOrEmpty(attVal)) {
                this.BeginReminderVariantTemplateId = CommonHelper.GetGuid(attVal);
                tagsFound[Test.XML_TAG_BEGINREMINDERVARIANTTEMPLATEID] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_CERTIFICATIONTYPE);
            if (attVal != null) {
                try {
                    this.CertificationType = (CertificationType)Enum.Parse(typeof(CertificationType), attVal, true);
                } catch {
                    throw new ArgumentException("Test.FromXml: Invalid CertificationType value (no CertificationType): (" + attVal + ")");
                }
                tagsFound[Test.XML_TAG_CERTIFICATIONTYPE] = true;
            }
            // An unparsable or out-of-range byte sets the interval to null instead of throwing; an
            // empty attribute leaves the value unchanged.
            attVal = reader.GetAttribute(XML_TAG_CERTYEARLYSTARTINTERVAL);
            byte startInterval;
            if (!string.IsNullOrEmpty(attVal)) {
                if (byte.TryParse(attVal, out startInterval)) {
                    CertYearlyInterval = startInterval;
                } else {
                    CertYearlyInterval = null;
                }
            }
            // Same handling as the interval, using a short value.
            attVal = reader.GetAttribute(XML_TAG_CERTYEARLYSTARTYEAR);
            short startYear;
            if (!string.IsNullOrEmpty(attVal)) {
                if (short.TryParse(attVal, out startYear)) {
                    CertYearlyStartYear = startYear;
                } else {
                    CertYearlyStartYear = null;
                }
            }
            attVal = reader.GetAttribute(Test.XML_TAG_MANAGERFIRSTREMINDERNOTIFICATIONVARIANTID);
            if (!string.IsNullOrEmpty(attVal)) {
                this.ManagerFirstReminderNotificationVariantId = CommonHelper.GetGuid(attVal);
                tagsFound[Test.XML_TAG_MANAGERFIRSTREMINDERNOTIFICATIONVARIANTID] = true;
            }
            // Case-insensitive enum name. The inner empty check repeats the outer one, so the null
            // branch is not reached.
            attVal = reader.GetAttribute(Test.XML_TAG_MANAGERFIRSTREMINDERNOTIFICATIONRECIPIENTS);
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    if (!string.IsNullOrEmpty(attVal)) {
                        this.ManagerFirstReminderNotificationRecipients = (ManagerReCertNotificationRecipient)Enum.Parse(typeof(ManagerReCertNotificationRecipient), attVal, true);
                    } else {
                        this.ManagerFirstReminderNotificationRecipients = null;
                    }
                } catch (Exception ex) {
                    throw new ArgumentException("Test.FromXml: Invalid ManagerFirstReminderNotificationRecipients value (no Enums.ManagerReCertNotificationRecipient): (" + attVal + ")" + ex);
                }
            }
            attVal = reader.GetAttribute(Test.XML_TAG_MANAGERSECONDREMINDERNOTIFICATIONVARIANTID);
            if (!string.IsNullOrEmpty(attVal)) {
                this.ManagerSecondReminderNotificationVariantId = CommonHelper.GetGuid(attVal);
                tagsFound[Test.XML_TAG_MANAGERSECONDREMINDERNOTIFICATIONVARIANTID] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_MANAGERSECONDREMINDERNOTIFICATIONRECIPIENTS);
            if (!string.IsNullOrEmpty(attVal)) {
                try {
                    if (!string.IsNullOrEmpty(attVal)) {
                        this.ManagerSecondReminderNotificationRecipients = (ManagerReCertNotificationRecipient)Enum.Parse(typeof(ManagerReCertNotificationRecipient), attVal, true);
                    } else {
                        this.ManagerSecondReminderNotificationRecipients = null;
                    }
                } catch (Exception ex) {
                    throw new ArgumentException("Test.FromXml: Invalid ManagerSecondReminderNotificationRecipients value (no Enums.ManagerReCertNotificationRecipient): (" + attVal + ")" + ex);
                }
            }
            attVal = reader.GetAttribute(Test.XML_TAG_CONTENTOWNER);
            if (!string.IsNullOrEmpty(attVal)) {
                this.ContentOwner = attVal;
                tagsFound[Test.XML_TAG_CONTENTOWNER] = true;
            }
            attVal = reader.GetAttribute(Test.XML_TAG_INFOURL);
            if (!string.IsNullOrEmpty(attVal)) {
                this.InfoUrl = attVal;
                tagsFound[Test.XML_TAG_INFOURL] = true;
            }
            #region Nested XML part parsing
            // Walks every node until the closing Test tag. Each pass checks the current node
            // against each known element in turn; a handler that reads moves the reader, so later
            // checks in the same pass see wherever the reader now stands, and the Read at the
            // bottom advances once more.
            while (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.EndElement) {
                // Contact details come as attributes; the photo may follow as a nested row holding
                // the file itself. Any failure in this block is rethrown as a generic
                // invalid-ContactInformation error.
                if (reader.Name == "ContactInformation" && reader.NodeType == XmlNodeType.Element) {
                    try {
                        attVal = reader.GetAttribute(Test.XML_TAG_DESCRIPTION);
                        if (!string.IsNullOrEmpty(attVal)) {
                            this.ContactInformation.Description = attVal;
                        }
                        attVal = reader.GetAttribute("Email");
                        if (!string.IsNullOrEmpty(attVal)) {
                            this.ContactInformation.Email = attVal;
                        }
                        attVal = reader.GetAttribute(Test.XML_TAG_NAME);
                        if (!string.IsNullOrEmpty(attVal)) {
                            this.ContactInformation.Name = attVal;
                        }
                        attVal = reader.GetAttribute("TelephoneNumber");
                        if (!string.IsNullOrEmpty(attVal)) {
                            this.ContactInformation.TelephoneNumber = attVal;
                        }
                        // Only a non-empty element can carry the embedded photo row.
                        attVal = reader.GetAttribute("Foto_file_id");
                        if (!reader.IsEmptyElement) {
                            reader.Read();// element row 
                            if (!string.IsNullOrEmpty(attVal) && reader.Name == "Foto_file_row" && reader.NodeType == XmlNodeType.Element) {
                                // An existing stored file with the same id is reused instead of
                                // uploading another copy.
                                DataRow r = BOFiles.SelectFile(new Guid(attVal));
                                if (r != null) {
                                    this.ContactInformation.Foto_file_id = new Guid(attVal);
                                } else {
                                    // The DataSet infers its schema from the embedded row XML, and
                                    // the first row of its last table is taken as the file record.
                                    DataSet ds = new DataSet();
                                    ds.ReadXml(reader, XmlReadMode.InferSchema); // just row content
                                    if (ds.Tables.Count > 0 && ds.Tables[ds.Tables.Count - 1].Rows.Count > 0) {
                                        r = ds.Tables[ds.Tables.Count - 1].Rows[0];
                                        // Uploads the embedded file under this test's mandator,
                                        // decoding filedata from Base64; the uploader is
                                        // CreatedByUserId, or 0 when that is null.
                                        this.ContactInformation.Foto_file_id = BOFiles.UploadNewFile(
                                            this.MandatorId,
                                            r["filename"].ToString(),
                                            r["name"].ToString(),
                                            "Uploaded contact photo file",
                                            r["mimeType"].ToString(),
                                            BOFiles.FileClasses.XML_Format,
                                            Convert.FromBase64String(r["filedata"].ToString()),
                                            null,
                                            this.CreatedByUserId  ?? 0);
                                    }
                                }
                            }
                            // Steps past the photo content so that the loop's own Read continues
                            // behind it.
                            reader.Read(); // exit element
                        }
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid ContactInformation");
                    }
                    tagsFound["ContactInformation"] = true;
                }

                // Empty elements are skipped by every handler, so an empty tag leaves the current
                // value unchanged.
                if (reader.Name == XML_TAG_CERTIFICATELAYOUTID && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String clattVal = reader.ReadString();
                    try {
                        CertificateId = new Guid(clattVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid Certificate Layout Id value (" + clattVal + ")");
                    }
                    tagsFound[Test.XML_TAG_CERTIFICATELAYOUTID] = true;
                }
                // ReadString returns the element's text and leaves the reader on its end tag,
                // which no later check matches; the bottom Read then moves on.
                if (reader.Name == XML_TAG_PRINTPAGENUMBERS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String pnattVal = reader.ReadString();
                    try {
                        this.PrintPageNumbers = bool.Parse(pnattVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid PrintPageNumbers value (" + pnattVal + ")");
                    }
                    tagsFound[Test.XML_TAG_PRINTPAGENUMBERS] = true;
                }

                if (reader.Name == XML_TAG_SHOWWRONGQUESTIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String pnattVal = reader.ReadString();
                    try {
                        this.ShowWrongQuestions = bool.Parse(pnattVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid ShowWrongQuestions value (" + pnattVal + ")");
                    }
                    tagsFound[Test.XML_TAG_SHOWWRONGQUESTIONS] = true;
                }

                // Parsed as a 16-bit integer, so values beyond the short range are rejected.
                if (reader.Name == XML_TAG_COLUMNSPERPRINTPAGE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String cvattVal = reader.ReadString();
                    try {
                        this.ColumnsPerPrintPage = Convert.ToInt16(cvattVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid columns per print-page value (" + cvattVal + ")");
                    }
                    tagsFound[Test.XML_TAG_COLUMNSPERPRINTPAGE] = true;
                }

                // Steps into the element so that the multilingual parser starts at its content,
                // then steps once more afterwards.
                if (reader.Name == XML_TAG_PRINTFOOTERLEFT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    reader.Read();
                    try {
                        this.PrintFooterLeft = Questions.PlainMultilingualText.NewFromXml(reader, options);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid certificate footer left value ");
                    }
                    tagsFound[Test.XML_TAG_PRINTFOOTERLEFT] = true;
                    reader.Read();
                }

                if (reader.Name == XML_TAG_PRINTFOOTERRIGHT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    reader.Read();
                    try {
                        this.PrintFooterRight = Questions.PlainMultilingualText.NewFromXml(reader, options);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid certificate footer right value ");
                    }
                    tagsFound[Test.XML_TAG_PRINTFOOTERRIGHT] = true;
                    reader.Read();
                }
                if (reader.Name == XML_TAG_CONSIDEREXCLUDINGQUESTIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    try {
                        this.ConsiderExcludingQuestions = bool.Parse(tabVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ConsiderExcludingQuestions (" + tabVal + ")");
                    }
                    tagsFound[Test.XML_TAG_CONSIDEREXCLUDINGQUESTIONS] = true;
                }
                if (reader.Name == XML_TAG_CONSIDERLEARNINGTARGETS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    try {
                        this.ConsiderLearningTargets = bool.Parse(tabVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ConsiderLearningTarget (" + tabVal + ")");
                    }
                    tagsFound[Test.XML_TAG_CONSIDERLEARNINGTARGETS] = true;
                }

                // The multilingual description is reduced to the text stored for language id 1031.
                if (reader.Name == Test.XML_TAG_DESCRIPTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    reader.Read();
                    this.Description = Veldabex.BizObjects.Tas.Questions.PlainMultilingualText.NewFromXml(reader, options).GetText(1031);
                }
                // Plain-string description as written by ItemToXml; it replaces any earlier
                // multilingual description.
                if (reader.Name == Test.XML_TAG_DESCRIPTION_81 && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    this.Description = reader.ReadString();
                }
                if (reader.Name == XML_TAG_VISIBLEINEDUCATIONCARD && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    try {
                        this.IsVisibleInEducationCard = bool.Parse(tabVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for IsVisibleInEducationCard (" + tabVal + ")");
                    }
                    tagsFound[Test.XML_TAG_VISIBLEINEDUCATIONCARD] = true;
                }
                // The integer read is multiplied by 45 into EducationTime, so 2 becomes 90. An
                // EducationTime element read after it replaces that value.
                if (reader.Name == XML_TAG_AVAILABLESCORE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String pnattVal = reader.ReadString();
                    try {
                        this.EducationTime = int.Parse(pnattVal) * 45;
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for AvailableScore (" + pnattVal + ")");
                    }
                    tagsFound[Test.XML_TAG_AVAILABLESCORE] = true;
                }
                if (reader.Name == XML_TAG_EDUCATIONTIME && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    try {
                        this.EducationTime = int.Parse(tabVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for EducationTime (" + tabVal + ")");
                    }
                    tagsFound[Test.XML_TAG_EDUCATIONTIME] = true;
                }
                if (reader.Name == XML_TAG_CANRESCORE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    try {
                        this.CanRescore = bool.Parse(tabVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for CanRescore (" + tabVal + ")");
                    }
                    tagsFound[Test.XML_TAG_CANRESCORE] = true;
                }
                if (reader.Name == XML_TAG_LEARNINGTYPEID && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    try {
                        this.LearningTypeId = new int?(Convert.ToInt32(tabVal));
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for LearningTypeId (" + tabVal + ")");
                    }
                    tagsFound[Test.XML_TAG_LEARNINGTYPEID] = true;
                }
                if (reader.Name == XML_TAG_LEARNINGCONTENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    this.LearningContent = tabVal;
                    tagsFound[Test.XML_TAG_LEARNINGCONTENT] = true;
                }
                if (reader.Name == XML_TAG_ENABLERESULTPRINTING && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    try {
                        this.EnableResultPrinting = bool.Parse(tabVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for EnableResultPrinting (" + tabVal + ")");
                    }
                    tagsFound[Test.XML_TAG_ENABLERESULTPRINTING] = true;
                }
                if (reader.Name == XML_TAG_ENABLETESTPARTSELECTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tabVal = reader.ReadString();
                    try {
                        this.EnableTestPartSelection = bool.Parse(tabVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for EnableTestPartSelection (" + tabVal + ")");
                    }
                    tagsFound[Test.XML_TAG_ENABLETESTPARTSELECTION] = true;
                }
                if (reader.Name == XML_TAG_FROZEN && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String fVal = reader.ReadString();
                    try {
                        this.Frozen = bool.Parse(fVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for Frozen (" + fVal + ")");
                    }
                    tagsFound[Test.XML_TAG_FROZEN] = true;
                }
                // Reads TestGrade elements until the closing Grades tag; each goes through
                // AddGrade, so overlapping ranges in the XML throw.
                if (reader.Name == XML_TAG_GRADES && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    reader.Read();  //go into the subtree
                    while (reader.Name != XML_TAG_GRADES || reader.NodeType != XmlNodeType.EndElement) {
                        TestGrade tGrade = TestGrade.NewFromXml(reader, options);
                        this.AddGrade(tGrade);
                        reader.Read();   //advance through the xml stream
                    }
                    tagsFound[Test.XML_TAG_GRADES] = true;
                }
                // InternalName fills Tag, possibly replacing a Tag attribute read earlier.
                if (reader.Name == XML_TAG_INTERNALNAME && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    try {
                        this.Tag = reader.ReadString();
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid internal name value ");
                    }
                    tagsFound[Test.XML_TAG_INTERNALNAME] = true;
                }
                if (reader.Name == XML_TAG_ISTEMPLATE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tempVal = reader.ReadString();
                    try {
                        this.IsTemplate = bool.Parse(tempVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for IsTemplate (" + tempVal + ")");
                    }
                    tagsFound[Test.XML_TAG_ISTEMPLATE] = true;
                }
                // Empty text asks for null, but the threshold setter ignores null assignments, so
                // the previous value, initially the default, stays.
                if (reader.Name == XML_TAG_MAINSUBJECTGROUPTHRESHOLD && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String msgtVal = reader.ReadString();
                    try {
                        if (msgtVal != null && msgtVal != "") {
                            this.MainSubjectGroupThreshold = int.Parse(msgtVal, SerializeOptions.s_SerializeCulture);
                        } else {
                            this.MainSubjectGroupThreshold = null;
                        }
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for MainSubjectGroupThreshold (" + msgtVal + ")");
                    }
                    tagsFound[Test.XML_TAG_MAINSUBJECTGROUPTHRESHOLD] = true;
                }
                if (reader.Name == XML_TAG_MAXIMUMANSWERATTEMPTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String tempVal = reader.ReadString();
                    try {
                        if (tempVal != null && tempVal != "") {
                            this.MaximumAnswerAttempts = int.Parse(tempVal, SerializeOptions.s_SerializeCulture);
                        } else {
                            this.MaximumAnswerAttempts = null;
                        }
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for MaximumAnswerAttempts (" + tempVal + ")");
                    }
                    tagsFound[Test.XML_TAG_MAXIMUMANSWERATTEMPTS] = true;
                }
                if (reader.Name == XML_TAG_MAXIMUMEXECUTIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String meVal = reader.ReadString();
                    try {
                        if (meVal != null && meVal != "") {
                            this.MaximumExecutions = int.Parse(meVal, SerializeOptions.s_SerializeCulture);
                        } else {
                            this.MaximumExecutions = null;
                        }
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for MaximumExecutions (" + meVal + ")");
                    }
                    tagsFound[Test.XML_TAG_MAXIMUMEXECUTIONS] = true;
                }
                if (reader.Name == XML_TAG_MIXANSWERPARTORDER && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String maoVal = reader.ReadString();
                    try {
                        this.MixAnswerPartOrder = bool.Parse(maoVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for MixAnswerPartOrder (" + maoVal + ")");
                    }
                    tagsFound[Test.XML_TAG_MIXANSWERPARTORDER] = true;
                }
                if (reader.Name == XML_TAG_MANUALORDERING && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String maoVal = reader.ReadString();
                    try {
                        this.ManualOrdering = bool.Parse(maoVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ManualOrdering (" + maoVal + ")");
                    }
                    tagsFound[Test.XML_TAG_MANUALORDERING] = true;
                }
                // The mode is stored as its integer value, for example 2 for Poll.
                if (reader.Name == XML_TAG_TESTMODE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String moVal = reader.ReadString();
                    try {
                        this.Mode = (TestMode)int.Parse(moVal, SerializeOptions.s_SerializeCulture);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid mode (" + moVal + ")");
                    }
                    tagsFound[Test.XML_TAG_TESTMODE] = true;
                }
                // Element text must be non-empty: an explicit empty element is skipped by the
                // check, but an opened element with no text throws here.
                if (reader.Name == XML_TAG_TITLE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    this.Title = reader.ReadString();
                    if (this.Title == string.Empty) { throw new ArgumentException("Test.FromXml: Invalid Title - can not be empty!"); }
                    tagsFound[Test.XML_TAG_TITLE] = true;
                }

                // Goes through this class's setter, which stores the text as the learner title.
                if (reader.Name == XML_TAG_TITLEFORLEARNERS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    this.TitleForLearners = reader.ReadString();
                    tagsFound[Test.XML_TAG_TITLEFORLEARNERS] = true;
                }

                // The multilingual Name element sets Title from the first language it contains; an
                // empty text or one without languages throws.
                if (reader.Name == XML_TAG_NAME && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    reader.Read();
                    PlainMultilingualText tabVal = PlainMultilingualText.NewFromXml(reader, options);
                    if (tabVal != null && !tabVal.IsEmpty && tabVal.GetLanguages().Count > 0) {
                        foreach (int lcid in tabVal.GetLanguages()) {
                            this.Title = tabVal.GetText(lcid);
                            break;
                        }
                    } else {
                        throw new Exception("Invalid Title found according to empty languages");
                    }
                    tagsFound[Test.XML_TAG_TITLE] = true;
                    reader.Read();
                }
                if (reader.Name == XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String osgtVal = reader.ReadString();
                    try {
                        if (!string.IsNullOrEmpty(osgtVal)) {
                            this.OtherSubjectGroupsThreshold = int.Parse(osgtVal, SerializeOptions.s_SerializeCulture);
                        } else {
                            this.OtherSubjectGroupsThreshold = null;
                        }
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for OtherSubjectGroupsThreshold (" + osgtVal + ")");
                    }
                    tagsFound[Test.XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD] = true;
                }
                if (reader.Name == XML_TAG_PRINTCERTIFICATE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String pcVal = reader.ReadString();
                    try {
                        this.PrintCertificate = bool.Parse(pcVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for PrintCertificate (" + pcVal + ")");
                    }
                    tagsFound[Test.XML_TAG_PRINTCERTIFICATE] = true;
                }
                if (reader.Name == XML_TAG_PRINTERONLY && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String pVal = reader.ReadString();
                    try {
                        this.PrinterOnly = bool.Parse(pVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for PrinterOnly (" + pVal + ")");
                    }
                    tagsFound[Test.XML_TAG_PRINTERONLY] = true;
                }
                // An integer is cast straight to the enum, a boolean maps True to
                // MonitoringAndLearnerDesktop and False to none, and any other text leaves the
                // value unchanged but still counts as found.
                if (reader.Name == XML_TAG_PRINTRESULTDETAILS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String rdVal = reader.ReadString();
                    try {
                        int? val = CommonHelper.GetInt(rdVal);
                        if (val != null) {
                            this.PrintResultDetails = (EnumPrintResultDetails)CommonHelper.GetInt(rdVal).Value;
                        } else if (CommonHelper.GetBool(rdVal) != null) {
                            this.PrintResultDetails = CommonHelper.GetBool(rdVal).Value ? Test.EnumPrintResultDetails.MonitoringAndLearnerDesktop : Test.EnumPrintResultDetails.none;
                        }
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for PrintResultDetails (" + rdVal + ")");
                    }
                    tagsFound[Test.XML_TAG_PRINTRESULTDETAILS] = true;
                }
                if (reader.Name == XML_TAG_RESULTCALCULATIONMODE && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String rcmVal = reader.ReadString();
                    try {
                        this.ResultCalculationMode = (TestResultCalulcationMode)int.Parse(rcmVal, SerializeOptions.s_SerializeCulture);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid ResultCalculationMode value (" + rcmVal + ")");
                    }
                    tagsFound[Test.XML_TAG_RESULTCALCULATIONMODE] = true;
                }
                if (reader.Name == XML_TAG_SAVESTATISTICALINFORMATIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String ssiVal = reader.ReadString();
                    try {
                        this.SaveStatisticalInformations = bool.Parse(ssiVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for SaveStatisticalInformations (" + ssiVal + ")");
                    }
                    tagsFound[Test.XML_TAG_SAVESTATISTICALINFORMATIONS] = true;
                }
                if (reader.Name == XML_TAG_SHOWPROGRESSBAR && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String spbVal = reader.ReadString();
                    try {
                        this.ShowProgressBar = bool.Parse(spbVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ShowProgressBar (" + spbVal + ")");
                    }
                    tagsFound[Test.XML_TAG_SHOWPROGRESSBAR] = true;
                }
                if (reader.Name == XML_TAG_SHOWRESULTBULB && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String vrrVal = reader.ReadString();
                    try {
                        this.ShowResultBulb = bool.Parse(vrrVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ShowResultBulb (" + vrrVal + ")");
                    }
                    tagsFound[Test.XML_TAG_SHOWRESULTBULB] = true;
                }
                if (reader.Name == XML_TAG_SHOWRESULTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String srVal = reader.ReadString();
                    try {
                        this.ShowResults = bool.Parse(srVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ShowResults (" + srVal + ")");
                    }
                    tagsFound[Test.XML_TAG_SHOWRESULTS] = true;
                }
                if (reader.Name == XML_TAG_SHOWREVISION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String srVal = reader.ReadString();
                    try {
                        this.ShowRevision = bool.Parse(srVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ShowRevision (" + srVal + ")");
                    }
                    tagsFound[Test.XML_TAG_SHOWREVISION] = true;
                }
                if (reader.Name == XML_TAG_SHOWSOLUTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String ssVal = reader.ReadString();
                    try {
                        this.ShowSolution = bool.Parse(ssVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ShowSolution (" + ssVal + ")");
                    }
                    tagsFound[Test.XML_TAG_SHOWSOLUTION] = true;
                }
                // Unlike the other thresholds, empty text here fails int.Parse and throws.
                if (reader.Name == XML_TAG_SUMMARYPASSINGTHRESHOLD && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String ptVal = reader.ReadString();
                    try {
                        this.SummaryPassingThreshold = int.Parse(ptVal, SerializeOptions.s_SerializeCulture);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for PassThreshold (" + ptVal + ")");
                    }
                    tagsFound[Test.XML_TAG_SUMMARYPASSINGTHRESHOLD] = true;
                }
                if (reader.Name == XML_TAG_USEGRADING && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String ugVal = reader.ReadString();
                    try {
                        this.UseGrading = bool.Parse(ugVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for UseGrading (" + ugVal + ")");
                    }
                    tagsFound[Test.XML_TAG_USEGRADING] = true;
                }
                // Written into the field, so an explicit value read from XML replaces the default
                // derived from Mode.
                if (reader.Name == XML_TAG_GENERATELEARNWAYRECOMMENDATIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String glrVal = reader.ReadString();
                    try {
                        this._generateLearnwayRecommendations = bool.Parse(glrVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid generate-learnway-recommendations value (" + glrVal + ")");
                    }
                    tagsFound[Test.XML_TAG_GENERATELEARNWAYRECOMMENDATIONS] = true;
                }
                // A non-integer value is ignored, keeping the current player value.
                if (reader.Name == XML_TAG_PLAYERID && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String pidVal = reader.ReadString();
                    try {
                        int? val = CommonHelper.GetInt(pidVal);
                        if (val != null) {
                            this.PlayerId = (TasPlayer)CommonHelper.GetInt(pidVal).Value;
                        }
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for PlayerId (" + pidVal + ")");
                    }
                    tagsFound[Test.XML_TAG_PLAYERID] = true;
                }
                if (reader.Name == XML_TAG_NAVIGATIONLANGUAGEID && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String nlidVal = reader.ReadString();
                    try {
                        this.NavigationLanguageId = int.Parse(nlidVal, SerializeOptions.s_SerializeCulture);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid navigation-languageId value (" + nlidVal + ")");
                    }
                    tagsFound[Test.XML_TAG_NAVIGATIONLANGUAGEID] = true;
                }

                // ReadElementContentAsString moves the reader past the end tag onto the next node,
                // which later checks in this same pass may handle.
                if (reader.Name == XML_TAG_STARTPAGETEXT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String spVal = reader.ReadElementContentAsString();
                    try {
                        this.StartPageText = spVal;
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid start-page-text value ");
                    }
                    tagsFound[Test.XML_TAG_STARTPAGETEXT] = true;
                }
                if (reader.Name == XML_TAG_RESULTPAGETEXT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String rpVal = reader.ReadElementContentAsString();
                    try {
                        this.ResultPageText = rpVal;
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid result-page-text value ");
                    }
                    tagsFound[Test.XML_TAG_RESULTPAGETEXT] = true;
                }
                if (reader.Name == XML_TAG_USESTANDARDSTARTPAGETEXT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String ussppVal = reader.ReadString();
                    try {
                        this.UseStandardStartPageText = bool.Parse(ussppVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid Use-Standard-Start-Page-Text value (" + ussppVal + ")");
                    }
                    tagsFound[Test.XML_TAG_USESTANDARDSTARTPAGETEXT] = true;
                }
                if (reader.Name == XML_TAG_USESTANDARDRESULTPAGETEXT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String usrpVal = reader.ReadString();
                    try {
                        this.UseStandardResultPageText = bool.Parse(usrpVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid Use-Standard-Result-Page-Text value (" + usrpVal + ")");
                    }
                    tagsFound[Test.XML_TAG_USESTANDARDRESULTPAGETEXT] = true;
                }
                // The session is parsed from the first child node and then receives this test's
                // question-serialization switch.
                if (reader.Name == XML_TAG_FROZENTESTSESSION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    reader.Read();  // forward to subnodes
                    this.FrozenTestSession = TestSession.NewFromXml(reader, options);
                    this.FrozenTestSession.SerializeXMLWithTestSessionQuestions = this.SerializeXMLWithTestSessionQuestions;
                    reader.Read(); // forward to tail of subnodes
                    tagsFound[Test.XML_TAG_FROZENTESTSESSION] = true;
                }
                // Empty text becomes 0.
                if (reader.Name == XML_TAG_CHECKLRBEFOREEXECUTION && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String clbeVal = reader.ReadString();
                    try {
                        if (!string.IsNullOrEmpty(clbeVal)) {
                            this.CheckLRbeforeExecution = int.Parse(clbeVal, SerializeOptions.s_SerializeCulture);
                        } else {
                            this.CheckLRbeforeExecution = 0;
                        }
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for CheckLRbeforeExecution (" + clbeVal + ")");
                    }
                    tagsFound[Test.XML_TAG_CHECKLRBEFOREEXECUTION] = true;
                }
                // Empty text and 0 both end up as null; for example, 0 becomes null and 6 stays 6.
                // These spans are not entered into tagsFound.
                if (reader.Name == XML_TAG_STATUSOVERRIDEINITIALMONTHS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String soimVal = reader.ReadString();
                    try {
                        if (!string.IsNullOrEmpty(soimVal)) {
                            this.StatusOverrideInitialSpanMonths = int.Parse(soimVal, SerializeOptions.s_SerializeCulture);
                        } else {
                            this.StatusOverrideInitialSpanMonths = 0;
                        }
                        //Fix per nullable StatusInitialOverrideSpanMonths
                        int? tmp = this.StatusOverrideInitialSpanMonths;
                        if (tmp == 0)
                            this.StatusOverrideInitialSpanMonths = null;

                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for StatusOverrideInitialSpanMonths (" + soimVal + ")");
                    }
                }

                if (reader.Name == XML_TAG_EXPIRATIONSPAN && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String eVal = reader.ReadString();
                    try {
                        if (!string.IsNullOrEmpty(eVal)) {
                            this.StatusOverrideSpanMonths = int.Parse(eVal, SerializeOptions.s_SerializeCulture);
                        } else {
                            this.StatusOverrideSpanMonths = 0;
                        }
                        //Fix per nullable StatusOverrideSpanMonths
                        int? tmp = this.StatusOverrideSpanMonths;
                        if (tmp == 0)
                            this.StatusOverrideSpanMonths = null;

                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for StatusOverrideSpanMonths (" + eVal + ")");
                    }
                }
                if (reader.Name == XML_TAG_EXPIRATIONALERTSPAN && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String eaVal = reader.ReadString();
                    try {
                        if (!string.IsNullOrEmpty(eaVal)) {
                            this.StatusOverrideAlertSpanMonths = int.Parse(eaVal, SerializeOptions.s_SerializeCulture);
                        } else {
                            this.StatusOverrideAlertSpanMonths = 0;
                        }
                        //Fix per nullable StatusOverrideAlertSpanMonths
                        int? tmp = this.StatusOverrideAlertSpanMonths;
                        if (tmp == 0)
                            this.StatusOverrideAlertSpanMonths = null;

                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for StatusOverrideAlertSpanMonths (" + eaVal + ")");
                    }
                }
                // Parsed with bool.Parse; anything other than True or False in any case throws.
                if (reader.Name == XML_TAG_RESETSCORMDATA && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    String clbeVal = reader.ReadString();
                    try {
                        this.ResetScormData = bool.Parse(clbeVal);
                    } catch {
                        throw new ArgumentException("Test.FromXml: Invalid value for ResetScormData (" + clbeVal + ")");
                    }
                    tagsFound[Test.XML_TAG_RESETSCORMDATA] = true;
                }
                // Reads TestPart elements until the closing TestParts tag and appends them to the
                // current list; parts already present are kept.
                if (reader.Name == XML_TAG_TESTPARTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    reader.Read();  //go into the subtree
                    while (reader.Name != XML_TAG_TESTPARTS || reader.NodeType != XmlNodeType.EndElement) {

                        TestPart tPart = TestPart.NewFromXml(reader, options);
                        this.TestParts.Add(tPart);
                        reader.Read();
                    }
                    tagsFound[Test.XML_TAG_TESTPARTS] = true;
                }
                #endregion Nested XML part parsing
                // Advances one node per pass; the loop ends once the reader stands on the closing
                // Test tag.
                reader.Read();   //advance through the xml stream
            }
            // The root entry is marked found once its end tag has been reached.
            tagsFound[Test.XML_TAG_ROOT] = true;
            // Any entry still false ends the load with an exception naming it.
            foreach (string s in tagsFound.Keys) {
                if (tagsFound[s] == false) {
                    throw new Exception("Test.FromXml: no valid content for " + s + " found.");

                }
            }
        }

        /// <summary>
        /// Writes this test as a Test element. The root attributes, including those ItemToXml adds,
        /// must come before any child element, then item elements, test settings, the optional
        /// frozen session and the test parts follow.
        /// </summary>
        public void ToXml(XmlWriter writer, SerializeOptions options) {
            #region write the start tag and handle all attributes
            writer.WriteStartElement(Test.XML_TAG_ROOT);
            // Nullable values written with ToString become empty text when null, which FromXml
            // reads back as null where it accepts empty values.
            writer.WriteAttributeString(XML_ATT_ID, this.Id.ToString());
            writer.WriteAttributeString(XML_ATT_CREATIONID, this.CreationId.ToString());
            writer.WriteAttributeString(XML_ATT_MANDATORID, this.MandatorId.ToString());
            #region CreatedAndModified
            writer.WriteAttributeString(Test.XML_ATT_CREATED, this.Created.HasValue ?
                this.Created.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(Test.XML_ATT_CREATEDBY, this.CreatedBy);
            // The creator id is written under both names, and FromXml reads both.
            writer.WriteAttributeString(XML_ATT_AUTHOR, this.CreatedByUserId.ToString());
            writer.WriteAttributeString(Test.XML_ATT_CREATEDBYUSERID, this.CreatedByUserId.ToString());
            writer.WriteAttributeString(Test.XML_ATT_UPDATED, this.Modified.HasValue ?
                this.Modified.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(Test.XML_ATT_MODIFIED, this.Modified.HasValue ?
                this.Modified.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(Test.XML_ATT_MODIFIEDBY, this.ModifiedBy);
            writer.WriteAttributeString(Test.XML_ATT_UPDATEDBYUSER, this.ModifiedByUserId.ToString());
            writer.WriteAttributeString(Test.XML_ATT_MODIFIEDBYUSERID, this.ModifiedByUserId.ToString());
            writer.WriteAttributeString(Test.XML_ATT_DELETED, this.Deleted.HasValue ?
                this.Deleted.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(Test.XML_ATT_DELETEDBY, this.DeletedBy);
            writer.WriteAttributeString(Test.XML_ATT_DELETEDBYUSERID, this.DeletedByUserId.ToString());
            #endregion CreatedAndModified
            // Written through the getter, so with several time-limited parts the summed limit is
            // stored and is read back as the test's own limit.
            writer.WriteAttributeString(Test.XML_ATT_TIMELIMIT, this.TimeLimit.ToString());
            #endregion
            #region insert all normal tags

            // Called before any child element because ItemToXml writes further root attributes
            // first, and XmlWriter rejects attributes once element content has started.
            this.ItemToXml(writer);

            if (this.PrintFooterLeft != null) {
                writer.WriteStartElement(Test.XML_TAG_PRINTFOOTERLEFT);
                this.PrintFooterLeft.ToXml(writer, options);
                writer.WriteEndElement(); //Test.XML_TAG_PRINTFOOTERLEFT
            }
            if (this.PrintFooterRight != null) {
                writer.WriteStartElement(Test.XML_TAG_PRINTFOOTERRIGHT);
                this.PrintFooterRight.ToXml(writer, options);
                writer.WriteEndElement(); //Test.XML_TAG_PRINTFOOTERRIGHT
            }
            writer.WriteStartElement(Test.XML_TAG_PRINTPAGENUMBERS);
            writer.WriteString(this.PrintPageNumbers.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_PRINTPAGENUMBERS
            writer.WriteStartElement(Test.XML_TAG_SHOWWRONGQUESTIONS);
            writer.WriteString(this.ShowWrongQuestions.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_SHOWWRONGQUESTIONS
            writer.WriteStartElement(Test.XML_TAG_COLUMNSPERPRINTPAGE);
            writer.WriteString(this.ColumnsPerPrintPage.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement(); //Test.XML_TAG_COLUMNSPERPRINTPAGE
            writer.WriteStartElement(Test.XML_TAG_CONSIDEREXCLUDINGQUESTIONS);
            writer.WriteString(this.ConsiderExcludingQuestions.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_CONSIDEREXCLUDINGQUESTIONS
            writer.WriteStartElement(Test.XML_TAG_CONSIDERLEARNINGTARGETS);
            writer.WriteString(this.ConsiderLearningTargets.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_CONSIDERLEARNINGTARGETS
            writer.WriteStartElement(Test.XML_TAG_ENABLERESULTPRINTING);
            writer.WriteString(this.EnableResultPrinting.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_ENABLERESULTPRINTING
            writer.WriteStartElement(Test.XML_TAG_ENABLETESTPARTSELECTION);
            writer.WriteString(this.EnableTestPartSelection.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_ENABLETESTPARTSELECTION
            writer.WriteStartElement(Test.XML_TAG_FROZEN);
            writer.WriteString(this.Frozen.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_FROZEN
            writer.WriteStartElement(Test.XML_TAG_CHECKLRBEFOREEXECUTION);
            writer.WriteString(this.CheckLRbeforeExecution.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_CHECKLRBEFOREEXECUTION
            // Always written, even when empty, so a reader always finds the Grades element.
            writer.WriteStartElement(Test.XML_TAG_GRADES);
            foreach (TestGrade grade in this.Grades) {
                grade.ToXml(writer, options);
            }
            writer.WriteEndElement();   //Test.XML_TAG_GRADES
            writer.WriteStartElement(Test.XML_TAG_ISTEMPLATE);
            writer.WriteString(this.IsTemplate.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_ISTEMPLATE
            // A null threshold is written as empty text, which FromXml maps to a null assignment.
            writer.WriteStartElement(Test.XML_TAG_MAINSUBJECTGROUPTHRESHOLD);
            writer.WriteString(this.MainSubjectGroupThreshold.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_MAINSUBJECTGROUPTHRESHOLD
            writer.WriteStartElement(Test.XML_TAG_MAXIMUMANSWERATTEMPTS);
            writer.WriteString(this.MaximumAnswerAttempts.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_MAXIMUMANSWERATTEMPTS
            writer.WriteStartElement(Test.XML_TAG_MAXIMUMEXECUTIONS);
            writer.WriteString(this.MaximumExecutions.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_MAXIMUMEXECUTIONS
            writer.WriteStartElement(Test.XML_TAG_MIXANSWERPARTORDER);
            writer.WriteString(this.MixAnswerPartOrder.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_MIXANSWERPARTORDER
            writer.WriteStartElement(Test.XML_TAG_MANUALORDERING);
            writer.WriteString(this.ManualOrdering.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_MANUALORDERING
            writer.WriteStartElement(Test.XML_TAG_TESTMODE);
            writer.WriteString(((int)this.Mode).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement(); //Test.XML_TAG_TESTMODE
            writer.WriteStartElement(Test.XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD);
            writer.WriteString(this.OtherSubjectGroupsThreshold.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_OTHERSUBJECTGROUPSTHRESHOLD
            writer.WriteStartElement(Test.XML_TAG_PRINTCERTIFICATE);
            writer.WriteString(this.PrintCertificate.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_PRINTCERTIFICATE
            writer.WriteStartElement(Test.XML_TAG_PRINTERONLY);
            writer.WriteString(this.PrinterOnly.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_PRINTERONLY
            // Written as the integer value, the form FromXml tries first.
            writer.WriteStartElement(Test.XML_TAG_PRINTRESULTDETAILS);
            writer.WriteString(((int)this.PrintResultDetails).ToString());
            writer.WriteEndElement();   //Test.XML_TAG_PRINTRESULTDETAILS
            writer.WriteStartElement(Test.XML_TAG_RESULTCALCULATIONMODE);
            writer.WriteString(((int)this.ResultCalculationMode).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement(); //Test.XML_TAG_RESULTCALCULATIONMODE
            writer.WriteStartElement(Test.XML_TAG_SAVESTATISTICALINFORMATIONS);
            writer.WriteString(this.SaveStatisticalInformations.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_SAVESTATISTICALINFORMATIONS
            writer.WriteStartElement(Test.XML_TAG_SHOWPROGRESSBAR);
            writer.WriteString(this.ShowProgressBar.ToString());
            writer.WriteEndElement();   //Test.XML_TAG_SHOWPROGRESSBAR
            writer.WriteStartElement(Test.XML_TAG_SHOWRESULTBULB);
            writer.WriteString(this.ShowResultBulb.ToString());
            writer.WriteEndElement();   //Test.XML_TAG_SHOWRESULTBULB
            writer.WriteStartElement(Test.XML_TAG_SHOWRESULTS);
            writer.WriteString(this.ShowResults.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_SHOWRESULTS
            writer.WriteStartElement(Test.XML_TAG_SHOWREVISION);
            writer.WriteString(this.ShowRevision.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_SHOWREVISION
            writer.WriteStartElement(Test.XML_TAG_SHOWSOLUTION);
            writer.WriteString(this.ShowSolution.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_SHOWSOLUTION
            writer.WriteStartElement(Test.XML_TAG_SUMMARYPASSINGTHRESHOLD);
            writer.WriteString(this.SummaryPassingThreshold.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_SUMMARYPASSINGTHRESHOLD
            writer.WriteStartElement(Test.XML_TAG_USEGRADING);
            writer.WriteString(this.UseGrading.ToString());
            writer.WriteEndElement(); //Test.XML_TAG_USEGRADING
            // Written only when set explicitly, so a test relying on the Mode-based default keeps
            // doing so after a round trip.
            if (this._generateLearnwayRecommendations != null) {
                writer.WriteStartElement(Test.XML_TAG_GENERATELEARNWAYRECOMMENDATIONS);
                writer.WriteString(this._generateLearnwayRecommendations.ToString());
                writer.WriteEndElement(); //Test.XML_TAG_GENERATELEARNWAYRECOMMENDATIONS
            }
            writer.WriteStartElement(Test.XML_TAG_PLAYERID);
            writer.WriteString(((int)this.PlayerId).ToString());
            writer.WriteEndElement(); //Test.XML_TAG_PLAYERID
            // Written only when set, so the -1 default survives a round trip.
            if (this._navigationLanguageId >= 0) {
                writer.WriteStartElement(Test.XML_TAG_NAVIGATIONLANGUAGEID);
                writer.WriteString(this.NavigationLanguageId.ToString());
                writer.WriteEndElement(); //Test.XML_TAG_NAVIGATIONLANGUAGEID
            }
            // WriteElementString writes the start tag, the text and the end tag in one call.
            if (this.StartPageText != null) {
                writer.WriteElementString(Test.XML_TAG_STARTPAGETEXT, this.StartPageText);    //no endelement needed because all content made by WriteElementString
            }
            if (this.ResultPageText != null) {
                writer.WriteElementString(Test.XML_TAG_RESULTPAGETEXT, this.ResultPageText);  //no endelement needed because all content made by WriteElementString
            }
            writer.WriteElementString(Test.XML_TAG_USESTANDARDSTARTPAGETEXT, this.UseStandardStartPageText.ToString());  //no endelement needed because all content made by WriteElementString
            writer.WriteElementString(Test.XML_TAG_USESTANDARDRESULTPAGETEXT, this.UseStandardResultPageText.ToString());  //no endelement needed because all content made by WriteElementString
            writer.WriteElementString(Test.XML_TAG_RESETSCORMDATA, this.ResetScormData.ToString());  //no endelement needed because all content made by WriteElementString
            // The test's question-serialization switch is pushed into the session right before it
            // writes itself.
            if (this.FrozenTestSession != null) {
                writer.WriteStartElement(Test.XML_TAG_FROZENTESTSESSION);
                this.FrozenTestSession.SerializeXMLWithTestSessionQuestions = this.SerializeXMLWithTestSessionQuestions;
                this.FrozenTestSession.ToXml(writer, options);
                writer.WriteEndElement();   //Test.XML_TAG_FROZENTESTSESSION
            }
            // Always written, so an empty test still produces an empty TestParts element.
            writer.WriteStartElement(Test.XML_TAG_TESTPARTS);
            foreach (TestPart tPart in this.TestParts) {
                tPart.ToXml(writer, options);
            }
            writer.WriteEndElement();   //Test.XML_TAG_TESTPARTS


            #endregion normal tags
            writer.WriteEndElement(); //write the end tag - finished!
        }

        /// <summary>
        /// Writes the ItemModel data: attributes first, most of them only when set, then the Title,
        /// description and other item elements, and contact information with an optional embedded
        /// photo. It must be called while the root element still accepts attributes.
        /// </summary>
        private void ItemToXml(XmlWriter writer) {
            // Going through ItemModel makes TitleForLearners below read the base value without
            // this class's Title fallback.
            var item = (this as ItemModel);

            if (!string.IsNullOrEmpty(item.CancellationPolicy)) {
                writer.WriteAttributeString("CancellationPolicy", item.CancellationPolicy);
            }
            if (item.Costs != null) {
                writer.WriteAttributeString("Costs", item.Costs.Value.ToString(SerializeOptions.s_SerializeCulture));
            }
            if (item.ImageFileId != null) {
                writer.WriteAttributeString("ImageFileId", item.ImageFileId.ToString());
            }
            writer.WriteAttributeString("IsAvailableForEduCatalog", item.IsAvailableForEduCatalog.ToString());
            writer.WriteAttributeString("IsAvailableForLearners", item.IsAvailableForLearners.ToString());
            writer.WriteAttributeString("IsExternal", item.IsExternal.ToString());
            writer.WriteAttributeString("IsInfoLinkGenerated", item.IsInfoLinkGenerated.ToString());
            writer.WriteAttributeString("IsLinkGenerated", item.IsLinkGenerated.ToString());
            writer.WriteAttributeString("IsPermissionRequired", item.IsPermissionRequired.ToString());
            writer.WriteAttributeString("IsRateable", item.IsRateable.ToString());
            writer.WriteAttributeString("IsRestrictedByTargetGroup", item.IsRestrictedByTargetGroup.ToString());
            writer.WriteAttributeString("IsVisibleInEducationCard", item.IsVisibleInEducationCard.ToString());
            writer.WriteAttributeString("ItemType", item.ItemType.ToString());
            writer.WriteAttributeString("ItemTypeIsExpirable", item.ItemTypeIsExpirable.ToString());
            if (item.LanguageId != null) {
                writer.WriteAttributeString("LanguageId", item.LanguageId.ToString());
            }
            if (!string.IsNullOrEmpty(item.LearningContent)) {
                writer.WriteAttributeString(Test.XML_TAG_LEARNINGCONTENT, item.LearningContent);
            }
            if (item.LearningTypeId != null) {
                writer.WriteAttributeString(Test.XML_TAG_LEARNINGTYPEID, item.LearningTypeId.ToString());
            }
            if (item.MainVersion != null) {
                writer.WriteAttributeString("MainVersion", item.MainVersion.ToString());
            }
            if (item.MaximumParticipants != null) {
                writer.WriteAttributeString("MaximumParticipants", item.MaximumParticipants.ToString());
            }
            writer.WriteAttributeString("ShowRatingFromOthers", item.ShowRatingFromOthers.ToString());
            if (!string.IsNullOrEmpty(item.Tag)) {
                writer.WriteAttributeString("Tag", item.Tag);
            }
            if (!string.IsNullOrEmpty(item.Tag2)) {
                writer.WriteAttributeString("Tag2", item.Tag2);
            }
            if (!string.IsNullOrEmpty(item.TrainerInfo)) {
                writer.WriteAttributeString("TrainerInfo", item.TrainerInfo);
            }
            if (!string.IsNullOrEmpty(item.Requirements)) {
                writer.WriteAttributeString("Requirements", item.Requirements);
            }
            if (item.Version != null) {
                writer.WriteAttributeString("Version", item.Version.ToString());
            }
            // Always written with the default ToString formatting of the date.
            writer.WriteAttributeString("VersionCreated", item.VersionCreated.ToString());
            if (!string.IsNullOrEmpty(item.VersionCreatedBy)) {
                writer.WriteAttributeString("VersionCreatedBy", item.VersionCreatedBy);
            }
            if (item.VersionCreatedByUserid != null) {
                writer.WriteAttributeString("VersionCreatedByUserid", item.VersionCreatedByUserid.ToString());
            }
            // Collections are written only when non-empty, using the separators FromXml splits on:
            // commas for target groups and rating categories, and semicolons for key=value pairs
            // and the catalogue GUIDs.
            if (item.RecertificationExcludedTargetGroups.Count > 0) {
                writer.WriteAttributeString("RecertificationExcludedTargetGroups", string.Join(",", item.RecertificationExcludedTargetGroups));
            }
            if (item.SelectedTargetGroups.Count > 0) {
                writer.WriteAttributeString("SelectedTargetGroups", string.Join(";", item.SelectedTargetGroups.Select(x => x.Key.ToString() + "=" + x.Value).ToArray()));
            }
            if (item.SelectedOUsForEduCatalog.Count > 0) {
                writer.WriteAttributeString("SelectedOUsForEduCatalog", string.Join(";", item.SelectedOUsForEduCatalog));
            }
            if (item.ExcludedRatingCategories.Count > 0) {
                writer.WriteAttributeString("ExcludedRatingCategories", string.Join(",", item.ExcludedRatingCategories.Select(n => n.ToString()).ToArray()));
            }
            if (item.DeleteAfterYears != null) {
                writer.WriteAttributeString("DeleteAfterYears", item.DeleteAfterYears.ToString());
            }
            if (item.RatingReminderWeeks != null) {
                writer.WriteAttributeString(Test.XML_ATT_RATINGREMINDERWEEKS, item.RatingReminderWeeks.ToString());
            }
            // These span and reminder attributes are always written, empty when null, which
            // FromXml maps back to null.
            writer.WriteAttributeString(Test.XML_TAG_STATUSOVERRIDEINITIALMONTHS, item.StatusOverrideInitialSpanMonths != null ? item.StatusOverrideInitialSpanMonths.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_EXPIRATIONSPAN, item.StatusOverrideSpanMonths != null ? item.StatusOverrideSpanMonths.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_EXPIRATIONALERTSPAN, item.StatusOverrideAlertSpanMonths != null ? item.StatusOverrideAlertSpanMonths.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_EXPIRATION2NDALERTSPAN, item.StatusOverride2ndAlertSpanWeeks != null ? item.StatusOverride2ndAlertSpanWeeks.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_REQUALIFICATIONPERIODTYPE, item.RequalificationPeriodType != null ? item.RequalificationPeriodType.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_NEWCREDITPOINTSSPANMONTHS, item.RequalificationSpanMonths != null ? item.RequalificationSpanMonths.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_FIRSTREMINDERVARIANTTEMPLATEID, item.FirstReminderVariantTemplateId != null ? item.FirstReminderVariantTemplateId.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_SECONDREMINDERVARIANTTEMPLATEID, item.SecondReminderVariantTemplateId != null ? item.SecondReminderVariantTemplateId.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_EXPIRATIONREMINDERVARIANTTEMPLATEID, item.ExpirationReminderVariantTemplateId != null ? item.ExpirationReminderVariantTemplateId.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_BEGINREMINDERVARIANTTEMPLATEID, item.BeginReminderVariantTemplateId != null ? item.BeginReminderVariantTemplateId.ToString() : "");
            writer.WriteAttributeString(Test.XML_TAG_CERTIFICATIONTYPE, item.CertificationType.ToString());
            // A null interval or start year is written as empty text, which FromXml treats as
            // absent.
            writer.WriteAttributeString(Test.XML_TAG_CERTYEARLYSTARTINTERVAL, item.CertYearlyInterval.ToString());
            writer.WriteAttributeString(Test.XML_TAG_CERTYEARLYSTARTYEAR, item.CertYearlyStartYear.ToString());
            writer.WriteAttributeString(Test.XML_TAG_MANAGERFIRSTREMINDERNOTIFICATIONVARIANTID, item.ManagerFirstReminderNotificationVariantId != null ? item.ManagerFirstReminderNotificationVariantId.Value.ToString() : string.Empty);
            writer.WriteAttributeString(Test.XML_TAG_MANAGERFIRSTREMINDERNOTIFICATIONRECIPIENTS, item.ManagerFirstReminderNotificationRecipients != null ? item.ManagerFirstReminderNotificationRecipients.Value.ToString() : string.Empty);
            writer.WriteAttributeString(Test.XML_TAG_MANAGERSECONDREMINDERNOTIFICATIONVARIANTID, item.ManagerSecondReminderNotificationVariantId != null ? item.ManagerSecondReminderNotificationVariantId.Value.ToString() : string.Empty);
            writer.WriteAttributeString(Test.XML_TAG_MANAGERSECONDREMINDERNOTIFICATIONRECIPIENTS, item.ManagerSecondReminderNotificationRecipients != null ? item.ManagerSecondReminderNotificationRecipients.Value.ToString() : string.Empty);
            if (!string.IsNullOrEmpty(item.ContentOwner)) {
                writer.WriteAttributeString(Test.XML_TAG_CONTENTOWNER, item.ContentOwner);
            }
            if (!string.IsNullOrEmpty(item.InfoUrl)) {
                writer.WriteAttributeString(Test.XML_TAG_INFOURL, item.InfoUrl);
            }
            // Title is always written as an element; FromXml throws on an opened Title element
            // without text.
            writer.WriteStartElement(XML_TAG_TITLE);
            writer.WriteString(item.Title);
            writer.WriteEndElement();
            if (item.TitleForLearners != null) {
                writer.WriteStartElement(Test.XML_TAG_TITLEFORLEARNERS);
                writer.WriteString(item.TitleForLearners);
                writer.WriteEndElement();
            }
            // Tag goes out twice, as an attribute and as InternalName, and FromXml reads both.
            if (item.Tag != null) {
                writer.WriteStartElement(Test.XML_TAG_INTERNALNAME);
                writer.WriteString(item.Tag);
                writer.WriteEndElement();
            }
            // The description is always written in the plain Description81 form.
            if (item.Description != null) {
                writer.WriteStartElement(Test.XML_TAG_DESCRIPTION_81);
                writer.WriteString(item.Description);
                writer.WriteEndElement();
            }
            writer.WriteStartElement(Test.XML_TAG_VISIBLEINEDUCATIONCARD);
            writer.WriteString(item.IsVisibleInEducationCard.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement(Test.XML_TAG_EDUCATIONTIME);
            writer.WriteString(item.EducationTime.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement(Test.XML_TAG_CANRESCORE);
            writer.WriteString(item.CanRescore.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("CanRescoreAfterExpiration");
            writer.WriteString(item.CanRescoreAfterExpiration.ToString());
            writer.WriteEndElement();
            if (item.LearningTypeId != null) {
                writer.WriteStartElement(Test.XML_TAG_LEARNINGTYPEID);
                writer.WriteString(item.LearningTypeId.Value.ToString());
                writer.WriteEndElement();
            }
            if (!string.IsNullOrEmpty(item.LearningContent)) {
                writer.WriteStartElement(Test.XML_TAG_LEARNINGCONTENT);
                writer.WriteString(item.LearningContent);
                writer.WriteEndElement();
            }
            // Written only when the contact has an id. The photo's row is embedded through its
            // DataTable, so the whole table the row belongs to is written, and FromXml uses the
            // first row of the last table.
            if (item.ContactInformation.Id != null) {
                writer.WriteStartElement("ContactInformation");
                writer.WriteAttributeString("Id", item.ContactInformation.Id.ToString());
                writer.WriteAttributeString(Test.XML_TAG_DESCRIPTION, item.ContactInformation.Description);
                writer.WriteAttributeString("Email", item.ContactInformation.Email);
                writer.WriteAttributeString(Test.XML_TAG_NAME, item.ContactInformation.Name);
                writer.WriteAttributeString("TelephoneNumber", item.ContactInformation.TelephoneNumber);
                if (ContactInformation.Foto_file_id != null) {
                    writer.WriteAttributeString("Foto_file_id", item.ContactInformation.Foto_file_id.ToString());
                    System.Data.DataRow r = BOFiles.SelectFile(ContactInformation.Foto_file_id.Value);
                    if (r != null) {
                        writer.WriteStartElement("Foto_file_row");
                        r.Table.WriteXml(writer);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
            // Written as element text; FromXml parses it as a GUID.
            if (item.CertificateId != null) {
                writer.WriteStartElement(Test.XML_TAG_CERTIFICATELAYOUTID);
                writer.WriteString(item.CertificateId.ToString());
                writer.WriteEndElement();
            }
        }


        #endregion
        /// <summary>
        /// Returns a copy with a new Id and a creation id equal to that Id.
        /// </summary>
        public object Clone() { return new Test(this); }
        /// <summary>
        /// Like Clone, but the copy keeps the source's creation id, linking the two through
        /// CreationId while their Ids differ.
        /// </summary>
        public object CloneSynchronized() {
            Test newCloned = new Test(this);
            newCloned._creationId = this._creationId;
            return newCloned;
        }
    }
}
