/*
 * Models a tree of exam question pools. Each pool holds question ids tagged with an
 * AssignmentMode, difficulty data and percentages, user-chosen minimum and maximum question
 * counts, and child pools that point back through Parent. Min and Max clamp the user values to
 * bounds computed recursively from the mandatory and optional counts of the pool and its children.
 * GetMaxMinValue and GetMinMaxValue narrow those bounds further using the nearest ancestor that
 * has a user value. AddQuestionId raises user bounds up the parent chain when a new direct
 * question no longer fits, and SelectQuestions turns the percentages into a difficulty weighting
 * for QuestionSelector. FromXml, ToXml and Clone rebuild or copy a whole subtree.
 */
#region System

using System;
using System.Collections.Generic;
using System.Xml;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using System.Linq;

#endregion

namespace Veldabex.BizObjects.Tas.Tests
{
	/// <summary>
	/// Deines the possible question pool structure for the TestPartExamination.
	/// Be comment carefullly on any modiifications, because this is also used int 
	/// the DrasaNix Designer (VAPP)
	/// </summary>
	[Serializable]
	public class QuestionPool : IXmlSerializable, ICloneable
	{

		#region public properties

        /// <summary>
        /// Every instance gets a fresh Guid here, including instances built by the copy
        /// constructor, so a clone never shares its source's Id unless FromXml or the setter
        /// overwrites it.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        public Guid Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// GetQuestionCategoryIds reads this flag when asked for assigned pools only, and the XML
        /// round trip preserves it.
        /// </summary>
        private bool _assigned = false;
        public bool Assigned
        {
            get
            {
                return _assigned;
            }
            set
            {
                _assigned = value;
            }
        }

        /// <summary>
        /// When set, GetMinMinValue, GetMaxMaxValue, GetMaxMinValue and GetMinMaxValue all return
        /// 0, so a locked pool adds nothing to its parent's computed bounds.
        /// </summary>
        private bool _locked = false;
        public bool Locked
        {
            get
            {
                return _locked;
            }
            set
            {
                _locked = value;
            }
        }

        
        /// <summary>
        /// Returns the backing list itself, so callers that change it change what every mode-based
        /// view and the XML output see. Ids in this list with no entry in QuestionAssigmentModes
        /// are skipped by GetQuestionIdsByMode.
        /// </summary>
        public List<Guid> LocalQuestionIds
		{
            get
            {
                return _questionIds;
            }
            set
            {
                _questionIds = value;
            }
		}
        private Guid _questionCategoryId = Guid.Empty;


        private List<Guid> _questionIds = new List<Guid>();

        /// <summary>
        /// Maps each question id to how it is assigned. The mode lists below are built by filtering
        /// LocalQuestionIds through this dictionary.
        /// </summary>
        public Dictionary<Guid, AssignmentMode> QuestionAssigmentModes
        {
            get
            {
                return _questionAssignmentModes;
            }
            set
            {
                _questionAssignmentModes = value;
            }
        }

        private Dictionary<Guid, AssignmentMode> _questionAssignmentModes = new Dictionary<Guid, AssignmentMode>();


		/// <summary>
		/// Requested lower bound, or null when no request is set. Min raises it to GetMinMinValue
		/// when it is lower, and GetMaxMinValue treats the nearest ancestor with a non-null value
		/// as the constraint.
		/// </summary>
		private int? _userMin = null;
		public int? UserMin
		{
			get
			{
				return 
					_userMin;
			}
			set // set by exam code
			{
				_userMin = value;
			}
		}

		/// <summary>
		/// Requested upper bound, or null when no request is set. Max lowers it to GetMaxMaxValue
		/// when it is higher, and GetMinMaxValue and AddQuestionId both look for ancestors where
		/// this is non-null.
		/// </summary>
		private int? _userMax = null;
		public int? UserMax
		{
			get
			{
				return _userMax;
			}
			set // set by exam code
			{
				_userMax = value;
			}
		}



		/// <summary>
		/// Percentage of easy questions.
		/// </summary>
		private int? _percentageEasy = null; 
		/// <summary>
		/// Null means the share of easy questions is not given; SelectQuestions then gives this
		/// difficulty part of whatever the set percentages leave over.
		/// </summary>
		public int? PercentageEasy
		{
			get
			{
				return _percentageEasy;
			}
			set
			{
				_percentageEasy = value;
			}
		}
	
		/// <summary>
		/// Percentage of middle questions.
		/// </summary>
		private int? _percentageMiddle = null; 
		public int? PercentageMiddle
		{
			get
			{
				return _percentageMiddle;
			}
			set
			{
				_percentageMiddle = value;
			}
		}

		/// <summary>
		/// Percentage of hard questions.
		/// </summary>
		private int? _percentageHard = null; 
		public int? PercentageHard
		{
			get
			{
				return _percentageHard;
			}
			set
			{
				_percentageHard = value;
			}
		}

		/// <summary>
		/// Guid.Empty means the pool has no category. GetQuestionCategoryIds skips such pools, and
		/// FindQuestionPoolForQuestionCategory matches on this value.
		/// </summary>
		public Guid QuestionCategoryId
		{
			get
			{
				return _questionCategoryId;
			}
			set
			{
				_questionCategoryId = value;
			}
		}

		/// <summary>
		/// Each of these four views builds a new list on every access, in LocalQuestionIds order,
		/// so repeated use inside loops re-filters the whole list each time.
		/// </summary>
		public List<Guid> MandatoryQuestionIds
		{
		    get { return GetQuestionIdsByMode(AssignmentMode.Directly); }
		}

		public List<Guid> OptionalQuestionIds
        {
            get { return GetQuestionIdsByMode(AssignmentMode.Randomly); }
        }

		public List<Guid> LockedQuestionIds
         {
            get { return GetQuestionIdsByMode(AssignmentMode.Locked); }
        }

        public List<Guid> DeletedQuestionIds
        {
            get { return GetQuestionIdsByMode(AssignmentMode.Deleted); }
        }


