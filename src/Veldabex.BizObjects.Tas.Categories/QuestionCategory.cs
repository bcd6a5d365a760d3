/*
 * Models one node in a tree of question categories. Each node holds multilingual texts, audit
 * data, child categories and two lists of question ids, one for answerable questions and one for
 * polls. Parent and child links are kept in step through AddChild, RemoveChild and the Parent
 * setter, and recursive walks over Children count, search and build paths through the tree.
 * FromXml and ToXml turn a whole subtree into XML and back, resolving each child element's name to
 * a category type by reflection. Cloning copies the subtree under fresh ids and, when given a
 * DataLayer, also copies, renames and saves each referenced question; deletion marks questions
 * deleted in the database and moves them into another category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;

using System.Reflection;

using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.DataLayers;

namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// Class: QuestionCategory
    /// 
    /// Description: BizObject class for a question category
    /// </summary>
    [Serializable()]
    public class QuestionCategory : IXmlSerializable, ICloneable
    {
        /// <summary>
        /// Enumerations
        /// </summary>
        #region Enumerations
        [Serializable()]
        public enum QuestionCategorySpecialPurpose
        {
            /// <summary>
            /// These values are written to and read from the specialPurpose attribute as plain
            /// integers, so an existing number must keep its meaning for stored XML to load the
            /// same way.
            /// </summary>
            None = 0,
            MandatorRoot = 1,
            QuestionTree = 2,
            FlatQuestionCategory = 3,
            DeletedQuestions = 4,
            TopicGroups = 5,
            ImportQuestions = 6
        }
        #endregion

        /// <summary>
        /// Members
        /// </summary>
        #region Members
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(QuestionCategory));

        /// <summary>
        /// Each new instance gets its own random Id and a separate random creation id, so the two
        /// differ unless a factory, FromXml or the cloning constructor sets them.
        /// </summary>
        Guid _id = Guid.NewGuid();
        /// <summary>
        /// Internal so that the New(Guid) factory can set it in an object initializer; elsewhere it
        /// changes only through SetCreationId, FromXml and the cloning constructor.
        /// </summary>
        internal Guid _creationId = Guid.NewGuid();
        Guid _mandatorId = Guid.Empty;
        private PlainMultilingualText _name;
        private string _internalName = "";
        private PlainMultilingualText _description;
        private PlainMultilingualText _shortDescription;
        /// <summary>
        /// Kept for a category that knows its parent only by id; once a Parent object is set,
        /// ParentId reads the id from that object instead.
        /// </summary>
        Guid _parentId = Guid.Empty;
        QuestionCategory _parent;
        List<QuestionCategory> _children = new List<QuestionCategory>();
        List<Guid> _questionIds = new List<Guid>();
        List<Guid> _pollIds = new List<Guid>();
        List<Guid> _realQuestionIds = new List<Guid>();
        QuestionCategorySpecialPurpose _specialPurpose;
        /// <summary>
        /// Lets a category report children through HasChildren while its Children list is empty.
        /// </summary>
        bool _hasChildren = false;
        string _createdBy = string.Empty;
        DateTime? _created = null;
        int? _createdByUserId = null;
        string _modifiedBy = string.Empty;
        DateTime? _modified = null;
        int? _modifiedByUserId = null;

        /// <summary>
        /// Element and attribute names used by both FromXml and ToXml; changing one breaks reading
        /// of XML written with the old name.
        /// </summary>
        private const string XML_TAG_ROOT = "QuestionCategory";
        private const string XML_ATT_ID = "id";
        private const string XML_ATT_CREATIONID = "creation_id";
        private const string XML_ATT_MANDATORID = "mandator_id";
        private const string XML_TAG_NAME = "Name";
        private const string XML_TAG_INTERNALNAME = "InternalName";
        private const string XML_TAG_DESCRIPTION = "Description";
        private const string XML_TAG_SHORTDESCRIPTION = "ShortDescription";
        private const string XML_TAG_CHILDREN = "Children";
        private const string XML_TAG_REALQUESTIONIDS = "RealQuestionIds";
        private const string XML_TAG_POLLQUESTIONIDS = "PollQuestionIds";
        private const string XML_TAG_QUESTION = "Question";
        /// <summary>
        /// Has the same text as XML_ATT_ID, which is why FromXml reads question ids with
        /// XML_ATT_ID.
        /// </summary>
        private const string XML_ATT_QUESTIONID = "id";
        private const string XML_ATT_SPECIALPURPOSE = "specialPurpose";
        private const string XML_ATT_CREATED = "created";
        private const string XML_ATT_CREATEDBY = "createdBy";
        private const string XML_ATT_CREATEDBYUSERID = "createdBy_user_id";
        private const string XML_ATT_MODIFIED = "modified";
        private const string XML_ATT_MODIFIEDBY = "modifiedBy";
        private const string XML_ATT_MODIFIEDBYUSERID = "modifiedBy_user_id";
        /// <summary>
        /// creator_id, updater_id and updated are written beside createdBy_user_id,
        /// modifiedBy_user_id and modified with the same values, and FromXml accepts either name.
        /// </summary>
        private const string XML_ATT_CREATORID = "creator_id";
        private const string XML_ATT_UPDATERID = "updater_id";
        private const string XML_ATT_UPDATED = "updated";
        #endregion

        /// <summary>
        /// Properties
        /// </summary>
        #region Properties
        public QuestionCategory Parent
        {
            get { return _parent; }
            set
            {
                // When the category moves to a different parent, it first leaves the old parent's
                // Children. RemoveChild then sets this Parent to null, which re-enters this
                // setter; there RemoveChild finds nothing left to remove, so the recursion stops
                // after one level.
                if (Parent != null && Parent != value)
                {
                    Parent.RemoveChild(this);
                }
                // The setter never adds this category to the new parent's Children; AddChild does
                // that before assigning Parent, so assigning Parent directly leaves the new
                // parent's list unchanged.
                if (value == null)
                {
                    _parentId = Guid.Empty;
                }
                else
                {
                    _parentId = value.Id;
                }
                // Assigned last, so the nested null assignment from RemoveChild above is
                // overwritten by the new value.
                _parent = value;
            }
        }

        public QuestionCategorySpecialPurpose SpecialPurpose
        {
            get { return this._specialPurpose; }
            set { this._specialPurpose = value; }
        }

        /// <summary>
        /// The live list is returned, so adding to it directly skips the Parent bookkeeping that
        /// AddChild does.
        /// </summary>
        public List<QuestionCategory> Children
        {
            get { return this._children; }
        }

        public bool HasChildren
        {
            // True when the flag is set or the list has entries, so setting the flag to false does
            // not hide children already in the list.
            get { return _hasChildren || _children.Count > 0; }
            set { this._hasChildren = value; }
        }

        public PlainMultilingualText Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        public string InternalName
        {
            get { return this._internalName; }
            set { this._internalName = value; }
        }

        public PlainMultilingualText Description
        {
            get { return this._description; }
            set { this._description = value; }
        }

        public PlainMultilingualText ShortDescription
        {
            get { return this._shortDescription; }
            set { this._shortDescription = value; }
        }

        public Guid Id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public Guid CreationId
        {
            get { return this._creationId; }
        }

        /// <summary>
        /// The id is read from the Parent object whenever one is set, so a later change of that
        /// parent's Id shows up here.
        /// </summary>
        public Guid ParentId
        {
            get
            {
                if (Parent != null)
                {
                    return Parent.Id;
                }
                else
                {
                    return _parentId;
                }
            }
            set
            {
                if (Parent != null)
                {
                    // Only a category without a Parent object may take a bare id; to change the
                    // parent, set Parent instead.
                    throw new ArgumentException("Can't set the parentId value because a parent object is already set");
                }
                else
                {
                    _parentId = value;
                }
            }
        }

        public Guid MandatorId
        {
            get { return this._mandatorId; }
            set { this._mandatorId = value; }
        }

        public string CreatedBy { get { return this._createdBy; } }
        public int? CreatedByUserId
        {
            get { return this._createdByUserId; }
            // Setting the creator also fills an empty modifier id, so a fresh object reports the
            // creator as last modifier until ModifiedByUserId is set.
            set
            {
                this._createdByUserId = value;
                if (!ModifiedByUserId.HasValue) { ModifiedByUserId = value; }
            }
        }

        public string ModifiedBy { get { return this._modifiedBy; } }
        public int? ModifiedByUserId
        {
            get { return this._modifiedByUserId; }
            set { this._modifiedByUserId = value; }
        }

        public DateTime? Created
        {
            get { return this._created; }
            set
            {
                // Same rule as CreatedByUserId: an unset Modified takes the created time, so
                // callers that want both must set Created before Modified.
                this._created = value;
                if (!Modified.HasValue)
                { Modified = value; }
            }
        }
        public DateTime? Modified
        {
            get { return this._modified; }
            set { this._modified = value; }
        }

        /// <summary>
        /// Builds a new list on each call with real question ids first and poll ids after, so
        /// changes to the result do not reach the category, and iterating it while removing ids
        /// from the category is harmless.
        /// </summary>
        public List<Guid> QuestionIds
        {
            get
            {
                List<Guid> qIds = new List<Guid>(RealQuestionIds);
                qIds.AddRange(new List<Guid>(PollIds));
                return qIds;
            }
        }

        /// <summary>
        /// get/set poll ids (questions which are treated as polls, i.e. questions without answers)
        /// </summary>
        public List<Guid> PollIds
        {
            get { return this._pollIds; }
            set { this._pollIds = value; }
        }

        /// <summary>
        /// get/set real question ids (questions which can be answered)
        /// </summary>
        public List<Guid> RealQuestionIds
        {
            get { return this._realQuestionIds; }
            set { this._realQuestionIds = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Protected so that instances come from the New factories, NewFromXml or cloning.
        /// </summary>
        protected QuestionCategory()
        {
        }
        /// <summary>
        /// Copy constructor behind Clone and CloneWithQuestions. With dl null, no question ids are
        /// copied and names keep no prefix; with dl set, every question is copied through the data
        /// layer. The copy always gets a new Id, and its creation id equals that new Id.
        /// </summary>
        protected QuestionCategory(QuestionCategory that, DataLayer dl, string namePrefix)
        {
            this.Id = Guid.NewGuid();
            _creationId = this.Id;
            // Created is set before Modified, and setting Created may fill Modified; the Modified
            // assignment further down then replaces that value with the source's own, including
            // null.
            this.Created = that.Created;
            // This setter also fills ModifiedByUserId when it is empty; the ModifiedByUserId
            // assignment below then sets the source's value, null included.
            this.CreatedByUserId = that.CreatedByUserId;
            if (that.Description != null)
            {
                this.Description = (PlainMultilingualText)that.Description.Clone();
            }
            if (that.InternalName != null)
            {
                this.InternalName = (string)that.InternalName.Clone();
            }
            this.MandatorId = that.MandatorId;
            if (that.Name != null)
            {
                this.Name = (PlainMultilingualText)that.Name.Clone();
            }
            if (that.ShortDescription != null)
            {
                this.ShortDescription = (PlainMultilingualText)that.ShortDescription.Clone();
            }
            this.Modified = that.Modified;
            this.ModifiedByUserId = that.ModifiedByUserId;
            if (dl != null)
            {
                // QuestionIds yields real questions first and then polls, so copies are created
                // and saved in that order.
                foreach (Guid qId in that.QuestionIds)
                {
                    // The stored question is loaded and cloned, and the clone is changed and saved
                    // below, not the loaded instance.
                    Question q = (Question)dl.GetQuestion(qId, new SerializeOptions()).Clone();

                    //If this is a DataLayerDb then assign new question numbers!
                    if (dl is DataLayerDb)
                    {
                        // Only a DataLayerDb hands out question numbers, looked up per mandator of
                        // the source category; with any other data layer the clone keeps the
                        // number it came with.
                        q.NumberSuffix = ((DataLayerDb)dl).GetNextFreeQuestionNumber(that.MandatorId);
                    }

                    q.Locked = true;
                    q.LockedByUser = null; // Set this as null as if the user saving it will overwrite the existing user      		

                    if (namePrefix != null && namePrefix != "")
                    {
                        // Languages are gathered into a separate list first so that AddText, which
                        // changes the name, runs only after GetLanguages has been fully
                        // enumerated.
                        List<int> names = new List<int>();
                        foreach (int language in q.Name.GetLanguages())
                        {
                            names.Add(language);
                        }

                        foreach (int language in names)
                        {
                            // Each language's text gets the prefix in front, for example prefix
                            // "Copy " and text "Fractions" give "Copy Fractions".
                            q.Name.AddText(namePrefix + q.Name.GetText(language), language);
                        }
                    }

                    // The question is saved before it is added to this category, and AddQuestion
                    // files it under PollIds or RealQuestionIds according to its PollOnly flag.
                    dl.SaveQuestion(q, new SerializeOptions(), that.CreatedByUserId);
                    this.AddQuestion(q);
                }
            }

            // The category's own name gets the same prefix for every language, after its questions
            // have been copied.
            if (namePrefix != null && namePrefix != "")
            {
                List<int> names = new List<int>();
                foreach (int language in Name.GetLanguages())
                {
                    names.Add(language);
                }

                foreach (int language in names)
                {
                    Name.AddText(namePrefix + Name.GetText(language), language);
                }
            }

            // Children are copied through the virtual Clone or CloneWithQuestions, so a subclass
            // override is used for each child, and the copied children pass through AddChild so
            // their Parent points to the copy.
            foreach (QuestionCategory cat in that.Children)
            {
                if (dl == null)
                    this.AddChild((QuestionCategory)cat.Clone());
                else
                    this.AddChild((QuestionCategory)cat.CloneWithQuestions(dl, namePrefix));
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Creates a new category with the given name. If no name is given, the parameterless New() is used.
        /// </summary>
        /// <param name="name">The text representation of the object.</param>        
        /// <returns>The created object.</returns>
        public static QuestionCategory New(PlainMultilingualText name)
        {
            // A null name falls back to the parameterless factory, which leaves Name null.
            if (name != null)
            {
                QuestionCategory cat = new QuestionCategory();
                cat.Name = name;
                return cat;
            }
            else
            {
                return New();
            }
        }

        /// <summary>
        ///New own category object with guid.
        /// </summary>
        /// <param name="creationId">Guid</param>        
        /// <returns>object reference</returns>
        public static QuestionCategory New(Guid creationId)
        {
            // Only the creation id is taken from the caller; Id is still a fresh random Guid.
            return new QuestionCategory() { _creationId = creationId };
        }

        /// <summary>
        /// Creates an database desired object containing the basic fields.
        /// </summary>
        /// <returns>The created object.</returns>
        public static QuestionCategory New()
        {
            return new QuestionCategory();
        }

        /// <summary>
        /// Creates an object containing all the data needed.
        /// </summary>
        /// <param name="reader">Object which contains a reed object.</param>
        /// <param name="options">Options for serialising.</param>
        /// <returns>The created object.</returns>
        public static QuestionCategory NewFromXml(XmlReader reader, SerializeOptions options)
        {
            // The instance starts with default values, and FromXml overwrites only what the XML
            // contains.
            QuestionCategory myinstance = new QuestionCategory();
            //read data from the xmlreader
            myinstance.FromXml(reader, options);
            //return the current object
            return myinstance;
        }

        /// <summary>
        /// for valid gui client transfers (cutting and inserting actions): sets a new creationId, to keep the causal relation to the original time it was added
        /// </summary>
        /// <param name="creationId"></param>
        public void SetCreationId(Guid creationId)
        {
            _creationId = creationId;
        }

        /// <summary>
        /// The child is appended first and then pointed at this category; the Parent setter removes
        /// it from a different former parent.
        /// </summary>
        public void AddChild(QuestionCategory child)
        {
            _children.Add(child);
            child.Parent = this;
        }

        public void RemoveChild(QuestionCategory child)
        {
            // List.Remove returns false when the child is not in the list, and then its Parent is
            // left untouched.
            if (_children.Remove(child))
            {
                child.Parent = null;
            }
        }

        /// <summary>
        /// Replaces, by matching Id, every entry in Children with the given object. The new
        /// object's Parent is not set here, and when no entry matches nothing happens.
        /// </summary>
        public void ReplaceChild(QuestionCategory child)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i].Id == child.Id)
                {
                    Children[i] = child;
                }
            }
        }

        /// <summary>
        /// Recoursive search function if a questionId is contained in this category or a subcategory
        /// </summary>
        /// <param name="questionId">Question</param>
        /// <param name="searchRecursive">Boolean</param>
        /// <returns></returns>
        public QuestionCategory ContainsQuestionId(Guid questionId, bool searchRecursive)
        {
            // Checks this category's own ids first and then, when recursive, each child subtree in
            // list order depth-first; the first category found is returned, and null if none holds
            // the id.
            if (QuestionIds.Contains(questionId))
                return this;
            else
            {
                if (searchRecursive)
                {
                    foreach (QuestionCategory child in _children)
                    {
                        QuestionCategory cat = child.ContainsQuestionId(questionId, searchRecursive);
                        if (cat != null)
                            return cat;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recoursive search
        /// </summary>
        /// <param name="list">List of question.</param>
        public void CategoryCreationIds(ref List<Guid> list)
        {
            // Adds this category's creation id and those of all descendants to the caller's list,
            // skipping ids already in it; the list must not be null.
            if (!list.Contains(CreationId))
            {
                list.Add(CreationId);
            }
            foreach (QuestionCategory cat in Children)
            {
                cat.CategoryCreationIds(ref list);
            }
        }

        /// <summary>
        /// Recoursive count questions from this category an all subcategories
        /// </summary>
        /// <returns>Int</returns>
        public int QuestionCategoryCountRecursively()
        {
            // Counts every descendant category but not this one. Example: two children, each with
            // one child of its own, give 2 at this level plus 1 and 1 from the children, so 4.
            int nr = Children.Count;
            foreach (QuestionCategory cat in Children)
            {
                nr += cat.QuestionCategoryCountRecursively();
            }
            return nr;
        }

        /// <summary>
        /// Recoursive count questions from this category an all subcategories
        /// </summary>
        /// <returns>Int</returns>
        public int RealQuestionCountRecursively()
        {
            // Sums RealQuestionIds over this category and all descendants; polls are not counted.
            // Example: 3 here and 2 in a single child give 5.
            int nr = RealQuestionIds.Count;
            foreach (QuestionCategory cat in Children)
            {
                nr += cat.RealQuestionCountRecursively();
            }
            return nr;
        }

        /// <summary>
        /// Recoursive count polls from this category an all subcategories
        /// </summary>
        /// <returns>Int</returns>
        public int PollCountRecursively()
        {
            // Same walk as RealQuestionCountRecursively, but over PollIds only.
            int nr = PollIds.Count;
            foreach (QuestionCategory cat in Children)
            {
                nr += cat.PollCountRecursively();
            }
            return nr;
        }

        /// <summary>
        /// This checks if should be a poll or a real question.
        /// </summary>
        /// <param name="q">Question</param>
        public void AddQuestion(Question q)
        {
            // PollOnly decides the target list, and an id already in that list is not added again.
            if (!q.PollOnly)
            {
                if (!this.RealQuestionIds.Contains(q.Id))
                {
                    this.RealQuestionIds.Add(q.Id);
                }
            }
            else
            {
                if (!this.PollIds.Contains(q.Id))
                {
                    this.PollIds.Add(q.Id);
                }
            }
        }


        /// <summary>
        /// Removes question
        /// </summary>
        /// <param name="qId">Question</param>
        public void RemoveQuestionId(Guid qId)
        {
            // The id is removed from both lists, so it disappears whichever list it was filed
            // under; List.Remove takes out only the first occurrence if it was stored twice.
            if (this.RealQuestionIds.Contains(qId))
            {
                this.RealQuestionIds.Remove(qId);
            }

            if (this.PollIds.Contains(qId))
            {
                this.PollIds.Remove(qId);
            }
        }

        /// <summary>
        /// search and remove only if question is found within the id list. If a question is removed, it also removes it from the category. 
        /// </summary>
        /// <param name="qId">Guid</param>
        /// <param name="removeFromTests">flag</param>
        /// <param name="catDeletedQuestions">Category</param>
        /// <param name="userId">User</param>
        public void DeleteQuestionId(Guid qId, bool removeFromTests, QuestionCategory catDeletedQuestions, int userId)
        {
            // Each call creates its own DataLayerDb. Only ids held directly by this category are
            // handled; ids in subcategories return early without any change.
            DataLayerDb dl = new DataLayerDb();
            if (!QuestionIds.Contains(qId))
            {
                return;
            }

            if (removeFromTests)
            {
                // Detaching from tests happens first, before the question itself is marked
                // deleted.
                dl.RemoveQuestionFromTests(qId, userId);
            }
            Question question = dl.GetQuestion(qId, new SerializeOptions());
            // Deletion is a mark with the data layer's time on the stored question, which is then
            // saved; the question record itself stays in the database.
            question.Deleted = DataLayer.DatabaseTime;
            dl.SaveQuestion(question, new SerializeOptions(), userId);

            // The list to remove from is chosen by the stored question's PollOnly flag.
            if (question.PollOnly)
            {
                PollIds.Remove(question.Id);
            }
            else
            {
                RealQuestionIds.Remove(question.Id);
            }
            // This category is saved after the question. catDeletedQuestions must not be null,
            // since it is used only after both saves have happened.
            dl.SaveQuestionCategory(this, new SerializeOptions(), userId);
            catDeletedQuestions.AddQuestion(question);
            dl.SaveQuestionCategory(catDeletedQuestions, new SerializeOptions(), userId);
        }

        /// <summary>
        /// Deletes all questions from this category and all it's subcategories. Questions are moved to a deleted category
        /// </summary>
        /// <param name="removeFromTests"></param>
        public void DeleteAllQuestions(bool removeFromTests, QuestionCategory catDeletedQuestions, int userId)
        {
            // Starts the recursive walk at this category; all log entries are made under this
            // category's mandator id.
            DeleteAllQuestions(this, removeFromTests, catDeletedQuestions, userId);
        }

        /// <summary>
        /// recursive delete questions
        /// </summary>
        /// <param name="qc"></param>
        private void DeleteAllQuestions(QuestionCategory qc, bool removeFromTests, QuestionCategory catDeletedQuestions, int userId)
        {
            DateTime start = DateTime.Now;
            // The count is taken before the loop because DeleteQuestionId removes the ids; the
            // loop walks the copy that QuestionIds returns, so those removals do not disturb it.
            int deletedCnt = qc.QuestionIds.Count;
            foreach (Guid qId in qc.QuestionIds)
            {
                qc.DeleteQuestionId(qId, removeFromTests, catDeletedQuestions, userId);
            }
            if (deletedCnt > 0)
            {
                // One log entry per category that had questions, with the count, the name text for
                // language 0, the elapsed milliseconds and the category id; categories without
                // questions are not logged.
                AppUser.LogAction(this._mandatorId, userId, EnumAction.ActDeleteQuestion, string.Format("{0} questions were deleted from category \"{1}\".", deletedCnt, qc.Name.GetText(0)), Convert.ToInt32(DateTime.Now.Subtract(start).TotalMilliseconds), qc.Id);
            }
            // The category's own questions are deleted before its children are visited, so the
            // walk is depth-first and parent first.
            foreach (QuestionCategory child in qc.Children)
            {
                DeleteAllQuestions(child, removeFromTests, catDeletedQuestions, userId);
            }
        }

        /// <summary>
        /// Recursive search function that returns the path to a child category within the category structure
        /// </summary>
        /// <param name="child">QuestionCategory</param>
        /// <returns>List of QuestionCategory</returns>
        public List<QuestionCategory> GetPathToChildCategory(QuestionCategory child)
        {
            // Returns the categories from this one down to the category whose Id equals child's
            // Id, or null when child is null or not in this subtree. Example: root R with child A,
            // and A with child B: B returns [B], A inserts itself giving [A, B], and R gives [R,
            // A, B].
            if (child == null)
            {
                return null;
            }
            else
            {
                if (child.Id == this.Id)
                {
                    // Matching is by Id, so a different object with the same Id ends the path here
                    // as well.
                    return new List<QuestionCategory> { this };
                }
                else
                {
                    foreach (QuestionCategory tmp in this._children)
                    {
                        List<QuestionCategory> path = tmp.GetPathToChildCategory(child);
                        if (path != null)
                        {
                            // Each level inserts itself at the front while the recursion unwinds,
                            // so the list runs from this category down to the target.
                            path.Insert(0, this);
                            return path;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recursive search function that returns the child matching the childId. This is used instead
        /// of GetPathToChildCategory because it's less dependant on the structure of the path passed in, so changed to the structure can be defined outside of function
        /// </summary>
        /// <param name="childId">Child id</param>
        /// <returns>List of question.</returns>
        public List<QuestionCategory> GetPathToChildCategoryId(Guid childId)
        {
            // Same walk as GetPathToChildCategory, but with a bare id, so no category object is
            // needed; returns null when the id is not in this subtree.
            if (childId == this.Id)
            {
                return new List<QuestionCategory> { this };
            }
            else
            {
                foreach (QuestionCategory tmp in this._children)
                {
                    List<QuestionCategory> path = tmp.GetPathToChildCategoryId(childId);
                    if (path != null)
                    {
                        path.Insert(0, this);
                        return path;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the path to as question within this question category path (if the question exists)
        /// </summary>
        /// <param name="questionId">Question</param>
        /// <returns>List of quesetions.</returns>
        public List<QuestionCategory> GetPathToQuestion(Guid questionId)
        {
            // Finds the first category holding the question through a recursive depth-first
            // search, then builds the path to it; when none holds it, the null container makes the
            // path null as well.
            QuestionCategory container = ContainsQuestionId(questionId, true);
            return GetPathToChildCategory(container);
        }

        /// <summary>
        /// Get/set for the path from a single char to the correct enum.
        /// </summary>
        /// <param name="type">The QuestionCategoryTypes</param>
        /// <returns>The char</returns>
        public static char QuestionCategoryType2Char(QuestionCategoryTypes type)
        {
            // Every type other than Seminar, Topic and LearningTarget, Basic included, maps to
            // 'C'.
            switch (type)
            {
                case QuestionCategoryTypes.Seminar: return 'S';
                case QuestionCategoryTypes.Topic: return 'T';
                case QuestionCategoryTypes.LearningTarget: return 'L';
                default: return 'C';
            }
        }

        public static QuestionCategoryTypes GetQuestionCategoryType(QuestionCategory cat)
        {
            // The checks run in this order, so an object that passes more than one gets the first
            // matching type; anything else counts as Basic.
            if (cat is QuestionCategorySeminar) return QuestionCategoryTypes.Seminar;
            if (cat is QuestionCategoryTopic) return QuestionCategoryTypes.Topic;
            if (cat is QuestionCategoryLearningTarget) return QuestionCategoryTypes.LearningTarget;
            return QuestionCategoryTypes.Basic;
        }

        #endregion

        #region IXmlSerializable Members
        /// <summary>
        /// Reads object from xml value.
        /// </summary>
        /// <param name="reader">A XmlReader.</param>
        /// <param name="options">SerializeOptions.</param>
        public virtual void FromXml(XmlReader reader, SerializeOptions options)
        {
            //we use a dictionary to remember all tags that were successfully read from the string
            Dictionary<string, bool> tagsRead = new Dictionary<string, bool>();

            //search for the element tree
            tagsRead.Add(XML_TAG_ROOT, false);
            // Only the root tag, the id attribute and the Name element start out as false here.
            // Other keys enter the dictionary only when they are read, so only these three can be
            // reported as missing at the end.
            tagsRead.Add(XML_ATT_ID, false);
            tagsRead.Add(XML_TAG_NAME, false);

            // Skips any leading non-content nodes, such as a declaration or whitespace, so the
            // reader sits on the root element before its attributes are read.
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new ArgumentException("QuestionCategory.FromXml: Couldn't find root tag (QuestionCategory required, read " + reader.Name + ",  NodeType:" + reader.NodeType);

            //Get GUID
            string att = reader.GetAttribute(XML_ATT_ID);
            // A missing id keeps the random Id from construction; an unparsable one throws.
            if (att != null)
            {
                try
                {
                    Id = new Guid(att);
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid GUID (" + att + ")");
                }
                tagsRead[XML_ATT_ID] = true;
            }

            //Get Creation GUID, this is not tested with tagsRead antymore, because it's not valid in
            //the database and hence is maybe not given from the client anymore (only with transferfiles < vers 2.70?)
            att = reader.GetAttribute(XML_ATT_CREATIONID);
            // A missing creation id keeps the value from construction.
            if (att != null)
            {
                try
                {
                    _creationId = new Guid(att);
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid creation id (" + att + ")");
                }
                tagsRead[XML_ATT_CREATIONID] = true;
            }

            //Get mandator id
            att = reader.GetAttribute(XML_ATT_MANDATORID);
            if (att != null)
            {
                try
                {
                    MandatorId = new Guid(att);
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid mandator id value (no GUID): (" + att + ")");
                }
                tagsRead[XML_ATT_MANDATORID] = true;
            }

            //Get special purpose
            att = reader.GetAttribute(XML_ATT_SPECIALPURPOSE);
            if (att != null)
            {
                try
                {
                    // The integer is cast straight to the enum, so a number with no named member
                    // is accepted as it is; only text that is not an integer throws.
                    SpecialPurpose = (QuestionCategorySpecialPurpose)int.Parse(att, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid SpecialPurpose value (no int/SpecialPurpose): (" + att + ")");
                }
            }

            //Get creator id
            att = reader.GetAttribute(XML_ATT_CREATORID);
            // creator_id and createdBy_user_id are both read, so when both are present the later
            // createdBy_user_id wins. An empty value means no user, and setting the creator also
            // fills an unset modifier id.
            if (att != null)
            {
                try
                {
                    // if from transfer file and empty, set to null
                    if (att == "")
                    {
                        CreatedByUserId = null;
                    }
                    else
                    {
                        // Parsed with the shared serialize culture, the same one ToXml writes
                        // with.
                        CreatedByUserId = Int32.Parse(att, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid creator id value (no int?): (" + att + ")");
                }
                tagsRead[XML_ATT_CREATORID] = true;
            }
            // ### for new files sent by Client (not just on request)
            att = reader.GetAttribute(XML_ATT_CREATEDBYUSERID);
            if (att != null)
            {
                try
                {
                    // if from transfer file and empty, set to null
                    if (att == "")
                    {
                        CreatedByUserId = null;
                    }
                    else
                    {
                        CreatedByUserId = Int32.Parse(att, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid createdBy_user_id value (no int?): (" + att + ")");
                }
                tagsRead[XML_ATT_CREATEDBYUSERID] = true;
            }
            // The creator name is taken as written; an empty attribute leaves it empty.
            att = reader.GetAttribute(XML_ATT_CREATEDBY);
            if (att != null)
            {
                try
                {
                    if (att == "")
                    {
                        this._createdBy = string.Empty;
                    }
                    else
                    {
                        this._createdBy = att;
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid createdBy value: (" + att + ")");
                }
                tagsRead[XML_ATT_CREATEDBY] = true;
            }
            //Get updater id
            att = reader.GetAttribute(XML_ATT_UPDATERID);
            // updater_id and modifiedBy_user_id follow the same rules as the creator pair, and the
            // later modifiedBy_user_id wins.
            if (att != null)
            {
                try
                {
                    // if from transfer file and empty, set to null
                    if (att == "")
                    {
                        ModifiedByUserId = null;
                    }
                    else
                    {
                        ModifiedByUserId = Int32.Parse(att, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid updater id value (no int?): (" + att + ")");
                }
                tagsRead[XML_ATT_UPDATERID] = true;
            }
            // ### for new files sent by Client (not just on request)
            att = reader.GetAttribute(XML_ATT_MODIFIEDBYUSERID);
            if (att != null)
            {
                try
                {
                    // if from transfer file and empty, set to null
                    if (att == "")
                    {
                        ModifiedByUserId = null;
                    }
                    else
                    {
                        ModifiedByUserId = Int32.Parse(att, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid modifiedBy_user_id value (no int?): (" + att + ")");
                }
                tagsRead[XML_ATT_MODIFIEDBYUSERID] = true;
            }
            att = reader.GetAttribute(XML_ATT_MODIFIEDBY);
            if (att != null)
            {
                try
                {
                    if (att == "")
                    {
                        this._modifiedBy = string.Empty;
                    }
                    else
                    {
                        this._modifiedBy = att;
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid modifiedBy value: (" + att + ")");
                }
                tagsRead[XML_ATT_MODIFIEDBY] = true;
            }
            //Get created
            att = reader.GetAttribute(XML_ATT_CREATED);
            // Setting Created also fills Modified when no modified time is set yet. The updated
            // and modified attributes, read next, replace it, and an empty value for either sets
            // Modified back to null.
            if (att != null)
            {
                try
                {
                    if (att == "")
                    { Created = null; }
                    else
                    {
                        Created = DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid created value (no datetime): (" + att + ")");
                }
                tagsRead[XML_ATT_CREATED] = true;
            }
            //Get Updated
            att = reader.GetAttribute(XML_ATT_UPDATED);
            if (att != null)
            {
                try
                {
                    if (att == "")
                    { Modified = null; }
                    else
                    {
                        Modified = DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid updated value (no datetime): (" + att + ")");
                }
                tagsRead[XML_ATT_UPDATED] = true;
            }
            //Get modified
            att = reader.GetAttribute(XML_ATT_MODIFIED);
            // Read after updated, so modified wins when both are present.
            if (att != null)
            {
                try
                {
                    if (att == "")
                    { Modified = null; }
                    else
                    {
                        Modified = DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
                    }
                }
                catch
                {
                    throw new ArgumentException("QuestionCategory.FromXml: Invalid modified value (no datetime): (" + att + ")");
                }
                tagsRead[XML_ATT_MODIFIED] = true;
            }

            // For a self-closing root the loop is skipped and the reader stays on the root
            // element. Otherwise the loop runs until the root's end element. Nested child
            // categories end with the same tag, but they are consumed inside the Children branch
            // and never reach this test.
            bool rootIsEmpty = reader.IsEmptyElement;
            while (!rootIsEmpty && !(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                // As non-mandatory fields, read will succeed if not available:
                if (reader.Name == XML_TAG_NAME && reader.NodeType == XmlNodeType.Element)
                {
                    // we allow empty names
                    if (!reader.IsEmptyElement)
                    {
                        // Moves into the Name element so that the multilingual text reader starts
                        // on its content.
                        reader.Read();
                        // Name is set, and marked read, only for a non-empty element; an empty one
                        // takes the fallback text below under language 1031.
                        Name = Veldabex.BizObjects.Tas.Questions.PlainMultilingualText.NewFromXml(reader, options);
                    }
                    else
                    {
                        // fallback if someone imports questions with empty/missing category names, so that Name is instantiated at all
                        Name = PlainMultilingualText.New("(kein Name)", 1031);
                    }
                    tagsRead[XML_TAG_NAME] = true;
                }
                if (reader.Name == XML_TAG_INTERNALNAME && reader.NodeType == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        // An empty InternalName element leaves the current value, which is an
                        // empty string by default.
                        InternalName = reader.ReadString();
                    }
                }
                if (reader.Name == XML_TAG_DESCRIPTION && reader.NodeType == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        reader.Read();
                        Description = Veldabex.BizObjects.Tas.Questions.PlainMultilingualText.NewFromXml(reader, options);
                        tagsRead[XML_TAG_DESCRIPTION] = true;
                    }
                }
                if (reader.Name == XML_TAG_SHORTDESCRIPTION && reader.NodeType == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        reader.Read();
                        ShortDescription = Veldabex.BizObjects.Tas.Questions.PlainMultilingualText.NewFromXml(reader, options);
                        tagsRead[XML_TAG_SHORTDESCRIPTION] = true;
                    }
                }
                if (reader.Name == XML_TAG_CHILDREN && reader.NodeType == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        // Every node up to the end of Children is taken as the start of a child
                        // category, so each must be an element whose name is a type name in this
                        // namespace.
                        reader.Read();

                        while (!(reader.Name == XML_TAG_CHILDREN && reader.NodeType == XmlNodeType.EndElement))
                        {
                            //get category type from name
                            string category_type = reader.Name;
                            //convert string to type
                            Type t = Type.GetType(MethodBase.GetCurrentMethod().DeclaringType.Namespace + "." + category_type);
                            // An unknown element name stops the whole read with an exception.
                            if (t == null)
                                throw new ArgumentException("the category type " + category_type + " is not supported.");
                            object o = new object();
                            object[] args = { reader, options };

                            QuestionCategory categoryFromType = null;
                            try
                            {
                                // Calls the public static NewFromXml of the resolved type;
                                // FlattenHierarchy lets a type without its own use the one it
                                // inherits. The target object is ignored because the call is
                                // static.
                                categoryFromType = (QuestionCategory)t.InvokeMember("NewFromXml", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.FlattenHierarchy, System.Type.DefaultBinder, o, args);
                            }
                            catch (Exception e)
                            {
                                // Any failure, including a parse error deep inside the child, is
                                // rethrown as a general Exception carrying the full text of the
                                // original.
                                throw new Exception("Exception " + category_type + ": " + e.ToString());
                            }
                            // AddChild sets the child's Parent to this category.
                            AddChild(categoryFromType);
                            // The child's FromXml stops on its own end element, or on its start
                            // element if that was self-closing, so this Read steps past it to the
                            // next child or to the Children end tag.
                            reader.Read();
                        }
                        tagsRead[XML_TAG_CHILDREN] = true;
                    }
                }
                if (reader.Name == XML_TAG_REALQUESTIONIDS && reader.NodeType == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        reader.Read();
                        // Nodes other than Question elements are skipped, and a Question without
                        // an id attribute is ignored. Ids are appended as read, without the
                        // duplicate check AddQuestion does.
                        while (!(reader.Name == XML_TAG_REALQUESTIONIDS && reader.NodeType == XmlNodeType.EndElement))
                        {
                            if (reader.Name == XML_TAG_QUESTION)
                            {
                                //search for xml attribute id
                                att = reader.GetAttribute(XML_ATT_ID);
                                if (att != null)
                                {
                                    //convert att to guid
                                    try
                                    {
                                        Guid id = new Guid(att);
                                        RealQuestionIds.Add(id);
                                    }
                                    catch
                                    {
                                        throw new ArgumentException("QuestionCategory.FromXml: Invalid question GUID (" + att + ")");
                                    }
                                    // A question id also marks the id key as read, so the
                                    // missing-id check at the end passes whenever any question id
                                    // appeared.
                                    tagsRead[XML_ATT_ID] = true;
                                }
                            }
                            reader.Read();
                        }
                        tagsRead[XML_TAG_REALQUESTIONIDS] = true;
                    }
                }
                if (reader.Name == XML_TAG_POLLQUESTIONIDS && reader.NodeType == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        reader.Read();
                        // Poll ids follow the same rules as the real question ids above, but go
                        // into PollIds.
                        while (!(reader.Name == XML_TAG_POLLQUESTIONIDS && reader.NodeType == XmlNodeType.EndElement))
                        {
                            if (reader.Name == XML_TAG_QUESTION)
                            {
                                //search for xml attribute id
                                att = reader.GetAttribute(XML_ATT_ID);
                                if (att != null)
                                {
                                    //convert att to guid
                                    try
                                    {
                                        Guid id = new Guid(att);
                                        PollIds.Add(id);
                                    }
                                    catch
                                    {
                                        throw new ArgumentException("QuestionCategory.FromXml: Invalid question GUID (" + att + ")");
                                    }
                                    tagsRead[XML_ATT_ID] = true;
                                }
                            }
                            reader.Read();
                        }
                        tagsRead[XML_TAG_POLLQUESTIONIDS] = true;
                    }
                }
                // Advances one node per pass; the branches above leave the reader on their
                // element's end tag or on the element itself when it was empty.
                reader.Read();
            }//Everything that needs to be read has been read.

            // The root counts as read once the loop has ended.
            tagsRead[XML_TAG_ROOT] = true;
            // now check if all tags were valid
            foreach (string s in tagsRead.Keys)
            {
                // A missing id or Name only produces an error log entry, not an exception, and a
                // missing Name is not logged at all when options.AllowEmptyName is set.
                if (tagsRead[s] == false)
                {
                    if (s == XML_TAG_NAME && options.AllowEmptyName == true)
                    {
                        continue;
                    }
                    log.ErrorFormat("QuestionCategory.FromXml: no valid content for {0} found.", s);
                }
            }
        }
        /// <summary>
        /// Writes object to xml value.
        /// </summary>
        /// <param name="writer">XmlWriter.</param>
        /// <param name="options">SerializeOptions.</param>
        public virtual void ToXml(XmlWriter writer, SerializeOptions options)
        {
            // The root is always written as QuestionCategory; this is the element name FromXml
            // resolves to a type when the category is read back as a child.
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_ID, Id.ToString());
            writer.WriteAttributeString(XML_ATT_CREATIONID, CreationId.ToString());
            writer.WriteAttributeString(XML_ATT_MANDATORID, MandatorId.ToString());
            // Nullable ToString gives an empty string when no value is set, which FromXml reads
            // back as null. Legacy and current attribute names get the same value.
            writer.WriteAttributeString(XML_ATT_CREATORID, CreatedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_CREATEDBYUSERID, CreatedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_CREATEDBY, CreatedBy);
            // Dates are written with the same culture FromXml parses with, and an empty attribute
            // stands for no date.
            if (this.Created != null) { writer.WriteAttributeString(XML_ATT_CREATED, ((DateTime)Created).ToString(SerializeOptions.s_SerializeCulture)); }
            else { writer.WriteAttributeString(XML_ATT_CREATED, ""); }
            writer.WriteAttributeString(XML_ATT_UPDATERID, ModifiedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_MODIFIEDBYUSERID, ModifiedByUserId.ToString());
            writer.WriteAttributeString(XML_ATT_MODIFIEDBY, ModifiedBy);
            if (this.Modified != null)
            {
                writer.WriteAttributeString(XML_ATT_UPDATED, ((DateTime)Modified).ToString(SerializeOptions.s_SerializeCulture));
                writer.WriteAttributeString(XML_ATT_MODIFIED, ((DateTime)Modified).ToString(SerializeOptions.s_SerializeCulture));
            }
            else
            {
                writer.WriteAttributeString(XML_ATT_UPDATED, "");
                writer.WriteAttributeString(XML_ATT_MODIFIED, "");
            }
            // Written as the integer value of the enum, matching the int.Parse in FromXml.
            writer.WriteAttributeString(XML_ATT_SPECIALPURPOSE, ((int)SpecialPurpose).ToString(SerializeOptions.s_SerializeCulture));

            // A null or empty Name is left out, so reading this XML back logs a missing Name
            // unless the options allow empty names.
            if (Name != null && !Name.IsEmpty)
            {
                writer.WriteStartElement(XML_TAG_NAME);
                Name.ToXml(writer, options);
                writer.WriteEndElement();
            }
            // The element is left out only when InternalName is the empty string.
            if (InternalName != "")
            {
                writer.WriteStartElement(XML_TAG_INTERNALNAME);
                writer.WriteString(InternalName);
                writer.WriteEndElement();
            }
            if (Description != null && !Description.IsEmpty)
            {
                writer.WriteStartElement(XML_TAG_DESCRIPTION);
                Description.ToXml(writer, options);
                writer.WriteEndElement();
            }
            if (ShortDescription != null && !ShortDescription.IsEmpty)
            {
                writer.WriteStartElement(XML_TAG_SHORTDESCRIPTION);
                ShortDescription.ToXml(writer, options);
                writer.WriteEndElement();
            }

            // Each child writes itself through its own virtual ToXml, so the whole subtree is
            // nested inside Children.
            if (Children.Count > 0)
            {
                writer.WriteStartElement(XML_TAG_CHILDREN);
                foreach (QuestionCategory qc in Children)
                {
                    qc.ToXml(writer, options);
                }
                writer.WriteEndElement();
            }
            // Real questions and polls go into separate containers so that FromXml can refill
            // RealQuestionIds and PollIds apart.
            if (RealQuestionIds.Count > 0)
            {
                writer.WriteStartElement(XML_TAG_REALQUESTIONIDS);
                foreach (Guid id in RealQuestionIds)
                {
                    writer.WriteStartElement(XML_TAG_QUESTION);
                    writer.WriteAttributeString(XML_ATT_QUESTIONID, id.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            if (PollIds.Count > 0)
            {
                writer.WriteStartElement(XML_TAG_POLLQUESTIONIDS);
                foreach (Guid id in PollIds)
                {
                    writer.WriteStartElement(XML_TAG_QUESTION);
                    writer.WriteAttributeString(XML_ATT_QUESTIONID, id.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }



        #endregion

        #region ICloneable Members
        /// <summary>
        /// Clones this class without questions (only categories).
        /// </summary>
        /// <returns>ICloneable.</returns>
        public virtual object Clone()
        {
            // Copies only the category tree: with no data layer the copy constructor skips
            // question ids and name prefixes, and every node gets a new Id.
            return new QuestionCategory(this, null, null);
        }

        /// <summary>
        /// Clones this class and includes the questions in the dl's.
        /// </summary>
        /// <param name="dl">DataLayer which contains questions.</param>
        /// <param name="namePrefix"></param>
        /// <returns></returns>
        public virtual object CloneWithQuestions(DataLayer dl, string namePrefix)
        {
            // Copies the category tree and, through dl, clones and saves each referenced question;
            // a non-empty namePrefix is put in front of every category and question name in every
            // language.
            return new QuestionCategory(this, dl, namePrefix);
        }

        #endregion
    }
}
