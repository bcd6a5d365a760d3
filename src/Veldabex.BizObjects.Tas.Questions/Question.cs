/*
 * Represents a test question as a tree: it keeps editorial metadata (numbering, locking, audit
 * stamps, difficulty, type) and an ordered list of QuestionElement children, which may be
 * answer-taking parts or nested questions. Scoring, evaluation and the spec counters all work by
 * summing or delegating over those children. Answers are routed down either by element id or by
 * posted form values. GetQuestionAnswerParts turns the evaluated tree into context objects for
 * display, with tooltips in correction view. FromXml and ToXml read and write the question as one
 * XML element whose attribute names and child order must stay in step, while AnswersFromXml and
 * AnswersToXml carry submitted answers as a separate XML string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using Veldabex.BizObjects.Tas.Users;
using Veldabex.Core.DTO.TasPlayer;
using Veldabex.Core.Interfaces;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Children live in two lists. The base class's _layoutableElements holds everything laid out,
    /// and _questionElements holds only the QuestionElement subset, which every scoring and answer
    /// method walks. The two lists must be kept in step, which is why AddQuestionElement, FromXml
    /// and the copy constructor each fill _questionElements from, or alongside, the layoutable
    /// list.
    /// </summary>
    [Serializable]
    public class Question : QuestionElement, ICloneable
    {
        #region question fields
        /// <summary>
        /// Subset of the layoutable elements that are question elements; readonly, so the same list
        /// instance is the one callers get through QuestionElements.
        /// </summary>
        private readonly List<QuestionElement> _questionElements = new List<QuestionElement>();
        /// <summary>
        /// Defaults for a fresh question: difficulty Middle, type Combined, number suffix 1 and
        /// Locked true.
        /// </summary>
        private QuestionDifficulty _difficulty = QuestionDifficulty.Middle;
        /// <summary>
        /// Each instance gets a fresh Guid here. New(Guid) and FromXml overwrite it, and the copy
        /// constructor overwrites it with the copy's own Id.
        /// </summary>
        internal System.Guid _creationId = System.Guid.NewGuid();
        private QuestionType _type = QuestionType.Combined;
        private string _number_prefix = "";
        private int _number_suffix = 1;
        private System.Guid _mandator_id = System.Guid.Empty;
        /// <summary>
        /// FromXml sets Locked to false when the locked attribute is missing, so a deserialized
        /// question does not keep this true default.
        /// </summary>
        private bool _locked = true;
        private System.Nullable<int> _lockedByUser = null;
        private System.Nullable<System.DateTime> _lockedTime = null;
        private bool _lockedForPrinting = false;
        private bool _pollOnly = false;
        private bool _createdByTQC = false;
        private bool _isTemplate = false;
        private PlainMultilingualText _name = null;
        private PlainMultilingualText _description = null;
        private RichElement _solution = null;
        /// <summary>
        /// Within this class _version is only set through Version and FromXml, and written by
        /// ToXml.
        /// </summary>
        private int _version = 0;
        /// <summary>
        /// FromXml appends to this list and ToXml writes it only when it is non-empty. The setter
        /// replaces the list object itself, so callers still holding the old list stop seeing later
        /// changes.
        /// </summary>
        private List<System.Guid> _excludingQuestions = new List<System.Guid>();
        private System.Nullable<System.DateTime> _created = null;
        private System.Nullable<int> _createdByUserId = null;
        /// <summary>
        /// _createdBy, _deletedBy and _deletedByUserId have no public setter; inside this class
        /// only FromXml assigns them, from the createdBy, deletedBy and deletedBy_user_id
        /// attributes.
        /// </summary>
        private string _createdBy = string.Empty;
        private System.Nullable<System.DateTime> _modified = null;
        private System.Nullable<int> _modifiedByUserId = null;
        private string _modifiedBy = string.Empty;
        private System.Nullable<System.DateTime> _deleted = null;
        private System.Nullable<int> _deletedByUserId = null;
        private string _deletedBy = string.Empty;

        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Returns the live list, not a copy. Adding to it directly skips _layoutableElements and
        /// the parent link; AddQuestionElement keeps both lists and the Question back-reference
        /// consistent.
        /// </summary>
        public List<QuestionElement> QuestionElements
        {
            get { return _questionElements; }
        }

        public QuestionDifficulty Difficulty
        {
            get { return _difficulty; }
            set { _difficulty = value; }
        }

        public string NumberPrefix
        {
            get { return _number_prefix; }
            set { _number_prefix = value; }
        }

        public int NumberSuffix
        {
            get { return _number_suffix; }
            set { _number_suffix = value; }
        }

        /// <summary>
        /// Concatenates prefix and suffix with no separator, e.g. prefix "Q" and suffix 12 give
        /// "Q12".
        /// </summary>
        public string Number
        {
            get { return _number_prefix + _number_suffix.ToString(); }
        }

        public System.Guid CreationId
        {
            get { return _creationId; }
        }

        public QuestionType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public PlainMultilingualText Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public PlainMultilingualText Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public RichElement Solution
        {
            get { return _solution; }
            set { _solution = value; }
        }

        /// <summary>
        /// Only Open questions yield key words: they come from the first answer specification of
        /// the first element. Any failure on the way is swallowed and yields null: an empty element
        /// list, an empty specification list, or an element or specification of another type
        /// failing its cast. Every other question type also returns null.
        /// </summary>
        public PlainMultilingualText KeyWords
        {
            get
            {
                try
                {
                    if (Type == QuestionType.Open)
                    {
                        AnswerOpenSpecification answerSpec = (AnswerOpenSpecification)((QuestionPartOpen)QuestionElements.First()).AnswerSpecifications.First();
                        return answerSpec != null && answerSpec.KeyWords != null ? answerSpec.KeyWords : null;
                    }
                }
                catch { /* return null at end */ }

                return null;
            }
        }

        public System.Nullable<int> LockedByUser
        {
            get { return _lockedByUser; }
            set { _lockedByUser = value; }
        }

        public System.Nullable<System.DateTime> LockedTime
        {
            get { return _lockedTime; }
            set { _lockedTime = value; }
        }

        public bool Locked
        {
            get { return _locked; }
            set { _locked = value; }
        }

        public string CreatedBy
        {
            get { return _createdBy; }
        }

        public System.Nullable<int> CreatedByUserId
        {
            get { return _createdByUserId; }
            set { _createdByUserId = value; }
        }

        public string ModifiedBy
        {
            get { return _modifiedBy; }
            set { _modifiedBy = value; }
        }

        public System.Nullable<int> ModifiedByUserId
        {
            get { return _modifiedByUserId; }
            set { _modifiedByUserId = value; }
        }

        public System.Guid MandatorId
        {
            get { return _mandator_id; }
            set { _mandator_id = value; }
        }

        public bool LockedForPrinting
        {
            get { return _lockedForPrinting; }
            set { _lockedForPrinting = value; }
        }

        public List<System.Guid> ExcludingQuestions
        {
            get { return _excludingQuestions; }
            set { _excludingQuestions = value; }
        }

        public System.Nullable<System.DateTime> Created
        {
            get { return _created; }
            set { _created = value; }
        }

        public System.Nullable<System.DateTime> Modified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        public bool PollOnly
        {
            get { return _pollOnly; }
            set { _pollOnly = value; }
        }

        public System.Nullable<System.DateTime> Deleted
        {
            get { return _deleted; }
            set { _deleted = value; }
        }

        public string DeletedBy
        {
            get { return _deletedBy; }
        }

        public System.Nullable<int> DeletedByUserId
        {
            get { return _deletedByUserId; }
        }

        public bool CreatedByTQC
        {
            get { return _createdByTQC; }
            set { _createdByTQC = value; }
        }

        public bool IsTemplate
        {
            get { return _isTemplate; }
            set { _isTemplate = value; }
        }
        #endregion

        #region xml tags & attributes
        /// <summary>
        /// FromXml matches these exact strings, so renaming any of them stops earlier written XML
        /// from being read.
        /// </summary>
        private const string XML_TAG_ROOT = "Question";
        private const string XML_ATT_DIFFICULTY = "difficulty";
        private const string XML_ATT_CREATIONID = "creation_id";
        private const string XML_ATT_TYPE = "type";
        private const string XML_ATT_NUMBERPREFIX = "numberPrefix";
        private const string XML_ATT_NUMBERSUFFIX = "numberSuffix";
        private const string XML_ATT_LOCKEDBYUSER = "lockedByUser";
        private const string XML_ATT_LOCKEDTIME = "lockedTime";
        private const string XML_ATT_LOCKED = "locked";
        private const string XML_ATT_LOCKEDFORPRINTING = "lockedForPrinting";
        private const string XML_ATT_MANDATORID = "mandator_id";
        private const string XML_ATT_POLLONLY = "pollOnly";
        private const string XML_ATT_CREATED_BY_TQC = "createdByTQC";
        private const string XML_ATT_IS_TEMPLATE = "isTemplate";
        private const string XML_ATT_VERSION = "version";
        private const string XML_TAG_NAME = "Name";
        private const string XML_TAG_DESCRIPTION = "Description";
        private const string XML_TAG_SOLUTION = "Solution";
        private const string XML_TAG_EXCLUDINGQUESTIONS = "ExcludingQuestions";
        private const string XML_TAG_EXCLUDINGQUESTION = "ExcludingQuestion";
        private const string XML_ATT_EXCLUDINGQUESTION_ID = "question_id";

        private const string XML_TAG_ANSWERS = "Answers";
        private const string XML_TAG_ALL_ANSWERS = "AllAnswers";

        // former revision
        private const string XML_ATT_CREATED = "created";
        /// <summary>
        /// createdBy and modifiedBy hold display strings, while the names ending in _user_id hold
        /// integer ids.
        /// </summary>
        private const string XML_ATT_CREATEDBY = "createdBy";
        private const string XML_ATT_CREATEDBYUSERID = "createdBy_user_id";
        private const string XML_ATT_MODIFIED = "modified";
        private const string XML_ATT_MODIFIEDBY = "modifiedBy";
        private const string XML_ATT_MODIFIEDBYUSERID = "modifiedBy_user_id";

        // deprecated attr
        private const string XML_ATT_DELETED = "deleted";
        /// <summary>
        /// Deletion stamps are written on every save; FromXml writes deletedBy and
        /// deletedBy_user_id straight into their backing fields.
        /// </summary>
        private const string XML_ATT_DELETEDBY = "deletedBy";
        private const string XML_ATT_DELETEDBYUSERID = "deletedBy_user_id";

        // deprecated
        private const string XML_ATT_AUTHOR = "author";
        /// <summary>
        /// Each legacy name pairs with a current one: author with createdBy_user_id, updater with
        /// modifiedBy_user_id, updated with modified. ToXml writes both names with the same value,
        /// and FromXml reads the current name later, so it wins when both are present.
        /// </summary>
        private const string XML_ATT_UPDATER = "updater";
        private const string XML_ATT_UPDATED = "updated";
        #endregion

        /// <summary>
        /// Private, so instances come from the static New factories, NewFromXml or Clone; all of
        /// them start from the field initializers above.
        /// </summary>
        private Question() { }

        /// <summary>
        /// Copy constructor used by Clone. The base copy supplies the layoutable elements, and the
        /// first loop points each QuestionElement among them back at this question rather than at
        /// the source. Fields not assigned here keep their field defaults; among them are
        /// LockedByUser, LockedTime, Version and the CreatedBy, ModifiedBy and DeletedBy strings.
        /// </summary>
        protected Question(Question that)
           : base(that)
        {
            foreach (LayoutableElement le in LayoutableElements)
            {
                if (le is QuestionElement)
                {
                    ((QuestionElement)le).Question = this;
                }
            }

            // Takes the creation id from this copy's Id as produced by the base copy, not from
            // that.CreationId.
            _creationId = this.Id;
            this.MandatorId = that.MandatorId;
            this.CreatedByUserId = that.CreatedByUserId;
            this.ModifiedByUserId = that.ModifiedByUserId;
            this.Created = that.Created;
            this.Deleted = that.Deleted;
            // Name, Description and Solution are cloned when present rather than shared by
            // reference; a null source value leaves the copy's value null.
            if (that.Description != null)
            {
                this.Description = that.Description.Clone() as PlainMultilingualText;
            }
            this.Difficulty = that.Difficulty;
            // Copies the excluded ids entry by entry into this question's own list, so the two
            // questions do not share one list.
            foreach (Guid id in that.ExcludingQuestions)
            {
                this.ExcludingQuestions.Add(id);
            }
            this.LockedForPrinting = that.LockedForPrinting;
            this.Locked = that.Locked;


            if (that.Name != null)
            {
                this.Name = that.Name.Clone() as PlainMultilingualText;
            }
            this.NumberPrefix = that.NumberPrefix;
            this.NumberSuffix = that.NumberSuffix;
            this.PollOnly = that.PollOnly;

            // Rebuilds _questionElements from the copied layoutable list in its order, taking any
            // element that is a QuestionElement. The copy's question elements are therefore the
            // same objects the first loop re-parented.
            foreach (LayoutableElement le in LayoutableElements)
            {
                QuestionElement qe_new = le as QuestionElement;
                if (qe_new == null) continue;
                this.QuestionElements.Add(qe_new);
            }

            if (that.Solution != null)
            {
                this.Solution = that.Solution.Clone() as RichElement;
            }
            this.Type = that.Type;

            this.Modified = that.Modified;
            this.CreatedByTQC = that.CreatedByTQC;
            this.IsTemplate = that.IsTemplate;
        }

        #region static Constructors
        /// <summary>
        /// Creates an empty question with default fields and a fresh creation id.
        /// </summary>
        public static Question New()
        {
            return new Question();
        }

        /// <summary>
        /// Same as New(), but sets the creation id to the one given instead of a fresh Guid.
        /// </summary>
        public static Question New(System.Guid creationId)
        {
            Question question = new Question();
            question._creationId = creationId;
            return question;
        }

        /// <summary>
        /// The reader must be on, or just before, the Question start element; FromXml throws
        /// ArgumentException otherwise.
        /// </summary>
        public static Question NewFromXml(XmlReader reader, SerializeOptions options)
        {
            Question question = new Question();
            question.FromXml(reader, options);
            return question;
        }

        #endregion

        #region Question manipulation Methods

        /// <summary>
        /// Appends to the layout list and the question list in the same order and sets the parent
        /// link. Lookups through either list then agree with the element's Question property.
        /// </summary>
        public void AddQuestionElement(QuestionElement qe)
        {
            _layoutableElements.Add(qe);
            _questionElements.Add(qe);
            qe.Question = this;
        }
        #endregion

        #region Operation Methods
        /// <summary>
        /// Evaluation is delegated to each child in list order, and nested questions recurse
        /// through their own Evaluate. IsAnsweredCorrectly and correction-view rendering call this
        /// before reading results.
        /// </summary>
        public override void Evaluate()
        {
            foreach (QuestionElement qe in _questionElements)
            {
                qe.Evaluate();
            }
        }
        /// <summary>
        /// Sums each child's GetScoring, and the result is 0 with no children; e.g. children
        /// scoring 2, 0 and 3 give 5.
        /// </summary>
        public override int GetPoints()
        {
            int nPoints = 0;

            foreach (QuestionElement qe in _questionElements)
            {
                nPoints += qe.GetScoring();
            }
            return nPoints;
        }

        /// <summary>
        /// Same summation over GetScoringMax, giving the highest total the children report.
        /// </summary>
        public override int GetPointsMax()
        {
            int nPoints = 0;

            foreach (QuestionElement qe in _questionElements)
            {
                nPoints += qe.GetScoringMax();
            }
            return nPoints;
        }

        /// <summary>
        /// Collects submitted answers per part. A direct part is included only if it has at least
        /// one answer, and its live Answers list is stored, not a copy. Nested questions are
        /// searched recursively and their parts merged, skipping any part already present. The same
        /// part object appearing twice directly in this list would make Dictionary.Add throw.
        /// </summary>
        public Dictionary<QuestionPart, List<Answer>> GetAnswers()
        {
            Dictionary<QuestionPart, List<Answer>> Answers = new Dictionary<QuestionPart, List<Answer>>();
            foreach (QuestionElement qe in QuestionElements)
            {
                if (qe is QuestionPart && (qe as QuestionPart).Answers.Count > 0)
                {
                    Answers.Add(qe as QuestionPart, (qe as QuestionPart).Answers);
                }
                else if (qe is Question)
                {
                    Dictionary<QuestionPart, List<Answer>> Answers2 = (qe as Question).GetAnswers();
                    foreach (QuestionPart qp in Answers2.Keys)
                    {
                        if (!Answers.ContainsKey(qp))
                        {
                            Answers.Add(qp, Answers2[qp]);
                        }
                    }
                }
            }
            return Answers;
        }
        /// <summary>
        /// Total number of answers over all answered parts, nested questions included; e.g. parts
        /// with 2 and 1 answers give 3.
        /// </summary>
        public int GetAnswerCount()
        {
            int nAnswers = 0;
            Dictionary<QuestionPart, List<Answer>> Answers = GetAnswers();
            foreach (QuestionPart qp in Answers.Keys)
            {
                nAnswers += Answers[qp].Count;
            }
            return nAnswers;
        }

        public string GetFeedbackSummary()
        {
            Evaluate();
            int nTotalPoints = GetCorrectSpecCount();
            int nDeletablePoints = GetCorrectSpecNotMadeCount();
            int nMissingPoints = GetIncorrectSpecCount();
            string FeedbackFrame = "";

            return FeedbackFrame;
        }
        /// <summary>
        /// Maps a type to its localized display name through the user's resource strings; a value
        /// outside the listed cases gives an empty string. GetTypeFromName is the reverse mapping
        /// and must use the same keys.
        /// </summary>
        public static string GetTypeName(QuestionType qType, IAppUser appUser)
        {
            switch (qType)
            {
                case QuestionType.SingleChoice:
                    return appUser.ResourceString("AdminQuestionTypeSelection.SingleChoice");
                case QuestionType.MultipleChoice:
                    return appUser.ResourceString("AdminQuestionTypeSelection.MultipleChoice");
                case QuestionType.ChainedSingleChoice:
                    return appUser.ResourceString("AdminQuestionTypeSelection.ChainedSingleChoice");
                case QuestionType.Value:
                    return appUser.ResourceString("AdminQuestionTypeSelection.Value");
                case QuestionType.Cloze:
                    return appUser.ResourceString("AdminQuestionTypeSelection.Close");
                case QuestionType.ClozePulldown:
                    return appUser.ResourceString("AdminQuestionTypeSelection.ClosePullDown");
                case QuestionType.Combined:
                    return appUser.ResourceString("AdminQuestionTypeSelection.Combined");
                case QuestionType.Mapping:
                    return appUser.ResourceString("AdminQuestionTypeSelection.Mapping");
                case QuestionType.Hotspot:
                    return appUser.ResourceString("AdminQuestionTypeSelection.Hotspot");
                case QuestionType.Open:
                    return appUser.ResourceString("AdminQuestionTypeSelection.Open");
            }

            return "";
        }

        /// <summary>
        /// Compares the name with each localized type name in turn and returns the first match, so
        /// two types sharing one translation resolve to the earlier one. An unmatched name throws
        /// ArgumentException with the name passed as the parameter name.
        /// </summary>
        public static QuestionType GetTypeFromName(string name, IAppUser appUser)
        {
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.SingleChoice"))
                return QuestionType.SingleChoice;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.MultipleChoice"))
                return QuestionType.MultipleChoice;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.ChainedSingleChoice"))
                return QuestionType.ChainedSingleChoice;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.Value"))
                return QuestionType.Value;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.Close"))
                return QuestionType.Cloze;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.ClosePullDown"))
                return QuestionType.ClozePulldown;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.Combined"))
                return QuestionType.Combined;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.Mapping"))
                return QuestionType.Mapping;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.Hotspot"))
                return QuestionType.Hotspot;
            if (name == appUser.ResourceString("AdminQuestionTypeSelection.Open"))
                return QuestionType.Open;
            throw new ArgumentException("Question-Type does not exist!", name);
        }

        /// <summary>
        /// Builds the plain question text in one language. Single-part types read the texts of the
        /// first element, which must be a QuestionPart or the cast throws; an empty element list
        /// throws as well. ChainedSingleChoice and Combined read this question's own layoutable
        /// elements, and Cloze types stitch the parts together. Unknown types are logged and give
        /// an empty string.
        /// </summary>
        public string GetQuestionText(int LanguageID, HtmlStringTools.EStripType stripType = HtmlStringTools.EStripType.None)
        {
            string strReturn = "";

            switch (Type)
            {
                case QuestionType.SingleChoice:
                case QuestionType.MultipleChoice:
                case QuestionType.Value:
                case QuestionType.Mapping:
                case QuestionType.Hotspot:
                case QuestionType.Open:
                    strReturn = MultilingualText.GetAllTexts(((QuestionPart)QuestionElements[0]).LayoutableElements, LanguageID, stripType);
                    break;
                case QuestionType.ChainedSingleChoice:
                case QuestionType.Combined:
                    strReturn = MultilingualText.GetAllTexts(LayoutableElements, LanguageID, stripType);
                    break;
                case QuestionType.Cloze:
                case QuestionType.ClozePulldown:
                    // Each part contributes its first text followed by its 1-based gap marker;
                    // e.g. first texts "A " and " B" give "A [1] B[2]". The last text of the final
                    // part then closes the sentence. That closing text is added only when the part
                    // counter reaches the total element count, which requires every element to be
                    // a QuestionPart.
                    int nCount = 0;
                    foreach (QuestionElement element in QuestionElements)
                    {
                        if (element is QuestionPart)
                        {
                            QuestionPart qpart = (QuestionPart)element;
                            nCount++;
                            strReturn += MultilingualText.GetFirstText(qpart.LayoutableElements, LanguageID, stripType) + "[" + nCount.ToString() + "]";
                            if (nCount == QuestionElements.Count)
                            {
                                strReturn += MultilingualText.GetLastText(qpart.LayoutableElements, LanguageID, stripType);
                            }
                        }
                    }
                    break;
                default:
                    log.ErrorFormat("Undefined question type ({0}) in Question.GetQuestionText.", Type);
                    break;
            }
            return strReturn;
        }

        /// <summary>
        /// Builds one display context per answer-taking part, in the user's language. A
        /// mixAnswerpartSeed of 0 keeps the answer part order; any other value shuffles choice
        /// parts with that seed. With correctionView true the question is evaluated first, and each
        /// context gets correct flags and a tooltip built from resource strings.
        /// </summary>
        public List<object> GetQuestionAnswerParts(IAppUser user, bool correctionView, int mixAnswerpartSeed)
        {
            int nLanguageId = user.LanguageId;
            var questionParts = new List<object>();
            if (correctionView)
            {
                Evaluate();
            }
            switch (Type)
            {
                // Combined questions contribute only the contexts of their nested questions, in
                // order; elements that are not Questions are skipped here.
                case QuestionType.Combined:
                    foreach (QuestionElement qElement in QuestionElements)
                    {
                        if (qElement is Question)
                        {
                            questionParts.AddRange(((Question)qElement).GetQuestionAnswerParts(user, correctionView, mixAnswerpartSeed));
                        }
                    }
                    break;
                case QuestionType.Open:
                case QuestionType.Value:
                case QuestionType.Cloze:

                    // QuestionPartOpen is tested before QuestionPartValue, so an element matching
                    // both types takes the open branch and produces a single text answer part with
                    // subtype 0.
                    foreach (QuestionElement element in QuestionElements)
                    {
                        if (element is QuestionPartOpen)
                        {
                            QuestionPartOpen qpono = element as QuestionPartOpen;
                            var openNumberQuestionPart = new ValueQuestionPartContext
                            {
                                id = element.Id,
                                answerparts = new List<ValueAnswerPartContext>()
                            };
                            // Only the first answer and the first answer specification are used.
                            // text is the submitted text, or empty with no answer. correct
                            // requires correction view and that answer appearing in Correct. The
                            // tooltip shows the first specification's text.
                            openNumberQuestionPart.answerparts.Add(new ValueAnswerPartContext
                            {
                                subtype = 0,
                                text = qpono.Answers.Count > 0 ? (qpono.Answers[0] as AnswerValueText).GetText(nLanguageId) : "",
                                correct = correctionView && qpono.Answers.Count > 0 && qpono.Correct.Contains(qpono.Answers[0]),
                                correctionViewTooltip = correctionView && qpono.AnswerSpecifications.Count > 0 ? (qpono.AnswerSpecifications[0].Answer as AnswerValueText).GetText().GetText(nLanguageId) : ""
                            });
                            questionParts.Add(openNumberQuestionPart);
                        }
                        else if (element is QuestionPartValue)
                        {
                            QuestionPartValue qpnum = element as QuestionPartValue;
                            var qpnumContext = new ValueQuestionPartContext
                            {
                                id = element.Id,
                                answerparts = new List<ValueAnswerPartContext>()
                            };
                            // correct needs correction view, a submitted answer, and that first
                            // answer appearing in the part's Correct list. The subtype switch
                            // below fills bounds or text and prepares tooltipString for the
                            // tooltip.
                            var qvnum = new ValueAnswerPartContext
                            {
                                subtype = (int)qpnum.SubType,
                                correct = correctionView && qpnum.Answers.Count > 0 && qpnum.Correct.Contains(qpnum.Answers[0])
                            };
                            string tooltipString = string.Empty;
                            switch (qpnum.SubType)
                            {
                                case QuestionPartValue.ValueSubType.Numeric:
                                    // Submitted bounds are formatted without an explicit culture,
                                    // while the expected value in the tooltip uses the user's
                                    // culture. Equal expected bounds show one value, e.g. "5";
                                    // otherwise a range such as "3 - 7".
                                    qvnum.lowerbound = qpnum.Answers.Count > 0 ? (qpnum.Answers[0] as AnswerValueNumber).LowerBound.ToString() : "";
                                    qvnum.upperbound = qpnum.Answers.Count > 0 ? (qpnum.Answers[0] as AnswerValueNumber).UpperBound.ToString() : "";
                                    qvnum.intonly = qpnum.Answers.Count > 0 ? (qpnum.Answers[0] as AnswerValueNumber).IntOnly : false;
                                    if (correctionView && qpnum.AnswerSpecifications.Count > 0)
                                    {
                                        AnswerValueNumber avnum = (AnswerValueNumber)qpnum.AnswerSpecifications[0].Answer;
                                        if (avnum.LowerBound == avnum.UpperBound)
                                        {
                                            tooltipString = avnum.LowerBound.ToString(user.CultureInfo);
                                        }
                                        else
                                        {
                                            tooltipString = avnum.LowerBound.ToString(user.CultureInfo) + " - " + avnum.UpperBound.ToString(user.CultureInfo);
                                        }
                                    }
                                    break;
                                case QuestionPartValue.ValueSubType.Date:
                                    // Dates use the fixed "de" culture for both the submitted
                                    // bounds and the tooltip. withoutyear is taken from the first
                                    // specification, not from the submission.
                                    System.Globalization.CultureInfo culDate = System.Globalization.CultureInfo.GetCultureInfo("de");
                                    qvnum.lowerbound = qpnum.Answers.Count > 0 ? (qpnum.Answers[0] as AnswerValueDate).LowerBound.ToString(culDate) : "";
                                    qvnum.upperbound = qpnum.Answers.Count > 0 ? (qpnum.Answers[0] as AnswerValueDate).UpperBound.ToString(culDate) : "";
                                    qvnum.withoutyear = qpnum.AnswerSpecifications.Count > 0 ? (qpnum.AnswerSpecifications[0].Answer as AnswerValueDate).WhithoutYear : false;
                                    if (correctionView && qpnum.AnswerSpecifications.Count > 0)
                                    {
                                        AnswerValueDate avnum = (AnswerValueDate)qpnum.AnswerSpecifications[0].Answer;
                                        if (avnum.LowerBound == avnum.UpperBound)
                                        {
                                            tooltipString = avnum.LowerBound.ToString(culDate);
                                            // When the specification ignores the year, the last
                                            // four characters of the single formatted date are cut
                                            // off before display; strings of four characters or
                                            // fewer are left as they are.
                                            if (tooltipString.Length > 4 && avnum.WhithoutYear)
                                            {
                                                tooltipString = tooltipString.Remove(tooltipString.Length - 4);
                                            }
                                        }
                                        else
                                        {
                                            tooltipString = avnum.LowerBound.ToString(culDate) + " - " + avnum.UpperBound.ToString(culDate);
                                        }
                                    }
                                    break;
                                case QuestionPartValue.ValueSubType.Text:
                                    // The text subtype shows the submitted text and, in correction
                                    // view, uses the first specification's text as the expected
                                    // value.
                                    qvnum.text = qpnum.Answers.Count > 0 ? (qpnum.Answers[0] as AnswerValueText).GetText(nLanguageId) : "";
                                    if (correctionView && qpnum.AnswerSpecifications.Count > 0)
                                    {
                                        tooltipString = (qpnum.AnswerSpecifications[0].Answer as AnswerValueText).GetText().GetText(nLanguageId);
                                    }
                                    break;
                            }
                            // A correct answer gets the plain CorrectAnswer message. Otherwise the
                            // expected value is appended to CorrectAnswerIs, and it stays empty if
                            // no specification exists.
                            if (correctionView)
                            {
                                if (qvnum.correct)
                                {
                                    qvnum.correctionViewTooltip = user.ResourceString("HtmlRendering.CorrectAnswer");
                                }
                                else
                                {
                                    qvnum.correctionViewTooltip = user.ResourceString("HtmlRendering.CorrectAnswerIs") + ": " + tooltipString;
                                }

                            }
                            qpnumContext.answerparts.Add(qvnum);
                            questionParts.Add(qpnumContext);
                        }
                    }
                    break;
                case QuestionType.SingleChoice:
                case QuestionType.ChainedSingleChoice:
                case QuestionType.MultipleChoice:
                case QuestionType.ClozePulldown:
                    // Ids of every selected answer part across this question and its nested
                    // questions. Each answer is cast to AnswerChoice, so any other answer type
                    // throws InvalidCastException here.
                    List<Guid> answerIds = GetAnswers()
                                           .SelectMany(qp => qp.Value.Select(a => ((AnswerChoice)a).AnswerPartId))
                                           .ToList();
                    // Filled only in correction view, where it is replaced for each part. Outside
                    // correction view it stays empty and no answer part is marked correct.
                    List<Guid> correctAnswers = new List<Guid>();
                    foreach (QuestionElement qElement in QuestionElements)
                    {
                        var qPartChoice = qElement as QuestionPartChoice;
                        if (qPartChoice != null)
                        {
                            // Shuffling happens on the part itself before its answer parts are
                            // enumerated, so the contexts follow the shuffled order.
                            if (mixAnswerpartSeed != 0)
                            {
                                qPartChoice.ShuffleAnswerParts(mixAnswerpartSeed);
                            }

                            string singleCorrectAnswer = null;

                            if (correctionView)
                            {
                                // Correct answers are those whose specification is Checked. The
                                // correct text for the tooltip is resolved only when exactly one
                                // specification is checked, and SingleOrDefault throws if more
                                // than one answer part carries a matching id.
                                var correctAnswersSpec = qPartChoice.AnswerSpecifications.Where(aspec => ((AnswerChoiceSpecification)aspec).Checked).ToList();
                                correctAnswers = correctAnswersSpec.Select(answerSpec => ((AnswerChoice)answerSpec.Answer).AnswerPartId).ToList();

                                if (correctAnswersSpec.Count == 1)
                                {
                                    AnswerPartChoice correctAnswerPart = qPartChoice.AnswerParts.Where(ap => correctAnswers.Contains(ap.Id)).SingleOrDefault();
                                    if (correctAnswerPart != null)
                                    {
                                        singleCorrectAnswer = MultilingualText.GetAllTexts(correctAnswerPart.LayoutableElements, nLanguageId);
                                    }
                                }
                            }

                            var choiceQuestionPart = new ChoiceQuestionPartContext
                            {
                                id = qElement.Id,
                                answerparts = new List<ChoiceAnswerPartContext>()
                            };
                            // The part's text comes from its first MultilingualText element; parts
                            // without one leave text unset.
                            LayoutableElement questionText = qElement.LayoutableElements.Where(le => le is MultilingualText).FirstOrDefault();
                            if (questionText != null && questionText is MultilingualText)
                            {
                                choiceQuestionPart.text = (questionText as MultilingualText).GetText(nLanguageId);
                            }

                            foreach (AnswerPartChoice ap in qPartChoice.AnswerParts)
                            {
                                var cap = new ChoiceAnswerPartContext
                                {
                                    id = ap.Id,
                                    text = MultilingualText.GetAllTexts(ap.LayoutableElements, nLanguageId),
                                    selected = answerIds.Contains(ap.Id),
                                    correct = correctionView && correctAnswers.Contains(ap.Id),
                                };
                                // Tooltip rules, checked in order: selected and correct; correct
                                // but not selected; a wrong selection in a ClozePulldown with one
                                // known correct answer, which names that answer; any other wrong
                                // selection. Unselected wrong answers get no tooltip.
                                if (correctionView)
                                {
                                    if (cap.selected && cap.correct)
                                    {
                                        cap.correctionViewTooltip = user.ResourceString("HtmlRendering.CorrectAnswer");
                                    }
                                    else if (cap.correct)
                                    {
                                        cap.correctionViewTooltip = user.ResourceString("HtmlRendering.MissedCorrectAnswer");
                                    }
                                    else if (cap.selected && this.Type == QuestionType.ClozePulldown && singleCorrectAnswer != null)
                                    {
                                        cap.correctionViewTooltip = user.ResourceString("HtmlRendering.CorrectAnswerIs") + ": " + singleCorrectAnswer;
                                    }
                                    else if (cap.selected)
                                    {
                                        cap.correctionViewTooltip = user.ResourceString("HtmlRendering.InCorrectAnswer");
                                    }
                                }
                                choiceQuestionPart.answerparts.Add(cap);
                            }

                            questionParts.Add(choiceQuestionPart);
                        }
                    }
                    break;
                default:
                    log.ErrorFormat("Undefined question type ({0}) in Question.GetQuestionAnswerParts.", Type);
                    break;
            }
            return questionParts;
        }

        /// <summary>
        /// Evaluates, then requires three counters to be zero: correct specifications not made,
        /// missing correct ones, and wrongly chosen answers. Any one non-zero counter makes the
        /// result false.
        /// </summary>
        public bool IsAnsweredCorrectly()
        {
            Evaluate();

            int nUx = GetCorrectSpecNotMadeCount();
            int nMissing = GetIncorrectSpecCount(); //Fehlende richtige
            int nIncorrect = GetIncorrectAnswerCount(); //Fehlerhaft ausgewählte

            if ((nMissing == 0) && (nUx == 0) && (nIncorrect == 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This and the following counters each sum one method over the children, recursing through
        /// nested questions; callers in this class run Evaluate before reading them.
        /// </summary>
        public override int GetCorrectSpecCount()
        {
            int nReturn = 0;
            //loop thru questions collection an call method of all questionLelements
            foreach (QuestionElement qe in _questionElements)
            {
                nReturn += qe.GetCorrectSpecCount();
            }
            return nReturn;
        }

        public override int GetCorrectSpecNotMadeCount()
        {
            int nReturn = 0;
            //loop thru questions collection an call method of all questionLelements
            foreach (QuestionElement qe in _questionElements)
            {
                nReturn += qe.GetCorrectSpecNotMadeCount();
            }
            return nReturn;
        }

        public override int GetIncorrectSpecCount()
        {
            int nReturn = 0;
            //loop thru questions collection an call method of all questionLelements
            foreach (QuestionElement qe in _questionElements)
            {
                nReturn += qe.GetIncorrectSpecCount();
            }
            return nReturn;
        }

        public override int GetIncorrectAnswerCount()
        {
            int nReturn = 0;
            foreach (QuestionElement qe in _questionElements)
            {
                nReturn += qe.GetIncorrectAnswerCount();
            }
            return nReturn;
        }

        /// <summary>
        /// Accepts only a Dictionary keyed by element id; any other type throws, and a null
        /// argument fails with NullReferenceException while building the message. Nested questions
        /// receive the whole dictionary and pick their own parts. Other elements receive the list
        /// stored under their Id, and elements without an entry are left unchanged.
        /// </summary>
        public override void SetAnswers(object answers)
        {
            if (!(answers is Dictionary<System.Guid, List<Answer>>))
            {
                throw new Exception("Can't set a Question answer to a answer of type " + answers.GetType().ToString());
            }

            Dictionary<System.Guid, List<Answer>> anwr = answers as Dictionary<System.Guid, List<Answer>>;
            foreach (QuestionElement qe in QuestionElements)
            {
                if (qe is Question)
                {
                    qe.SetAnswers(answers);
                }
                else
                {
                    foreach (Guid guid in anwr.Keys)
                    {
                        if (qe.Id == guid)
                        {
                            qe.SetAnswers(anwr[guid]);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Hands the posted form values to each child according to its exact runtime type,
        /// recursing into nested questions. The test is GetType() equality, so a subclass of a
        /// listed type is not matched and throws ArgumentException, as does any other element type.
        /// </summary>
        public void SetAnswer(NameValueCollection values, System.Globalization.CultureInfo cultureInfo, LanguagePrefs languagePrefs)
        {
            foreach (QuestionElement qe in this.QuestionElements)
            {
                if (qe.GetType() == typeof(QuestionPartChoice))
                {
                    ((QuestionPartChoice)qe).SetAnswer(values, cultureInfo);
                }
                else if (qe.GetType() == typeof(QuestionPartValue))
                {
                    ((QuestionPartValue)qe).SetAnswer(values, cultureInfo, languagePrefs);
                }
                else if (qe.GetType() == typeof(QuestionPartHotspot))
                {
                    ((QuestionPartHotspot)qe).SetAnswer(values, cultureInfo);
                }
                else if (qe.GetType() == typeof(QuestionPartMapping))
                {
                    ((QuestionPartMapping)qe).SetAnswer(values, cultureInfo);
                }
                else if (qe.GetType() == typeof(QuestionPartOpen))
                {
                    ((QuestionPartOpen)qe).SetAnswer(values, cultureInfo, languagePrefs);
                }
                else if (qe.GetType() == typeof(Question))
                {
                    ((Question)qe).SetAnswer(values, cultureInfo, languagePrefs);
                }
                else
                {
                    throw new System.ArgumentException("unknown question element type");
                }
            }
        }

        /// <summary>
        /// Finds this question or a direct child question by id. Grandchildren are not searched,
        /// and null is returned when nothing matches.
        /// </summary>
        public Question GetSubQuestion(Guid id)
        {
            if (this.Id == id)
            {
                return this;
            }
            foreach (QuestionElement qe in this.QuestionElements)
            {
                if (qe.Id == id && qe is Question)
                {
                    return (Question)qe;
                }
            }
            return null;
        }

        /// <summary>
        /// Hides rather than overrides the base method, so it only runs when called through a
        /// Question-typed reference. Children add their binaries first, then the base adds this
        /// question's own; null children are skipped.
        /// </summary>
        public new void FillListOfMultilingualBinaries(List<MultilingualBinary> list)
        {
            foreach (QuestionElement q in QuestionElements)
            {
                if (q != null)
                {
                    q.FillListOfMultilingualBinaries(list);
                }
            }
            base.FillListOfMultilingualBinaries(list);
        }

        /// <summary>
        /// Same shape as FillListOfMultilingualBinaries: children first, then the base. It is also
        /// declared with new, so base-typed calls bypass the children.
        /// </summary>
        public new void RemoveBinary(Binary b)
        {
            foreach (QuestionElement q in QuestionElements)
            {
                if (q != null)
                {
                    q.RemoveBinary(b);
                }
            }

            base.RemoveBinary(b);
        }
        #endregion

        /// <summary>
        /// Reads the Question element from its start tag to its end tag. Attributes are parsed
        /// first with SerializeOptions.s_SerializeCulture, and each bad value is rethrown as
        /// ArgumentException naming that value. The base then reads its content, and Name,
        /// Description, Solution and ExcludingQuestions are read up to the closing tag. Finally
        /// _questionElements is filled from the layoutable list, appended to whatever it already
        /// holds.
        /// </summary>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            Dictionary<string, bool> attributeCheck = new Dictionary<string, bool>();

            attributeCheck[XML_TAG_ROOT] = false;
            // MoveToContent skips a declaration, whitespace and comments, so the reader may start
            // before the element.
            reader.MoveToContent();
            if ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != XmlNodeType.Element))
            {
                throw new ArgumentException("Question.FromXml: Couldn't find opening root tag (Question vs " + reader.Name + "), NodeType: " + reader.NodeType);
            }

            #region read question attributes

            // Absent attributes leave the current value in place, except locked, mandator_id and
            // lockedForPrinting, which fall back to false, Guid.Empty and false.
            string sVersion = reader.GetAttribute(XML_ATT_VERSION);
            if (sVersion != null)
            {
                try
                {
                    this.Version = Int32.Parse(sVersion, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid question version (" + sVersion + ")");
                }
                attributeCheck[XML_ATT_VERSION] = true;
            }

            string sDifficulty = reader.GetAttribute(XML_ATT_DIFFICULTY);
            if (sDifficulty != null)
            {
                try
                {
                    this.Difficulty = (QuestionDifficulty)int.Parse(sDifficulty, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid question difficulty (" + sDifficulty + ")");
                }
                attributeCheck[XML_ATT_DIFFICULTY] = true;
            }

            string creationId = reader.GetAttribute(XML_ATT_CREATIONID);
            if (creationId != null)
            {
                try
                {
                    _creationId = new Guid(creationId);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid creation id (" + creationId + ")");
                }
                attributeCheck[XML_ATT_CREATIONID] = true;
            }

            string qType = reader.GetAttribute(XML_ATT_TYPE);
            if (qType != null)
            {
                try
                {
                    this.Type = (QuestionType)int.Parse(qType, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid question type (" + qType + ")");
                }
                attributeCheck[XML_ATT_TYPE] = true;
            }


            // For nullable attributes an empty string means null. This matches how ToXml writes a
            // null Nullable<int> or Nullable<DateTime>.
            string lockedByUser = reader.GetAttribute(XML_ATT_LOCKEDBYUSER);
            if (lockedByUser != null)
            {
                try
                {
                    if (lockedByUser == "")
                    {
                        this.LockedByUser = null;
                    }
                    else
                    {
                        this.LockedByUser = Int32.Parse(lockedByUser, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid lockedByUser value (no int?): (" + lockedByUser + ")");
                }
                attributeCheck[XML_ATT_LOCKEDBYUSER] = true;
            }

            string lockedTime = reader.GetAttribute(XML_ATT_LOCKEDTIME);
            if (lockedTime != null)
            {
                try
                {
                    if (lockedTime == "")
                    {
                        this.LockedTime = null;
                    }
                    else
                    {
                        this.LockedTime = DateTime.Parse(lockedTime, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid locked time value (no datetime): (" + lockedTime + ")");
                }
                attributeCheck[XML_ATT_LOCKEDTIME] = true;
            }

            bool locked = false;
            string sLocked = reader.GetAttribute(XML_ATT_LOCKED);
            if (sLocked != null)
            {
                try
                {
                    locked = Boolean.Parse(sLocked);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid locked value : (" + sLocked + ")");
                }
                attributeCheck[XML_ATT_LOCKED] = true;
            }
            this.Locked = locked;

            System.Guid guid = Guid.Empty;
            string mid = reader.GetAttribute(XML_ATT_MANDATORID);
            if (mid != null)
            {
                try
                {
                    guid = new System.Guid(mid);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid mandator id value (no GUID): (" + mid + ")");
                }
                attributeCheck[XML_ATT_MANDATORID] = true;
            }
            this.MandatorId = guid;


            // The legacy author attribute is read first and createdBy_user_id afterwards, so when
            // both are present the later one decides.
            string sAuthor = reader.GetAttribute(XML_ATT_AUTHOR);
            if (sAuthor != null)
            {
                try
                {
                    if (sAuthor == "")
                    {
                        _createdByUserId = null;
                    }
                    else
                    {
                        _createdByUserId = Int32.Parse(sAuthor, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid author value (no int?): (" + sAuthor + ")");
                }
                attributeCheck[XML_ATT_AUTHOR] = true;
            }

            // createdBy is stored as given, an empty value becoming string.Empty.
            sAuthor = reader.GetAttribute(XML_ATT_CREATEDBY);
            if (sAuthor != null)
            {
                try
                {
                    if (sAuthor == "")
                    {
                        _createdBy = string.Empty;
                    }
                    else
                    {
                        _createdBy = sAuthor;
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid createdBy value: (" + sAuthor + ")");
                }
                attributeCheck[XML_ATT_CREATEDBY] = true;
            }

            sAuthor = reader.GetAttribute(XML_ATT_CREATEDBYUSERID);
            if (sAuthor != null)
            {
                try
                {
                    if (sAuthor == "")
                    {
                        _createdByUserId = null;
                    }
                    else
                    {
                        _createdByUserId = Int32.Parse(sAuthor, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid createdBy_user_id value (no int?): (" + sAuthor + ")");
                }
                attributeCheck[XML_ATT_CREATEDBYUSERID] = true;
            }

            // updater and then modifiedBy_user_id set the same field, again with the current name
            // read last.
            string sUpdater = reader.GetAttribute(XML_ATT_UPDATER);
            if (sUpdater != null)
            {
                try
                {
                    if (sUpdater == "")
                    {
                        _modifiedByUserId = null;
                    }
                    else
                    {
                        _modifiedByUserId = Int32.Parse(sUpdater, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid updater value (no int?): (" + sUpdater + ")");
                }
                attributeCheck[XML_ATT_UPDATER] = true;
            }

            sUpdater = reader.GetAttribute(XML_ATT_MODIFIEDBY);
            if (sUpdater != null)
            {
                try
                {
                    if (sUpdater == "")
                    {
                        _modifiedBy = string.Empty;
                    }
                    else
                    {
                        _modifiedBy = sUpdater;
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid modifiedBy value: (" + sUpdater + ")");
                }
                attributeCheck[XML_ATT_MODIFIEDBY] = true;
            }

            sUpdater = reader.GetAttribute(XML_ATT_MODIFIEDBYUSERID);
            if (sUpdater != null)
            {
                try
                {
                    if (sUpdater == "")
                    {
                        _modifiedByUserId = null;
                    }
                    else
                    {
                        _modifiedByUserId = Int32.Parse(sUpdater, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid modifiedBy_user_id value (no int?): (" + sUpdater + ")");
                }
                attributeCheck[XML_ATT_MODIFIEDBYUSERID] = true;
            }

            // numberPrefix is taken verbatim, an empty string included.
            string sNumberPrefix = reader.GetAttribute(XML_ATT_NUMBERPREFIX);
            if (sNumberPrefix != null)
            {
                NumberPrefix = sNumberPrefix;
                attributeCheck[XML_ATT_NUMBERPREFIX] = true;
            }

            string sNumberSuffix = reader.GetAttribute(XML_ATT_NUMBERSUFFIX);
            if (sNumberSuffix != null)
            {
                try
                {
                    NumberSuffix = int.Parse(sNumberSuffix, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid number suffix value (no int): (" + sNumberSuffix + ")");
                }
                attributeCheck[XML_ATT_NUMBERSUFFIX] = true;
            }

            string sCreationDate = reader.GetAttribute(XML_ATT_CREATED);
            if (sCreationDate != null)
            {
                try
                {
                    if (sCreationDate == "")
                    {
                        this._created = null;
                    }
                    else
                    {
                        this._created = DateTime.Parse(sCreationDate, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid created value (no datetime): (" + sCreationDate + ")");
                }
                attributeCheck[XML_ATT_CREATED] = true;
            }

            // updated and then modified both set _modified; with both present, modified wins.
            string sModifyDate = reader.GetAttribute(XML_ATT_UPDATED);
            if (sModifyDate != null)
            {
                try
                {
                    if (sModifyDate == "")
                    {
                        this._modified = null;
                    }
                    else
                    {
                        this._modified = DateTime.Parse(sModifyDate, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid updated value (no datetime): (" + sModifyDate + ")");
                }
                attributeCheck[XML_ATT_UPDATED] = true;
            }

            sModifyDate = reader.GetAttribute(XML_ATT_MODIFIED);
            if (sModifyDate != null)
            {
                try
                {
                    if (sModifyDate == "")
                    {
                        this._modified = null;
                    }
                    else
                    {
                        this._modified = DateTime.Parse(sModifyDate, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid modified value (no datetime): (" + sModifyDate + ")");
                }
                attributeCheck[XML_ATT_MODIFIED] = true;
            }

            string sDeleteDate = reader.GetAttribute(XML_ATT_DELETED);
            if (sDeleteDate != null)
            {
                try
                {
                    if (sDeleteDate == "")
                    {
                        this._deleted = null;
                    }
                    else
                    {
                        this._deleted = DateTime.Parse(sDeleteDate, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid deleted value (no datetime): (" + sDeleteDate + ")");
                }
                attributeCheck[XML_ATT_DELETED] = true;
            }

            sDeleteDate = reader.GetAttribute(XML_ATT_DELETEDBY);
            if (sDeleteDate != null)
            {
                try
                {
                    if (sDeleteDate == "")
                    {
                        _deletedBy = string.Empty;
                    }
                    else
                    {
                        _deletedBy = sDeleteDate;
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid deletedBy value: (" + sDeleteDate + ")");
                }
                attributeCheck[XML_ATT_DELETEDBY] = true;
            }

            sDeleteDate = reader.GetAttribute(XML_ATT_DELETEDBYUSERID);
            if (sDeleteDate != null)
            {
                try
                {
                    if (sDeleteDate == "")
                    {
                        _deletedByUserId = null;
                    }
                    else
                    {
                        _deletedByUserId = Int32.Parse(sDeleteDate, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid deletedBy_user_id value (no int?): (" + sDeleteDate + ")");
                }
                attributeCheck[XML_ATT_DELETEDBYUSERID] = true;
            }

            bool lockedForPrinting = false;
            string sLockedForPrinting = reader.GetAttribute(XML_ATT_LOCKEDFORPRINTING);
            if (sLockedForPrinting != null)
            {
                try
                {
                    lockedForPrinting = Boolean.Parse(sLockedForPrinting);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid lockedForPrinting value (no bool): (" + sLockedForPrinting + ")");
                }
                attributeCheck[XML_ATT_LOCKEDFORPRINTING] = true;
            }
            this.LockedForPrinting = lockedForPrinting;

            string sPollOnly = reader.GetAttribute(XML_ATT_POLLONLY);
            if (sPollOnly != null)
            {
                try
                {
                    this.PollOnly = Boolean.Parse(sPollOnly);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid pollonly value (no bool): (" + sPollOnly + ")");
                }
                attributeCheck[XML_ATT_POLLONLY] = true;
            }

            string sCreatedByTQC = reader.GetAttribute(XML_ATT_CREATED_BY_TQC);
            if (sCreatedByTQC != null)
            {
                try
                {
                    this.CreatedByTQC = Boolean.Parse(sCreatedByTQC);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid createdByTQC value (no bool): (" + sCreatedByTQC + ")");
                }
                attributeCheck[XML_ATT_CREATED_BY_TQC] = true;
            }

            string sIsTemplate = reader.GetAttribute(XML_ATT_IS_TEMPLATE);
            if (sIsTemplate != null)
            {
                try
                {
                    this.IsTemplate = Boolean.Parse(sIsTemplate);
                }
                catch
                {
                    throw new ArgumentException("Question.FromXml: Invalid IsTemplate value (no bool): (" + sIsTemplate + ")");
                }
                attributeCheck[XML_ATT_IS_TEMPLATE] = true;
            }

            #endregion

            // Moves past the Question start tag so the base reads the shared content from the next
            // node; the loop below then scans from wherever the base leaves the reader.
            reader.Read();
            base.FromXml(reader, options);

            // Scans until </Question>. The tag checks are separate ifs, so after one child is read
            // the reader's new position is tested against the later tags in the same pass, before
            // Read advances it. Empty elements such as <Name/> are skipped and leave the property
            // unchanged.
            while ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != XmlNodeType.EndElement))
            {
                if ((reader.Name == XML_TAG_DESCRIPTION) && (reader.NodeType == XmlNodeType.Element) && (!reader.IsEmptyElement))
                {
                    reader.Read();
                    this.Description = PlainMultilingualText.NewFromXml(reader, options);
                }
                if ((reader.Name == XML_TAG_NAME) && (reader.NodeType == XmlNodeType.Element) && (!reader.IsEmptyElement))
                {
                    reader.Read();
                    this.Name = PlainMultilingualText.NewFromXml(reader, options);
                }
                if ((reader.Name == XML_TAG_SOLUTION) && (reader.NodeType == XmlNodeType.Element) && (!reader.IsEmptyElement))
                {
                    reader.Read();
                    this.Solution = RichElement.NewFromXml(reader, options);
                }
                if ((reader.Name == XML_TAG_EXCLUDINGQUESTIONS) && (reader.NodeType == XmlNodeType.Element) && (!reader.IsEmptyElement))
                {
                    // Starts on the ExcludingQuestions start tag and reads until its end tag,
                    // adding the question_id Guid of each ExcludingQuestion. An element without
                    // that attribute is ignored, and a malformed Guid throws.
                    while ((reader.Name != XML_TAG_EXCLUDINGQUESTIONS) || (reader.NodeType != XmlNodeType.EndElement))
                    {
                        if ((reader.Name == XML_TAG_EXCLUDINGQUESTION) && (reader.NodeType == XmlNodeType.Element))
                        {
                            string eqId = reader.GetAttribute(XML_ATT_EXCLUDINGQUESTION_ID);
                            if (eqId != null)
                            {
                                try
                                {
                                    System.Guid id = new System.Guid(eqId);
                                    this.ExcludingQuestions.Add(id);
                                }
                                catch
                                {
                                    throw new ArgumentException("Question.FromXml: Invalid question id in excluding questions block (" + eqId + ")");
                                }

                            }
                        }
                        reader.Read();
                    }
                    attributeCheck[XML_TAG_EXCLUDINGQUESTIONS] = true;
                }
                reader.Read();
            }
            // Only strict subclasses of QuestionElement are collected here, via IsSubclassOf,
            // whereas the copy constructor takes any element the as-cast accepts.
            foreach (LayoutableElement le in _layoutableElements)
            {
                if (le.GetType().IsSubclassOf(typeof(QuestionElement)))
                {
                    QuestionElement abstQe = le as QuestionElement;
                    _questionElements.Add(abstQe);
                }
            }
        }

        /// <summary>
        /// Writes one Question element: all attributes first, then the base content, then
        /// ExcludingQuestions if any, Solution, Name and Description. FromXml reads these children
        /// after the base content. Nullable values are written with ToString, which gives an empty
        /// string for null and round-trips through FromXml's empty-string checks. Dates use
        /// SerializeOptions.s_SerializeCulture on both sides, and booleans are written as True or
        /// False, which Boolean.Parse reads back.
        /// </summary>
        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_VERSION, Version.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_DIFFICULTY, ((int)Difficulty).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_MANDATORID, MandatorId.ToString());
            writer.WriteAttributeString(XML_ATT_NUMBERPREFIX, NumberPrefix);
            writer.WriteAttributeString(XML_ATT_NUMBERSUFFIX, NumberSuffix.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_LOCKEDBYUSER, LockedByUser.ToString());
            writer.WriteAttributeString(XML_ATT_LOCKEDTIME, (LockedTime.HasValue ? LockedTime.Value.ToString(SerializeOptions.s_SerializeCulture) : ""));
            writer.WriteAttributeString(XML_ATT_LOCKED, Locked.ToString());
            writer.WriteAttributeString(XML_ATT_LOCKEDFORPRINTING, LockedForPrinting.ToString());
            writer.WriteAttributeString(XML_ATT_CREATIONID, CreationId.ToString());
            writer.WriteAttributeString(XML_ATT_TYPE, ((int)Type).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_CREATED_BY_TQC, CreatedByTQC.ToString());
            writer.WriteAttributeString(XML_ATT_IS_TEMPLATE, IsTemplate.ToString());
            writer.WriteAttributeString(XML_ATT_CREATED, (Created.HasValue ? Created.Value.ToString(SerializeOptions.s_SerializeCulture) : ""));
            writer.WriteAttributeString(XML_ATT_CREATEDBY, CreatedBy);
            // Each audit id is written under both its legacy and its current attribute name with
            // the same value, so either name reads back the same.
            writer.WriteAttributeString(XML_ATT_AUTHOR, CreatedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_CREATEDBYUSERID, CreatedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_UPDATED, (Modified.HasValue ? Modified.Value.ToString(SerializeOptions.s_SerializeCulture) : ""));
            writer.WriteAttributeString(XML_ATT_MODIFIED, (Modified.HasValue ? Modified.Value.ToString(SerializeOptions.s_SerializeCulture) : ""));
            writer.WriteAttributeString(XML_ATT_MODIFIEDBY, ModifiedBy);
            writer.WriteAttributeString(XML_ATT_UPDATER, ModifiedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_MODIFIEDBYUSERID, ModifiedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_DELETED, (Deleted.HasValue ? Deleted.Value.ToString(SerializeOptions.s_SerializeCulture) : ""));
            writer.WriteAttributeString(XML_ATT_DELETEDBY, DeletedBy);
            writer.WriteAttributeString(XML_ATT_DELETEDBYUSERID, DeletedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_POLLONLY, PollOnly.ToString());
            base.ToXml(writer, options);

            if (ExcludingQuestions.Count > 0)
            {
                writer.WriteStartElement(XML_TAG_EXCLUDINGQUESTIONS);
                foreach (Guid id in ExcludingQuestions)
                {
                    writer.WriteStartElement(XML_TAG_EXCLUDINGQUESTION);
                    writer.WriteAttributeString(XML_ATT_EXCLUDINGQUESTION_ID, id.ToString());
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            if (Solution != null)
            {
                writer.WriteStartElement(XML_TAG_SOLUTION);
                Solution.ToXml(writer, options);
                writer.WriteEndElement();
            }

            // Name and Description are omitted when null or empty, so reading them back leaves the
            // property null; Solution is written whenever it is non-null.
            if (Name != null && !Name.IsEmpty)
            {
                writer.WriteStartElement(XML_TAG_NAME);
                Name.ToXml(writer, options);
                writer.WriteEndElement();
            }

            if (Description != null && !Description.IsEmpty)
            {
                writer.WriteStartElement(XML_TAG_DESCRIPTION);
                Description.ToXml(writer, options);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Parses an AllAnswers string into answers per element id, and null or empty input gives
        /// an empty dictionary. DTD processing is prohibited and no resolver is set, so no external
        /// entities are fetched. Each Answers element goes to QuestionPart.AnswersFromXml, and
        /// lists for an id seen before are appended; e.g. two blocks with 1 and 2 answers for one
        /// id give 3.
        /// </summary>
        public static Dictionary<System.Guid, List<Answer>> AnswersFromXml(string xml)
        {
            Dictionary<System.Guid, List<Answer>> Answers = new Dictionary<System.Guid, List<Answer>>();

            if (string.IsNullOrEmpty(xml))
            {
                return Answers;
            }

            XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml));
            xmlReader.DtdProcessing = DtdProcessing.Prohibit;
            xmlReader.XmlResolver = null;
            xmlReader.Read();
            // Stops at </AllAnswers> or at the end of input, so a string without that closing tag
            // is read to its end rather than looping.
            while ((xmlReader.Name != XML_TAG_ALL_ANSWERS) || (xmlReader.NodeType != XmlNodeType.EndElement))
            {
                if (xmlReader.EOF)
                {
                    break;
                }
                if ((xmlReader.Name == XML_TAG_ANSWERS) && (xmlReader.NodeType == XmlNodeType.Element))
                {
                    Dictionary<Guid, List<Answer>> Answers2 = QuestionPart.AnswersFromXml(xmlReader, SerializeOptions.Default);
                    foreach (Guid qeid in Answers2.Keys)
                    {
                        if (!Answers.ContainsKey(qeid))
                        {
                            Answers.Add(qeid, new List<Answer>());
                        }
                        Answers[qeid].AddRange(Answers2[qeid]);
                    }
                }
                xmlReader.Read();
            }
            return Answers;
        }

        /// <summary>
        /// Serializes each part's answers inside one AllAnswers element with no XML declaration,
        /// and an empty dictionary gives an empty string, which AnswersFromXml maps back to no
        /// answers. Only the keys are used: each part writes its own Answers, and the dictionary's
        /// list values are not read here.
        /// </summary>
        public static String AnswersToXml(Dictionary<QuestionPart, List<Answer>> answers)
        {
            String xml = string.Empty;

            if (answers.Count == 0)
            {
                return xml;
            }

            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);

            xmlWriter.WriteStartElement(XML_TAG_ALL_ANSWERS);
            foreach (QuestionPart qp in answers.Keys)
            {
                qp.AnswersToXml(xmlWriter, SerializeOptions.Default);
            }
            xmlWriter.WriteEndElement();
            // The XmlTextWriter is flushed before the StringWriter is read, so buffered output
            // reaches the returned string.
            xmlWriter.Flush();
            stringWriter.Flush();
            xml = stringWriter.ToString();
            xmlWriter.Close();
            stringWriter.Close();
            return xml;
        }


        #region ICloneable members

        /// <summary>
        /// Returns a new Question built by the copy constructor, with re-parented children and
        /// cloned texts.
        /// </summary>
        public override object Clone()
        {
            return new Question(this);
        }
        #endregion

        #region log4net
        /// <summary>
        /// Shared logger; the default branches of GetQuestionText and GetQuestionAnswerParts log
        /// unknown types through it.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Question));
        #endregion

        #region Enums

        /// <summary>
        /// Difficulty is stored as its int value in the difficulty attribute. Medium has the same
        /// value 1 as Middle, so both names denote one difficulty and the stored int cannot tell
        /// them apart.
        /// </summary>
        [Serializable]
        public enum QuestionDifficulty
        {
            Easy = 0,
            Middle = 1,
            Hard = 2,
            Medium = Middle
        }

        /// <summary>
        /// Type is stored as its int value in the type attribute, with values starting at 1, so
        /// changing a number changes how stored questions are read. The case groupings in
        /// GetQuestionText and GetQuestionAnswerParts decide how each type is rendered.
        /// </summary>
        [Serializable]
        public enum QuestionType
        {
            SingleChoice = 1,
            ChainedSingleChoice = 2,
            MultipleChoice = 3,
            Cloze = 4,
            Value = 5,
            ClozePulldown = 6,
            Combined = 7,
            Mapping = 8,
            Hotspot = 9,
            Open = 10,
        }
        #endregion

    }
}