        /// <summary>
        /// Child pools. Use AddChildPool or AddChildPoolAt rather than adding to this list
        /// directly, because only those methods set the child's Parent, which Root and the
        /// GetMaxMinValue and GetMinMaxValue walks depend on.
        /// </summary>
        private List<QuestionPool> _questionPools = new List<QuestionPool>();
        public List<QuestionPool> QuestionPools
        {
            get
            {
                return _questionPools;
            }
            set
            {
                _questionPools = value;
            }
        }

        /// <summary>
        /// Back-reference set by AddChildPoolAt. It stays null on a root pool, and on a freshly
        /// cloned pool until that clone is added somewhere.
        /// </summary>
        private QuestionPool _parent = null;
        public QuestionPool Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }

        /// <summary>
        /// Returns the root question pool in the hierachy of sub question pools
        /// </summary>
        public QuestionPool Root
        {
            get
            {
                // Follows Parent links upward until reaching a pool with no parent, which may be
                // this pool itself.
                QuestionPool tmp = this;
                while (tmp.Parent != null)
                {
                    tmp = tmp.Parent;
                }
                return tmp;
            }
        }



		/// <summary>
		/// Contains the mapping QuestioGuid -> Questiondifficulty. Could be null for test
		/// created with older software versions.
		/// </summary>
		private Dictionary<Guid,Question.QuestionDifficulty> _difficulty = new Dictionary<Guid, Question.QuestionDifficulty>();

		/// <summary>
		/// Read-only reference to the live dictionary, so entries are added through it. ToXml and
		/// FromXml do not write or read this data, but the copy constructor and
		/// MapQuestionIdsToDbIds do carry it over.
		/// </summary>
		public Dictionary<Guid,Question.QuestionDifficulty> Difficulty
		{
			get
			{
				return _difficulty;
			}
		}
		#endregion


		/// <summary>
		/// returns a map difficulty -> number for optional questions, considering a list of already selected questions
		/// </summary>
        /// <param name="alreadySelectedQuestions"></param>
		/// <returns></returns>
		public Dictionary<Question.QuestionDifficulty,int> GetDifficultyDistribution(List<Guid> alreadySelectedQuestions)
        {
			
			// All three difficulties start at 0 so that the returned map always has every key, and
			// so the child merge below can add with += without a missing-key error.
			Dictionary<Question.QuestionDifficulty,int> difficultyDistribution = new Dictionary<Question.QuestionDifficulty, int>();
			difficultyDistribution[Question.QuestionDifficulty.Easy] = 0;
			difficultyDistribution[Question.QuestionDifficulty.Middle] = 0;
			difficultyDistribution[Question.QuestionDifficulty.Hard] = 0;
			
			
			// Counts only optional (Randomly assigned) questions that are not already selected and
			// have a known difficulty. For example, with three optional ids of which one is
			// selected and one has no difficulty entry, exactly one is counted.
			foreach(Guid question_id in this.OptionalQuestionIds)
			{
                if (!alreadySelectedQuestions.Contains(question_id))
                {
                    if (Difficulty.ContainsKey(question_id))
                    {
                        difficultyDistribution[Difficulty[question_id]]++;
                    }
                }
					
			}

			// Child counts are merged in recursively, so the result covers the whole subtree below
			// this pool.
			foreach(QuestionPool child in this.QuestionPools)
            {
				
				Dictionary<Question.QuestionDifficulty,int> childDistribution = child.GetDifficultyDistribution(alreadySelectedQuestions);

				foreach(Question.QuestionDifficulty difficulty in childDistribution.Keys)
                {
					difficultyDistribution[difficulty] += childDistribution[difficulty];
				}
			
			}
			return difficultyDistribution;

		}

		/// <summary>
		/// Effective upper bound: UserMax capped at GetMaxMaxValue. For example, UserMax 10 with 6
		/// available questions gives 6, and a null UserMax gives 6 as well.
		/// </summary>
		public int Max
		{
			get
			{
				if (UserMax != null)
                {
					if (UserMax.Value > GetMaxMaxValue())
                    {
						return GetMaxMaxValue();
					}
					else
                    {
						return UserMax.Value;
					}
					
				}
				else
                {
					return GetMaxMaxValue();
				}
				
			}
		}

		/// <summary>
		/// Effective lower bound: UserMin raised to GetMinMinValue. For example, UserMin 1 with 3
		/// mandatory questions gives 3.
		/// </summary>
		public int Min
		{
			get
			{
				if (UserMin != null)
				{
					if (UserMin.Value < GetMinMinValue())
					{
						return GetMinMinValue();
					}
					else
					{
						return UserMin.Value;
					}

				}
				else
				{
					return GetMinMinValue();
				}
			}
		}
        /// <summary>
        /// Smallest count the pool can ever have: its own mandatory questions plus each child's
        /// effective Min. Children count through Min, so a child's own UserMin can push this value
        /// up.
        /// </summary>
        public int GetMinMinValue()
        {
            if (Locked)
            {
                return 0;
            }

            int fixedQuestionNumbers = MandatoryQuestionIds.Count;
            foreach (QuestionPool pool in QuestionPools)
            {
                fixedQuestionNumbers += pool.Min;
            }

            return fixedQuestionNumbers;
        }

        /// <summary>
        /// Largest count the pool can supply: its mandatory and optional questions plus each
        /// child's effective Max. Locked and Deleted questions are not counted.
        /// </summary>
        public int GetMaxMaxValue()
        {
            if (Locked)
            {
                return 0;
            }
            
            int maximumQuestionNumber = MandatoryQuestionIds.Count + OptionalQuestionIds.Count;
            foreach (QuestionPool pool in QuestionPools)
            {
                maximumQuestionNumber += pool.Max;
            }

            return maximumQuestionNumber;
        }


        /// <summary>
        /// Upper limit for this pool's minimum, given the nearest ancestor that has a UserMin.
        /// Without such an ancestor the answer is simply Max.
        /// </summary>
        public int GetMaxMinValue()
        {
            if (Locked)
            {
                return 0;
            }
            
            if (Parent == null)
            {
                return Max;
            }
          
            List<QuestionPool> parentsToCheck = new List<QuestionPool>();
           
            QuestionPool myParent = Parent;
            
            // Collects the ancestors between this pool and the first one with a UserMin. If none
            // has one, the walk runs off the root and Max is returned below.
            while (myParent != null && myParent.UserMin == null)
            {
                parentsToCheck.Add(myParent);
                myParent = myParent.Parent;
            }

            if (myParent == null)
            {
                return Max;
            }
            else
            {
                parentsToCheck.Add(myParent);
            }

            // After reversing, the constraining ancestor is at index 0, so its UserMin is the
            // starting budget.
            parentsToCheck.Reverse();
          
            // Example: a root with UserMin 10 has children A (this pool) and B with Min 3. The
            // chain is just the root, so the budget is 10 - 3 = 7. The result is 7 if A.Max is at
            // least 7, otherwise A.Max.
            int difference =  (int)parentsToCheck[0].UserMin;

            foreach (QuestionPool pool in parentsToCheck)
            {
                foreach (QuestionPool subpool in pool.QuestionPools)
                {
                    // This pool is skipped by reference, because the result is the share left over
                    // for it.
                    if (!ReferenceEquals(subpool, this))
                    {
                       if (!parentsToCheck.Contains(subpool))
                       {
                            //lower level pools only need to reach their minimum
                            difference -= subpool.Min;
                       }
                        else
                       {
                            //same level pools need their number of fixed pools (mandatory)
                            difference -= subpool.MandatoryQuestionIds.Count;
                       }
                    }
                }
            }
          
            if (difference < Max)
            {
                return difference;
            }
            else
            {
                return Max;
            }
        }
        /// <summary>
        /// Mirror of GetMaxMinValue for the maximum: the least value this pool's maximum must
        /// reach, given the nearest ancestor that has a UserMax. Without such an ancestor the
        /// answer is Min.
        /// </summary>
        public int GetMinMaxValue()
        {
            if (Locked)
            {
                return 0;
            }

            if (Parent == null)
            {
                return Min;
            }
            
            List<QuestionPool> parentsToCheck = new List<QuestionPool>();
            QuestionPool myParent = Parent;
            while (myParent != null && myParent.UserMax == null)
            {
                parentsToCheck.Add(myParent);
                myParent = myParent.Parent;
            }

            if (myParent == null)
            {
                return Min;
            }
            else
            {
                parentsToCheck.Add(myParent);
            }

            parentsToCheck.Reverse();

            // Starts from the constraining ancestor's UserMax and subtracts what the other pools
            // can take at most. Example: a root with UserMax 10 and a sibling B with Max 4 leaves
            // 6 for this pool. The method returns 6 if this pool's Min is at most 6, otherwise
            // Min.
            int difference = (int)parentsToCheck[0].UserMax;

            foreach (QuestionPool pool in parentsToCheck)
            {
                foreach (QuestionPool subpool in pool.QuestionPools)
                {
                    if (!ReferenceEquals(subpool, this))
                    {
                        if (!parentsToCheck.Contains(subpool))
                        {
                            //lower level pools don't use up more than their 
                            //maximum possible value from their point of view
                            difference -= subpool.Max;
                        }
                        else
                        {
                            //same level pools take up at most their optional 
                            //questions and the mandatory ones
                            difference -= subpool.OptionalQuestionIds.Count + subpool.MandatoryQuestionIds.Count;
                        }
                    }
                }
            }

            if (difference < Min)
            {
                return Min;
            }
            else
            {
                return difference;
            }
        }



        /// <summary>
        /// Returns the questionpool with the given id or null
        /// </summary>
        /// <param name="questionPoolId"></param>
        /// <returns></returns>
        public QuestionPool GetQuestionPoolFromMemoryById(Guid questionPoolId)
        {
            // Depth-first, pre-order search that returns the first pool whose Id matches. It
            // behaves the same as FindQuestionPoolById below.
            if (this.Id == questionPoolId)
            {
                return this;
            }

            foreach(QuestionPool pool in this.QuestionPools)
            {
                QuestionPool result = pool.GetQuestionPoolFromMemoryById(questionPoolId);
                if (result != null)
                {
                    return result;
                }
            }


            return null;
        }

        #region ctors
        /// <summary>
        /// Creates a default, not assigned question pool structure. Should be used by the designer
        /// only
        /// </summary>
        /// <returns></returns>
        private QuestionPool()
        {
        }

        /// <summary>
        /// The parameterless constructor is private, so this method and NewFromXml are the outside
        /// ways to create a pool.
        /// </summary>
        public static QuestionPool New()
        {
            return new QuestionPool();
        }
        /// <summary>
        /// Creates a question pool with a given number of mandatory and optional questions
        /// for test purposes (setting number of minimum and maximum questions)
        /// </summary>
        /// <param name="mandatory"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public static QuestionPool New(int mandatory, int optional)
        {
            // Each generated question gets a fresh random Guid. Going through AddQuestionId means
            // the mandatory ones also run its bound adjustment, which does nothing here because a
            // new pool has no UserMax.
            QuestionPool pool = New();
            for (int i = 0; i < mandatory; i++)
            {
                pool.AddQuestionId(Guid.NewGuid(), AssignmentMode.Directly);
            }

            for (int i = 0; i < optional; i++)
            {
                pool.AddQuestionId(Guid.NewGuid(), AssignmentMode.Randomly);
            }

            return pool;
        }

        /// <summary>
        /// copy ctor
        /// </summary>
        protected QuestionPool(QuestionPool that)
        {
			// Copies values, the id list and both dictionaries into new collections, so later
			// edits to either pool's collections do not affect the other. Id and Parent are not
			// copied.
			PercentageEasy = that.PercentageEasy;
			PercentageMiddle = that.PercentageMiddle;
			PercentageHard = that.PercentageHard;
			QuestionCategoryId = that.QuestionCategoryId;
            Locked = that.Locked;
            Assigned = that.Assigned;

            _questionIds = new List<Guid>(that._questionIds);
			_difficulty = new Dictionary<Guid, Question.QuestionDifficulty>(that._difficulty);
			QuestionAssigmentModes = new Dictionary<Guid, AssignmentMode>(that.QuestionAssigmentModes);
			UserMax = that.UserMax;
			UserMin = that.UserMin;


            // Children are cloned recursively and attached through AddChildPool, which makes each
            // cloned child's Parent this new pool rather than the source pool.
            foreach (QuestionPool pool in that.QuestionPools)
            {
                AddChildPool(pool.Clone() as QuestionPool);
            }

        }
        #endregion


		public static QuestionPool NewFromXml(XmlReader reader, SerializeOptions options)
		{
            // Builds an empty pool and fills it from the element the reader is positioned on,
            // recursing into child pools.
            QuestionPool result = new QuestionPool();
            result.FromXml(reader, options);
            return result;
		}


        /// <summary>
        /// Returns a list of questionIds for which the assigment mode matches mode
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public List<Guid> GetQuestionIdsByMode(AssignmentMode mode)
        {

            // Searches this pool only; use the two-argument overload to include child pools.
            return GetQuestionIdsByMode(mode, false);
        }


        /// <summary>
        /// Returns a list of the question category ids of this pool and its child pools
        /// </summary>
        /// <param name="onlyAssigned">only considers assigned pools</param>
        /// <returns></returns>
        public List<Guid> GetQuestionCategoryIds(bool onlyAssigned)
        {
            // Walks the whole subtree. A pool that is not assigned contributes nothing itself when
            // onlyAssigned is true, but its children are still visited. Duplicate category ids are
            // kept.
            List<Guid> questioncategory_ids = new List<Guid>();

            if (!onlyAssigned || Assigned)
            {
                if (QuestionCategoryId != Guid.Empty)
                {
                    questioncategory_ids.Add(QuestionCategoryId);
                }
            }
            foreach (QuestionPool child in this.QuestionPools)
            {
                questioncategory_ids.AddRange(child.GetQuestionCategoryIds(onlyAssigned));
            }

            return questioncategory_ids;
        }
        /// <summary>
        /// Returns a list of questionIds for which the assigment mode matches mode
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="recursive">iterates over child pool's question ids</param>
        /// <returns></returns>
        public List<Guid> GetQuestionIdsByMode(AssignmentMode mode, bool recursive)
        {
            // Ids without an entry in QuestionAssigmentModes are left out. The result keeps
            // LocalQuestionIds order, and with recursive set it appends the children's ids
            // depth-first.
            List<Guid> question_ids = new List<Guid>();

            foreach (Guid questionId in _questionIds)
			{
                if (QuestionAssigmentModes.ContainsKey(questionId))
                {
                    if (QuestionAssigmentModes[questionId] == mode)
                    {
                        question_ids.Add(questionId);
                    }
                }
            }

            if (recursive)
            {
                foreach (QuestionPool child in QuestionPools)
                {
                    question_ids.AddRange(child.GetQuestionIdsByMode(mode, recursive));
                }
            }
            return question_ids;
        }

        /// <summary>
        /// Adds a new question id with a assignment mode
        /// </summary>
        /// <param name="questionId"></param>
        /// <param name="mode"></param>
        public void AddQuestionId(Guid questionId, AssignmentMode mode)
        {
            //we must check if min and max must be changed: if we try to add a new question with direct assignment and everythng is locked down,
            //then min and max must be changed (inlcuded in all parents)
			if (mode == AssignmentMode.Directly)
            {
			    // The adjustment runs only when the id is new or changes to Directly. The ||
			    // short-circuits, so the dictionary lookup happens only for ids already in the
			    // list, and it expects such ids to have a mode entry.
			    if (!_questionIds.Contains(questionId) || QuestionAssigmentModes[questionId] != mode)
                {

				
                    QuestionPool currentPool = this;
                    List<QuestionPool> parentsToChange = new List<QuestionPool>();

                    // Walks from this pool toward the root. Pools without a UserMax are passed
                    // through. The walk stops at the first pool with a UserMax whose mandatory
                    // minimum is still below that UserMax, because that pool has room for one more
                    // direct question.
                    while (currentPool != null)
                    {
                        if (currentPool.UserMax != null)
                        {
                            // A pool whose minimum already reaches its UserMax cannot take another
                            // direct question, so it is marked for a raise. If its minimum already
                            // exceeds UserMax, both user bounds are first pulled up to that
                            // minimum.
                            if (currentPool.GetMinMinValue() >= currentPool.UserMax)
                            {
                                parentsToChange.Add(currentPool);
                                if (currentPool.GetMinMinValue() > currentPool.UserMax)
                                {
                                    currentPool.UserMax = currentPool.GetMinMinValue();
                                    currentPool.UserMin = currentPool.UserMax;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        currentPool = currentPool.Parent;
                    }

                    if (parentsToChange.Count > 0)
                    {
                        // Raises each marked pool's user bounds by one, from the topmost pool
                        // down. Example: a pool with UserMax 3 and three mandatory questions
                        // becomes UserMax 4. A null UserMin stays null, because nullable int
                        // addition yields null.
                        for (int i = parentsToChange.Count -1; i >=0; i--)
                        {
                            parentsToChange[i].UserMax = parentsToChange[i].UserMax + 1;
                            parentsToChange[i].UserMin = parentsToChange[i].UserMin + 1;
                        }
                    }
                }
            }
            // A duplicate id is not added twice. The mode is always overwritten, so calling this
            // again with a different mode moves the question between the mode lists.
            if (!_questionIds.Contains(questionId))
            {
                _questionIds.Add(questionId);
            }

            QuestionAssigmentModes[questionId] = mode;
	
        }
		
        #region find and select questions

        /// <summary>
        /// Randomly selects number questions from the poll considering
        /// excluded questions and the session mode
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public List<Guid> SelectQuestions(int number, TestSession.TestSessionMode mode, List<Guid> excludedQuestions, DataLayer dl, Guid mandator_id, Test.MixQuestionsMode mixQuestionOrder)
        {
            // Weights start at 0 for every difficulty. If no percentage is set at all, these zeros
            // are what QuestionSelector receives.
            Dictionary<Question.QuestionDifficulty,int> difficultyMapping = new Dictionary<Question.QuestionDifficulty, int>();
            difficultyMapping.Add(Question.QuestionDifficulty.Easy, 0);
            difficultyMapping.Add(Question.QuestionDifficulty.Middle, 0);
            difficultyMapping.Add(Question.QuestionDifficulty.Hard, 0);

            if (!(this.PercentageEasy == null && this.PercentageMiddle == null && this.PercentageHard == null))
            {

                List<Question.QuestionDifficulty> undefinedIndifficulty = new List<Question.QuestionDifficulty>();

                // toDivide is the part of 100 that the given percentages leave over. A total above
                // 100 is clamped to 0, so nothing extra is handed out.
                int toDivide = 100;
                if (this.PercentageEasy != null)
                {
                    difficultyMapping[Question.QuestionDifficulty.Easy] = (int)this.PercentageEasy;
                    toDivide -= (int)this.PercentageEasy;

                }
                else
                {
                    undefinedIndifficulty.Add(Question.QuestionDifficulty.Easy);
                }

                if (this.PercentageMiddle != null)
                {
                    difficultyMapping[Question.QuestionDifficulty.Middle] = (int)this.PercentageMiddle;
                    toDivide -= (int)this.PercentageMiddle;

                }
                else
                {
                    undefinedIndifficulty.Add(Question.QuestionDifficulty.Middle);
                }

                if (this.PercentageHard != null)
                {
                    difficultyMapping[Question.QuestionDifficulty.Hard] = (int)this.PercentageHard;
                    toDivide -= (int)this.PercentageHard;

                }
                else
                {
                    undefinedIndifficulty.Add(Question.QuestionDifficulty.Hard);
                }

                if (toDivide < 0)
                {
                    toDivide = 0;
                }

                // When all three percentages are given, any remainder is spread over all three
                // difficulties instead of over none.
                if (undefinedIndifficulty.Count == 0)
                {
                    undefinedIndifficulty.Add(Question.QuestionDifficulty.Easy);
                    undefinedIndifficulty.Add(Question.QuestionDifficulty.Middle);
                    undefinedIndifficulty.Add(Question.QuestionDifficulty.Hard);
                }


                // Hands out the remainder one point at a time, round-robin. Example: Easy 50 with
                // the others null gives Middle 25 and Hard 25. Example: 30, 30 and 30 leaves 10,
                // which gives Easy 34, Middle 33 and Hard 33.
                for (int i = 0; i < toDivide; i++)
                {
                    difficultyMapping[undefinedIndifficulty[i % undefinedIndifficulty.Count]]++;
                }
            }
			// Selection itself, including how many questions and which excluded ids are honoured,
			// is done by QuestionSelector. This method only prepares the difficulty weights.
			return QuestionSelector.New(mode,this,dl,mandator_id,mixQuestionOrder).SelectQuestions(number, difficultyMapping, excludedQuestions);
        }



     #endregion
	
 




		public override string ToString()
        {
            return ToString(0);
        }
        
        /// <summary>
        /// Indents two spaces per tree level and prints each pool's bounds as smallest &lt;
        /// effective &lt; largest for both the minimum and the maximum, then recurses into child
        /// pools, giving a text view of the bound calculations.
        /// </summary>
        private string ToString(int intend)
        {
            
            string result = "";
            for (int i = 0; i < intend; i++)
            {
                result += "  ";
            }
            result += "[MIN: " + this.GetMinMinValue().ToString() + "<" + this.Min.ToString() + "<" + this.GetMaxMinValue().ToString() + " | MAX " + this.GetMinMaxValue().ToString() + "<" + this.Max.ToString() + "<" + this.GetMaxMaxValue().ToString() + "]\r\n"; 

            foreach (QuestionPool subpool in this.QuestionPools)
            {
                result += subpool.ToString(intend + 1);
            }
            return result;
        } 

		public void AddChildPool(QuestionPool child)
        {
            // An index of -1 falls into the append branch of AddChildPoolAt.
            AddChildPoolAt(child, -1);
        }


        /// <summary>
        /// Adds child pool and sets pools own parent
        /// </summary>
        /// <param name="child">the child pool to add to the current pool</param>
        /// <param name="index">the index where to add the new pool, if -1, then add last</param>
        public void AddChildPoolAt(QuestionPool child, Int32 index)
        {
            // The child's user bounds are held aside and cleared while it is inserted, then
            // applied again once Parent is set, so the setters run with the child already inside
            // the tree.
            int? userMin = child.UserMin;
            int? userMax = child.UserMax;

            child.UserMin = null;
            child.UserMax = null;

            // Any negative or too-large index appends the child at the end instead of throwing.
            if (index < 0 || index >= QuestionPools.Count)
            {
                QuestionPools.Add(child);
            }
            else
            {
                QuestionPools.Insert(index, child);
            }

            child.Parent = this;


            // If restoring the bounds throws, the child is taken out of the list again and the
            // exception is not rethrown.
            try
            {
                child.UserMin = userMin;
                child.UserMax = userMax;
            }
            catch
            {
                QuestionPools.Remove(child);
            }

        }


        public bool ContainsQuestionId(Guid questionId, bool searchRecursive)
        {
            // Only ids whose mode is one of the four known modes are found. An id in
            // LocalQuestionIds with no mode entry counts as absent.
            if (this.OptionalQuestionIds.Contains(questionId) || this.MandatoryQuestionIds.Contains(questionId)  || this.LockedQuestionIds.Contains(questionId) || this.DeletedQuestionIds.Contains(questionId))
            {
                return true;
            }


            if (searchRecursive)
            {
                foreach (QuestionPool childPool in this.QuestionPools)
                {
                    if (childPool.ContainsQuestionId(questionId, searchRecursive))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

		/// <summary>
		/// Returns the first pool in pre-order whose own ids, in any of the four modes, include the
		/// given id, or null if none does.
		/// </summary>
		public QuestionPool FindQuestionPoolContainingQuestionId(Guid question_id)
        {
            if (this.OptionalQuestionIds.Contains(question_id) || this.MandatoryQuestionIds.Contains(question_id) || this.LockedQuestionIds.Contains(question_id) || this.DeletedQuestionIds.Contains(question_id))
            {
                return this;
            }

            foreach (QuestionPool childPool in this.QuestionPools)
            {
                QuestionPool result = childPool.FindQuestionPoolContainingQuestionId(question_id);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }


        public QuestionPool FindQuestionPoolById(Guid poolId)
        {
            if (this.Id == poolId)
            {
                return this;
            }

            foreach (QuestionPool childPool in this.QuestionPools)
            {
                QuestionPool result = childPool.FindQuestionPoolById(poolId);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order search that returns the first match. Pools without a category carry
        /// Guid.Empty, so searching for Guid.Empty matches the first such pool.
        /// </summary>
        public QuestionPool FindQuestionPoolForQuestionCategory(Guid category_id)
        {
            if (this.QuestionCategoryId == category_id)
            {
                return this;
            }

            foreach (QuestionPool childPool in this.QuestionPools)
            {
                QuestionPool result = childPool.FindQuestionPoolForQuestionCategory(category_id);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
        /// <summary>
        /// Rewrites question ids through a mapping. Ids mapped to themselves are kept. Ids mapped
        /// to a different id are replaced, carrying their mode and difficulty to the new id. Ids
        /// not in the mapping are removed along with their mode and difficulty.
        /// </summary>
        public List<string> MapQuestionIdsToDbIds(Dictionary<Guid, Guid> mappingQuestionIds)
        {
            List<string> log = new List<string>();
            
            //question ids
			for(int i = this._questionIds.Count -1; i>=0;i--)
			{
			    Guid questionId = this._questionIds[i];
                

				if (mappingQuestionIds.ContainsKey(questionId) && questionId != mappingQuestionIds[questionId])
				{
					// change
				    this._questionIds.Add(mappingQuestionIds[questionId]);
				
				    if (this.QuestionAssigmentModes.ContainsKey(questionId))
				    {
					    // Dictionary.Add throws if the new id already has an entry, so the mapping
					    // targets must not already be present in this pool.
					    this.QuestionAssigmentModes.Add(mappingQuestionIds[questionId],this.QuestionAssigmentModes[questionId]);
				    }
				    if (this.Difficulty.ContainsKey(questionId))
				    {
					    this.Difficulty.Add(mappingQuestionIds[questionId],this.Difficulty[questionId]);
				    }
				
				    
				}

				// This condition holds for remapped ids as well as unmapped ones, so the old id is
				// dropped in both cases and the log gets an entry for each.
				if (!mappingQuestionIds.ContainsKey(questionId) || questionId != mappingQuestionIds[questionId])
				{
					// delete
					this._questionIds.Remove(questionId);

					if (this.QuestionAssigmentModes.ContainsKey(questionId))
					{
						this.QuestionAssigmentModes.Remove(questionId);
					}
					if (this.Difficulty.ContainsKey(questionId))
					{
						this.Difficulty.Remove(questionId);
					}

					log.Add("Missing question id="+questionId);
				}
			}

          
            return log;
        }


		#region Xml Serialization

		public void FromXml(XmlReader reader, SerializeOptions options)
		{
		
			// A key is recorded only when its attribute or section is actually read, so all
			// attributes and both child sections are optional. Missing ones keep the constructor
			// defaults.
			Dictionary<string,bool> contentFound = new Dictionary<string, bool>();
			contentFound[XML_TAG_ROOT] = false;

			// read root tag
			reader.MoveToContent();

			// The reader must sit on the opening QuestionPool element. The attributes below are
			// read from that element before the loop moves on.
			if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
			{
				throw new ArgumentException("QuestionPool.FromXml: Couldn't find root tag (" + XML_TAG_ROOT +
				                            " required, read " + reader.Name + ",  NodeType:" + reader.NodeType);
			}

			string val = reader.GetAttribute(XML_ATT_QUESTIONCATEGORYID);
			if (val != null)
			{
				try
				{
					this.QuestionCategoryId = new Guid(val);
				}
				catch
				{
					throw new ArgumentException("QuestionPool.FromXml: Invalid QuestionCategoryId (" + val + ")");
				}
				contentFound[XML_ATT_QUESTIONCATEGORYID] = true;
			}

            

			val = reader.GetAttribute(XML_ATT_ID);
			if (val != null)
			{
				try
				{
				    this.Id = new Guid(val);
				}
				catch
				{
					throw new ArgumentException("QuestionPool.FromXml: Invalid id (" + val + ")");
				}
			    contentFound[XML_ATT_ID] = true;
			}


            val = reader.GetAttribute(XML_ATT_LOCKED);
            if (val != null)
            {
                try
                {
                    this.Locked = Boolean.Parse(val);
                }
                catch
                {
                    throw new ArgumentException("QuestionPool.FromXml: Invalid locked value (" + val + ")");
                }
                contentFound[XML_ATT_LOCKED] = true;
            }

            val = reader.GetAttribute(XML_ATT_ASSIGNED);
            if (val != null)
            {
                try
                {
                    this.Assigned = Boolean.Parse(val);
                }
                catch
                {
                    throw new ArgumentException("QuestionPool.FromXml: Invalid MandatoryQuestionsOnly value (" + val + ")");
                }
                contentFound[XML_ATT_ASSIGNED] = true;
            }

            

            

			val = reader.GetAttribute(XML_ATT_PERCENTAGEEASY);
			if (val != null)
			{
				try
				{
					// An empty attribute is what ToXml writes for a null percentage, so it is read
					// back as null. Values are parsed as 16-bit integers, so numbers outside that
					// range are rejected.
					if (val == "")
					{
						this.PercentageEasy = null;
					}
					else
					{
						this.PercentageEasy = Int16.Parse(val, SerializeOptions.s_SerializeCulture);

					}
				}
				catch
				{
					throw new ArgumentException("QuestionPool.FromXml: Invalid percentageeasy value (no int?): (" + val + ")");
				}
				contentFound[XML_ATT_PERCENTAGEEASY] = true;
			}

			val = reader.GetAttribute(XML_ATT_PERCENTAGEMIDDLE);
			if (val != null)
			{
                try
                {
                    if (val == "")
                    {
                        this.PercentageMiddle = null;
                    }
                    else
                    {
                        this.PercentageMiddle = Int16.Parse(val, SerializeOptions.s_SerializeCulture);
                    }
                }
				catch
				{
					throw new ArgumentException("QuestionPool.FromXml: Invalid percentagemiddle value (no int?): (" + val + ")");
				}

				contentFound[XML_ATT_PERCENTAGEMIDDLE] = true;
			}


			val = reader.GetAttribute(XML_ATT_PERCENTAGEHARD);
			if (val != null)
			{
				try
				{
					if (val == "")
					{
						this.PercentageHard = null;
					}
					else
					{
						this.PercentageHard = Int16.Parse(val, SerializeOptions.s_SerializeCulture);

					}
				}
				catch
				{
					throw new ArgumentException("QuestionPool.FromXml: Invalid percentagehard value (no int?): (" + val + ")");
				}
				contentFound[XML_ATT_PERCENTAGEHARD] = true;
			}



            // User bounds are held in locals and applied only after the child pools below have
            // been read and attached.
            val = reader.GetAttribute(XML_ATT_USERMIN);
			int? userMin = null;
			if (val != null)
			{
				try
				{
					if (val == "")
					{
						userMin = null;
					}
					else
					{
						userMin = Int16.Parse(val, SerializeOptions.s_SerializeCulture);

					}
				}
				catch
				{
					throw new ArgumentException("QuestionPool.FromXml: Invalid usermin value (no int?): (" + val + ")");
				}
				contentFound[XML_ATT_USERMIN] = true;
			}

			val = reader.GetAttribute(XML_ATT_USERMAX);
			int? userMax = null;
			if (val != null)
			{
				try
				{
					if (val == "")
					{
						userMax = null;
					}
					else
					{
						userMax = Int16.Parse(val, SerializeOptions.s_SerializeCulture);

					}
				}
				catch
				{
					throw new ArgumentException("QuestionPool.FromXml: Invalid usermax value (no int?): (" + val + ")");
				}
				contentFound[XML_ATT_USERMAX] = true;
			}



			// parse questionpool			
			while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
			{
				// question ids
				if (reader.Name == XML_TAG_QUESTIONIDS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
				{
					reader.Read(); // push into question ids
					while (!(reader.Name == XML_TAG_QUESTIONIDS && reader.NodeType == XmlNodeType.EndElement))
					{
                        // The mode attribute must be read before ReadString, because ReadString
                        // moves the reader off the element.
                        var att = reader.GetAttribute(XML_ATT_ASSIGNMENTMODE);


                        string questionIdText = reader.ReadString();
					    Guid tmp;

					    try
					    {
					        tmp = new Guid(questionIdText);
						    // Ids are appended without a duplicate check, so a repeated id in the
						    // XML appears twice in LocalQuestionIds.
						    _questionIds.Add(tmp);
					    }
					    catch
					    {
						    throw new ArgumentException("QuestionPool.FromXml: Invalid question id (no guid): (" + questionIdText + ")");
					    }

                        if (att != null)
                        {
                            try
                            {
                                this.QuestionAssigmentModes[tmp] = (AssignmentMode)Int32.Parse(att, SerializeOptions.s_SerializeCulture);
                            }
                            catch
                            {
                                throw new ArgumentException("QuestionPool.FromXml: Invalid assignment mode (" + att + ") for question with id "
                                                            + questionIdText);
                            }

                        }
                        else
                        {
                            // A question with no assignmentMode attribute is treated as randomly
                            // assigned, which matches what ToXml leaves out.
                            QuestionAssigmentModes[tmp] = AssignmentMode.Randomly;
                        }
                        reader.Read(); 
					}
					contentFound[XML_TAG_QUESTIONIDS] = true;
				}
				else
                    // childpools
					if (reader.Name == XML_TAG_QUESTIONPOOLS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
				{
					reader.Read(); // push into childpool
					while (!(reader.Name == XML_TAG_QUESTIONPOOLS && reader.NodeType == XmlNodeType.EndElement))
					{
						// Recurses for each child element. The Read afterwards steps past the
						// child's end tag before the next child is checked.
						QuestionPool newPool = QuestionPool.NewFromXml(reader,options);
                        this.AddChildPool(newPool);
                        reader.Read();
                    }
					contentFound[XML_TAG_QUESTIONPOOLS] = true;
				}
				    reader.Read();
			}

			contentFound[XML_TAG_ROOT] = true;

            // UserMax is applied before UserMin, after every child is in place.
            UserMax = userMax;
            UserMin = userMin;

			foreach (string content in contentFound.Keys)
			{
				if (!contentFound[content])
				{
					throw new Exception("TestPart.FromXml: no valid content for " + content + " found.");
				}
			}
		}
		/// <summary>
		/// Serializes the whole question pool hierachy to xml
		/// </summary>
		/// <param name="writer"></param>
		public void ToXml(XmlWriter writer, SerializeOptions options)
		{
			writer.WriteStartElement(XML_TAG_ROOT);
			// Nullable values write an empty string when null, which FromXml turns back into null.
			// Booleans are written as True or False, which Boolean.Parse reads back.
			writer.WriteAttributeString(XML_ATT_ID, this.Id.ToString());

			writer.WriteAttributeString(XML_ATT_LOCKED, this.Locked.ToString());
            writer.WriteAttributeString(XML_ATT_ASSIGNED, this.Assigned.ToString());


            
			writer.WriteAttributeString(XML_ATT_PERCENTAGEEASY, this.PercentageEasy.ToString());
			writer.WriteAttributeString(XML_ATT_PERCENTAGEMIDDLE, this.PercentageMiddle.ToString());
			writer.WriteAttributeString(XML_ATT_PERCENTAGEHARD, this.PercentageHard.ToString());

			writer.WriteAttributeString(XML_ATT_QUESTIONCATEGORYID, this.QuestionCategoryId.ToString());

			writer.WriteAttributeString(XML_ATT_USERMAX, this.UserMax.ToString());

			writer.WriteAttributeString(XML_ATT_USERMIN, this.UserMin.ToString());
			

			// question ids
			if (this._questionIds.Count > 0)
			{
				writer.WriteStartElement(XML_TAG_QUESTIONIDS);
				foreach(Guid id in this._questionIds)
                {
                    AssignmentMode mode = AssignmentMode.Randomly;
                    if (QuestionAssigmentModes.ContainsKey(id))
                    {
                        mode = QuestionAssigmentModes[id];
                    }

                    // Randomly assigned ids are written only when the options ask for them. Other
                    // modes are always written, as their integer value.
                    if (mode != AssignmentMode.Randomly || options.AddRandomlyAssignedQuestionIds)
                    {
                        writer.WriteStartElement(XML_TAG_QUESTIONID);
                        writer.WriteAttributeString(XML_ATT_ASSIGNMENTMODE, ((int)mode).ToString(SerializeOptions.s_SerializeCulture));
                        writer.WriteString(id.ToString());
                        writer.WriteEndElement();
                    }
				}
				writer.WriteEndElement();
			}

			// question pools
			writer.WriteStartElement(XML_TAG_QUESTIONPOOLS);
			foreach(QuestionPool pool in this.QuestionPools)
            {
				pool.ToXml(writer, options);
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
		}
		#endregion

        #region ICloneable Members

        public object Clone()
        {
            // Deep copy through the copy constructor: the clone has a new Id and no Parent.
            return new QuestionPool(this);
        }

        #endregion

        #region Xml constants
        private const string XML_TAG_ROOT = "QuestionPool";
        private const string XML_ATT_ID = "id";

        private const string XML_ATT_ASSIGNED = "assigned";
        private const string XML_ATT_LOCKED = "locked";

        
        private const string XML_ATT_USERMIN = "userMin";
        private const string XML_ATT_USERMAX = "userMax";

        private const string XML_ATT_PERCENTAGEEASY = "percentageEasy";
        private const string XML_ATT_PERCENTAGEMIDDLE = "percentageMiddle";
        private const string XML_ATT_PERCENTAGEHARD = "percentageHard";

        private const string XML_ATT_QUESTIONCATEGORYID = "questionCategoryId";

        private const string XML_TAG_QUESTIONIDS = "QuestionIds";
        private const string XML_ATT_ASSIGNMENTMODE = "assignmentMode";
        private const string XML_TAG_QUESTIONID = "QuestionId";

        private const string XML_TAG_QUESTIONPOOLS = "QuestionPools";

        #endregion


        #region Equals/==/!=

        /// <summary>
        /// Object Equals
        /// </summary>
        /// <param name="obj">Object to compare with this instance</param>
        /// <returns>True if obj and this instance are equal</returns>
        public override bool Equals(object obj)
        {
            // Compares by value over the pool's data, its derived mode lists, Min, Max and its
            // child pools. Id and Parent are not compared, so two pools with different ids can be
            // equal.
            if (!(obj is QuestionPool)) return false;

            QuestionPool poolObj = obj as QuestionPool;
            return
                (this.Assigned.Equals(poolObj.Assigned)) &&
                WELRODOR.Utils.ValueEquality.AreListsEqual(this.DeletedQuestionIds, poolObj.DeletedQuestionIds, false) &&
                WELRODOR.Utils.ValueEquality.AreDictionariesEqual(this.Difficulty, poolObj.Difficulty) &&
                WELRODOR.Utils.ValueEquality.AreListsEqual(this.LocalQuestionIds, poolObj.LocalQuestionIds, false) &&
                this.Locked.Equals(poolObj.Locked) &&
                WELRODOR.Utils.ValueEquality.AreListsEqual(this.LockedQuestionIds, poolObj.LockedQuestionIds, false) &&
                WELRODOR.Utils.ValueEquality.AreListsEqual(this.MandatoryQuestionIds, poolObj.MandatoryQuestionIds, false) &&
                this.Max.Equals(poolObj.Max) &&
                this.Min.Equals(poolObj.Min) &&
                WELRODOR.Utils.ValueEquality.AreListsEqual(this.OptionalQuestionIds, poolObj.OptionalQuestionIds, false) &&
                this.PercentageEasy.Equals(poolObj.PercentageEasy) &&
                this.PercentageHard.Equals(poolObj.PercentageHard) &&
                this.PercentageMiddle.Equals(poolObj.PercentageMiddle) &&
                WELRODOR.Utils.ValueEquality.AreDictionariesEqual(this.QuestionAssigmentModes, poolObj.QuestionAssigmentModes) &&
                this.QuestionCategoryId.Equals(poolObj.QuestionCategoryId) &&
                WELRODOR.Utils.ValueEquality.AreListsEqual(this.QuestionPools, poolObj.QuestionPools, false) &&
                this.UserMax.Equals(poolObj.UserMax) &&
                this.UserMin.Equals(poolObj.UserMin);
        }

        /// <summary>
        /// This instances hash code
        /// </summary>
        /// <returns>This instances hash code</returns>
        public override int GetHashCode()
        {
            // Hashes the same members that Equals compares, with null nullable values hashed as 0,
            // so equal pools give equal hash codes.
            return WELRODOR.Utils.HashUtilities.CombineHashCodes(
                this.Assigned.GetHashCode(),
                WELRODOR.Utils.HashUtilities.HashEnumerableValues(this.DeletedQuestionIds),
                WELRODOR.Utils.HashUtilities.HashDictionaryValues(this.Difficulty),
                WELRODOR.Utils.HashUtilities.HashEnumerableValues(this.LocalQuestionIds),
                this.Locked.GetHashCode(),
                WELRODOR.Utils.HashUtilities.HashEnumerableValues(this.LockedQuestionIds),
                WELRODOR.Utils.HashUtilities.HashEnumerableValues(this.MandatoryQuestionIds),
                this.Max.GetHashCode(),
                this.Min.GetHashCode(),
                WELRODOR.Utils.HashUtilities.HashEnumerableValues(this.OptionalQuestionIds),
                this.PercentageEasy != null ? this.PercentageEasy.GetHashCode() : 0,
                this.PercentageHard != null ? this.PercentageHard.GetHashCode() : 0,
                this.PercentageMiddle != null ? this.PercentageMiddle.GetHashCode() : 0,
                WELRODOR.Utils.HashUtilities.HashDictionaryValues(this.QuestionAssigmentModes),
                this.QuestionCategoryId.GetHashCode(),
                WELRODOR.Utils.HashUtilities.HashEnumerableValues(this.QuestionPools),
                this.UserMax != null ? this.UserMax.GetHashCode() : 0,
                this.UserMin != null ? this.UserMin.GetHashCode() : 0
                );
        }
        #endregion
        /// <summary>
        /// ToXml writes these numeric values and FromXml casts them back, so changing a value
        /// changes how existing XML is read.
        /// </summary>
        public enum AssignmentMode
        {
            Directly = 0,
            Randomly=1,
            Locked = 2,
            Deleted = 3
            
            }
	}
}
