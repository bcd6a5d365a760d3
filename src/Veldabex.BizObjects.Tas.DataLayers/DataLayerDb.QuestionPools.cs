/*
 * Reads and writes question categories and question pools through stored procedures, each call
 * opening and closing its own database access. SaveQuestionCategory writes a category, its
 * type-specific row, its question and recommendation links, and optionally its subtree, then drops
 * it from the shared category cache. GetQuestionPool rebuilds a pool tree from three result sets:
 * pools, category questions, and direct assignments. SaveQuestionPool writes that tree back
 * recursively. The delete method first rewrites every test that uses the category, then removes
 * children, links and rows. GetSingleQuestionCategory serves lookups from the cache and falls back
 * to the database.
 */
namespace Veldabex.BizObjects.Tas.DataLayers
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using WELRODOR.Utils;

	using Veldabex.BizObjects;
	using Veldabex.BizObjects.Tas;
	using Veldabex.BizObjects.Tas.Tests;
	using Veldabex.BizObjects.Tas.Questions;
	using Veldabex.BizObjects.Tas.Categories;
	using Veldabex.BizObjects.Tas.Results;
    using Veldabex.BizObjects.Tas.Scheduler;

	using Veldabex.DataAccess;

    public partial class DataLayerDb : DataLayer
    {
		#region writing
		#region QCs

		/// <summary>
		/// Saves the category, then its type-specific data, then its question list, then its
		/// children when recursive is true. Link rows are deleted and re-inserted rather than
		/// merged. Progress reports use the shared counters _progressCount and _maxProgressCount.
		/// </summary>
		public void SaveQuestionCategory(QuestionCategory c, SerializeOptions options, int sortOrder, int? userId, bool recursive)
		{
			WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback = options.OnProgress;

			// Each text gets a new resource id. If CreateResources returns false, the id becomes
			// null, so the matching column is saved as null.
			Guid? nameId = Guid.NewGuid();
			Guid? shortDescId = Guid.NewGuid();
			Guid? descId = Guid.NewGuid();

			if (!CreateResources(nameId.Value, c.Name)) nameId = null;
			if (!CreateResources(shortDescId.Value, c.ShortDescription)) shortDescId = null;
			if (!CreateResources(descId.Value, c.Description)) descId = null;

			// A missing name, or an empty text for language id 1031, only logs a warning. The save
			// still goes ahead.
			if (c.Name == null || string.IsNullOrEmpty(c.Name.GetText(1031, true)))
			{
				log.Warn(string.Format("Category name is empty. (id={0})", c.Id));
			}

			// save main record
			List<SqlParameter> @params = new List<SqlParameter>();
			@params.Add(new SqlParameter("@category_id", c.Id));
			@params.Add(new SqlParameter("@creation_id", c.CreationId));
            @params.Add(new SqlParameter("@mandator_id", c.MandatorId));
            @params.Add(new SqlParameter("@categoryType", QuestionCategory.GetQuestionCategoryType(c)));
			@params.Add(new SqlParameter("@specialPurpose", (int)c.SpecialPurpose));
			@params.Add(new SqlParameter("@name_resource_id", nameId));
			@params.Add(new SqlParameter("@internal_name", c.InternalName));
			@params.Add(new SqlParameter("@shortDesc_resource_id", shortDescId));
			@params.Add(new SqlParameter("@desc_resource_id", descId));
			@params.Add(new SqlParameter("@user_id", userId));
			// The Parent object wins over ParentId. An empty ParentId with no Parent saves the
			// category as a root.
			if (c.Parent != null)
				@params.Add(new SqlParameter("@parent_id", c.Parent.Id));
			else if (c.ParentId != Guid.Empty)
				@params.Add(new SqlParameter("@parent_id", c.ParentId));
            else
                @params.Add(new SqlParameter("@parent_id", null));
			@params.Add(new SqlParameter("@sort", sortOrder));
			using (DbAccess db = new DbAccess())
			{
				db.Execute("sp_SaveTasQuestionCategory", @params);
			}

			// save additional record if needed
			if (c is QuestionCategorySeminar)
			{
				// Each subtype check below is a separate if, not an else-if. An object matching
				// more than one category type gets every matching extra row.
				QuestionCategorySeminar ct = (c as QuestionCategorySeminar);

				@params = new List<SqlParameter>();
				@params.Add(new SqlParameter("@category_id", ct.Id));
				@params.Add(new SqlParameter("@lockedForTests", ct.LockedForTests ? 1 : 0));
				@params.Add(new SqlParameter("@catalogName", ct.CatalogName));
				using (DbAccess db = new DbAccess())
				{
					db.Execute("sp_SaveTasQuestionCategorySeminar", @params);
				}
			}
			if (c is QuestionCategoryTopic)
			{
				QuestionCategoryTopic ct = (c as QuestionCategoryTopic);

				@params = new List<SqlParameter>();
				@params.Add(new SqlParameter("@category_id", ct.Id));
				if (ct.SubjectGroup != null) @params.Add(new SqlParameter("@subjectGroupQuestionCategory_id", ct.SubjectGroup.Id));
				else @params.Add(new SqlParameter("@subjectGroupQuestionCategory_id", null));
				using (DbAccess db = new DbAccess())
				{
					db.Execute("sp_SaveTasQuestionCategoryTopic", @params);
				}

				// The subject group is saved through another overload after this topic's own row
				// is written.
				if (ct.SubjectGroup !=  null)
					SaveQuestionCategory(ct.SubjectGroup, options, userId);
			}
			if (c is QuestionCategoryLearningTarget)
			{
				QuestionCategoryLearningTarget ct = (c as QuestionCategoryLearningTarget);
				@params = new List<SqlParameter>();
				@params.Add(new SqlParameter("@category_id", ct.Id));
				@params.Add(new SqlParameter("@weighting", ct.Weighting));
				using (DbAccess db = new DbAccess())
				{
					db.Execute("sp_SaveTasQuestionCategoryLearningTarget", @params);
				}

				// update learning recommendations
				@params = new List<SqlParameter>();
				// All recommendations of the learning target are removed first. The loop then
				// re-inserts them with sort equal to their list index, so the stored order matches
				// the list.
				@params.Add(new SqlParameter("@questionCategory_id", ct.Id));
				using (DbAccess db = new DbAccess())
				{
					db.Execute("sp_RemoveTasLearningRecommendationsFromLearningTarget", @params);
				}
				for (int i = 0; i < ct.LearningRecommendations.Count; i++)
				{
					LearningRecommendation lr = ct.LearningRecommendations[i];

					@params = new List<SqlParameter>();
					@params.Add(new SqlParameter("@recommendation_id", lr.Id));
					@params.Add(new SqlParameter("@questionCategory_id", ct.Id));
					@params.Add(new SqlParameter("@wbt_id", lr.WbtId));
					@params.Add(new SqlParameter("@sco_id", lr.ScoId));
					@params.Add(new SqlParameter("@sort", i));
					using (DbAccess db = new DbAccess())
					{
						db.Execute("sp_ApplyTasLearningRecommendationToLearningTarget", @params);
					}
				}
			}

			// save questionIds assigned to category
			@params = new List<SqlParameter>();
			// Question links are rebuilt the same way: clear all, then insert each id with sort =
			// index. An empty QuestionIds leaves the category with no questions.
			@params.Add(new SqlParameter("@questionCategory_id", c.Id));
			using (DbAccess db = new DbAccess())
			{
				db.Execute("sp_RemoveTasQuestionsFromCategory", @params);
			}
			for (int i = 0; i < c.QuestionIds.Count; i++)
			{
				@params = new List<SqlParameter>();
				@params.Add(new SqlParameter("@questionCategory_id", c.Id));
				@params.Add(new SqlParameter("@question_id", c.QuestionIds[i]));
				@params.Add(new SqlParameter("@sort", i));
				using (DbAccess db = new DbAccess())
				{
					db.Execute("sp_ApplyTasQuestionToCategory", @params);
				}

				// update progress bar
				_progressCount++;
				// The percentage is integer math. With _progressCount 3 and _maxProgressCount 8,
				// it reports 300 / 8 = 37.
				if (feedback != null)
					feedback(this, false, (100 * _progressCount) / _maxProgressCount, ":AdminQuestionsImport.SavingQuestionTree", null);
			}

			// save child categories
			if (recursive)
			{
				// Children are saved through an overload with their index as sort order, so
				// sibling order in Children becomes the stored order.
				for (int i = 0; i < c.Children.Count; i++)
				{
					SaveQuestionCategory(c.Children[i], options, i, userId);
				}
			}

			// Remove category from cache
			DataLayerCache.Instance.RemoveSingleCategory(c.Id);
		}

		#endregion
		#region Question Pools

		/// <summary>
		/// Returns the root pool with child pools attached, or null if no rows came back. On any
		/// exception it logs the error and returns whatever root was built so far. The poll flag
		/// picks which category questions count: pollOnly must equal poll.
		/// </summary>
		public QuestionPool GetQuestionPool(Guid pool_id, bool poll, SerializeOptions options)
		{
			log.Debug("DataLayerDb.GetQuestionPool(" + pool_id.ToString() + ",..) started");
			WELRODOR.Utils.StopWatch sw = new WELRODOR.Utils.StopWatch();

			DbAccess db = new DbAccess();
			QuestionPool res = null;
			// Seeded from poll, but replaced by the root row's sort value once the root is read.
			bool roundDown = poll;

			List<QuestionPool> pools = new List<QuestionPool>();
			Dictionary<Guid, QuestionPool> dic = new Dictionary<Guid, QuestionPool>();
			Dictionary<Guid, QuestionPool> dicCat = new Dictionary<Guid, QuestionPool>();
			// User limits are collected here and assigned only after all result sets are read.
			// Pools with no stored value get null.
			Dictionary<Guid, int?> userMin = new Dictionary<Guid, int?>();
			Dictionary<Guid, int?> userMax = new Dictionary<Guid, int?>();

			List<SqlParameter> @params = new List<SqlParameter>();
			@params.Add(new SqlParameter("@questionPool_id", pool_id));
			try
			{
				// The first result set is expected to list the root first and each parent before
				// its children, because children are attached by looking up parents already in
				// dic.
				SqlDataReader reader = db.GetDataRows("sp_GetTasQuestionPoolFull", @params);

				while (reader.Read())
				{
					QuestionPool p = QuestionPool.New();

					p.Id = new Guid(reader["id"].ToString());
					p.Parent = null;
					p.Locked = IntToBool(short.Parse(reader["locked"].ToString()));
					p.Assigned = IntToBool(short.Parse(reader["mandatoryQuestionsOnly"].ToString()));
					if (reader["userMin"].ToString() != "")
						userMin[p.Id] = (int)reader["userMin"];
					if (reader["userMax"].ToString() != "")
						userMax[p.Id] = (int)reader["userMax"];
					if (reader["percentageEasy"].ToString() == "")
						p.PercentageEasy = null;
					else
						p.PercentageEasy = (int)reader["percentageEasy"];
					if (reader["percentageMiddle"].ToString() == "")
						p.PercentageMiddle = null;
					else
						p.PercentageMiddle = (int)reader["percentageMiddle"];
					if (reader["percentageHard"].ToString() == "")
						p.PercentageHard = null;
					else
						p.PercentageHard = (int)reader["percentageHard"];
					
					// An empty category id becomes Guid.Empty. All such pools then share one
					// dicCat entry.
					if (reader["questionCategory_id"] != null && reader["questionCategory_id"].ToString() != "")
						p.QuestionCategoryId = new Guid(reader["questionCategory_id"].ToString());
					else
						p.QuestionCategoryId = Guid.Empty;

					if (res==null)
					{
						//root
						res = p;
						// A root with no sort, or a sort of 0 or less, turns on name ordering for
						// child pools and for question lists.
						roundDown = reader["sort"] == null || (int)reader["sort"] <= 0;       
					}
					else
					{
						//child
						Guid parentId = WELRODOR.Utils.CommonHelper.GetGuid(reader["parent_id"]);
						// A child whose parent has not been read yet is not attached, but it is
						// still registered in pools and dic below.
						if (parentId != Guid.Empty && dic.ContainsKey(parentId))
						{
							QuestionPool parent = dic[parentId];
							if (!roundDown)
							{
								parent.AddChildPool(p);
							}
							else
							{
								// 250 questions list contains category-pools for each category and each pool must have sum of all "mandatoryQuestionsOnly" questions, 
								// so this sorting of pool list will help to show these categories sorted by name
								QuestionCategory cat = GetSingleQuestionCategory(p.QuestionCategoryId);
								// Uses the category's internal name, or else its name text in the
								// back-office language, or an empty string if the category is not
								// found.
								string catName = (cat != null ? (string.IsNullOrEmpty(cat.InternalName) ? cat.Name.GetText(options.BOLanguageId, true) : cat.InternalName) : string.Empty);		

								bool added = false;
								// Insertion sort by category name. For existing children "B" and
								// "D", a new "C" fails against "B" and passes "C".CompareTo("D")
								// <= 0, so it is inserted at index 1.
								for(int i = 0; i < parent.QuestionPools.Count; i++)
								{
									QuestionCategory cat2 = GetSingleQuestionCategory(parent.QuestionPools[i].QuestionCategoryId);
									string catName2 = (cat2 != null ? (string.IsNullOrEmpty(cat2.InternalName) ? cat2.Name.GetText(options.BOLanguageId, true) : cat2.InternalName) : string.Empty);		
									if (catName.CompareTo(catName2) <= 0)
									{
										parent.AddChildPoolAt(p, i);
										added = true;
										break;
									}
								}
								// A name that sorts after all existing siblings is appended at the
								// end.
								if (!added)
									parent.AddChildPool(p);
							}
						}
						else if (parentId == Guid.Empty)
						{
							log.Warn(string.Format("GetQuestionPool - parentId is empty, pool_id={0}", p.Id));
						}
					}

					pools.Add(p);
					dic.Add(p.Id, p);
					// Only the first pool read for a category is kept. Questions from the second
					// result set go only to that pool.
					if (!dicCat.ContainsKey(p.QuestionCategoryId))
						dicCat.Add(p.QuestionCategoryId, p);
				}

				// Maps each pool id to its category's questions that match the poll flag. Direct
				// assignments below remove entries from these lists.
				Dictionary<Guid, List<Guid>> dicQuestionAll = new Dictionary<Guid, List<Guid>>();
				if (reader.NextResult())
				{
					//get question category questions, so compare the pollQuestionOnly-attribute:

					while (reader.Read())
					{
						Guid catId = WELRODOR.Utils.CommonHelper.GetGuid(reader["category_id"]);
						if (catId != Guid.Empty && dicCat.ContainsKey(catId))
						{
							QuestionPool p = dicCat[catId];
							List<Guid> allQuestions = null;
							if (dicQuestionAll.ContainsKey(p.Id))
							{
								allQuestions = dicQuestionAll[p.Id];
							}
							else
							{
								allQuestions = new List<Guid>();
								dicQuestionAll[p.Id] = allQuestions;
							}
							// A row whose pollOnly text is neither "True" nor "False" is skipped
							// in both modes.
							if ((reader["pollOnly"].ToString() == "True" & poll)
								|| (reader["pollOnly"].ToString() == "False" && !poll))
							{
								Guid question_id = WELRODOR.Utils.CommonHelper.GetGuid(reader["question_id"]);
								if (question_id != Guid.Empty)
								{
									allQuestions.Add(question_id);
									// Difficulty is keyed by question id. The same question twice
									// in one pool's category set would hit a duplicate key, which
									// lands in the catch block.
									p.Difficulty.Add(question_id, (Question.QuestionDifficulty)int.Parse(reader["difficulty"].ToString()));
								}
							}
						}
						else if (catId == Guid.Empty)
						{
							log.Warn(string.Format("GetQuestionPool - qcId is empty, root pool_id={0}", pool_id));
						}
					}
				}

				if (reader.NextResult())
				{
					//get direct questions:

					while (reader.Read())
					{
						Guid poolId = WELRODOR.Utils.CommonHelper.GetGuid(reader["questionPool_id"]);
						if (poolId != Guid.Empty && dic.ContainsKey(poolId))
						{
							QuestionPool p = dic[poolId];
							List<Guid> allQuestions = null;
							if (dicQuestionAll.ContainsKey(p.Id))
							{
								allQuestions = dicQuestionAll[p.Id];
							}
							else
							{
								allQuestions = new List<Guid>();
								dicQuestionAll[p.Id] = allQuestions;
							}
							Guid question_id = WELRODOR.Utils.CommonHelper.GetGuid(reader["question_id"]);
							QuestionPool.AssignmentMode mode = (QuestionPool.AssignmentMode)short.Parse(reader["type"].ToString());
							// A direct assignment is taken only if the question is also in the
							// pool's filtered category list. Removing it there stops it from being
							// added again as random.
							if (question_id != Guid.Empty && allQuestions.Contains(question_id))
							{
								// the assigned-attribute cancels the pollQuestionOnly-attribute:
								p.AddQuestionId(question_id, mode);
								allQuestions.Remove(question_id);
							}
						}
						else if (poolId == Guid.Empty)
						{
							log.Warn(string.Format("GetQuestionPool - questionPool_id is empty, root pool_id={0}", pool_id));
						}
					}
				}

				// random questions that can't be overruled:
				foreach (QuestionPool p in pools)
				{
					// Questions left over are added as random only for pools flagged Assigned
					// (stored as mandatoryQuestionsOnly). In other pools they are dropped.
					if (p.Assigned && dicQuestionAll.ContainsKey(p.Id))
					{
						foreach (Guid question_id in dicQuestionAll[p.Id])
						{
							p.AddQuestionId(question_id, QuestionPool.AssignmentMode.Randomly);
						}
					}

					p.UserMax = userMax.ContainsKey(p.Id) ? userMax[p.Id] : null;
					p.UserMin = userMin.ContainsKey(p.Id) ? userMin[p.Id] : null;

					// Question sorting runs only in name-ordered mode and only when there is more
					// than one question. Each comparison loads questions through GetQuestion, so
					// cost grows with the square of the count.
					if (roundDown && p.LocalQuestionIds.Count > 1)
					{
						// 250 questions list contains category-pools for each category and each pool must have sum of all "mandatoryQuestionsOnly" questions, 
						// so this sorting of question list will help to show these categories sorted by name
						List<Guid> sorted = new List<Guid>();
						foreach (Guid qId in p.LocalQuestionIds)
						{
							Question q = GetQuestion(qId, new SerializeOptions(false, 0));
							string qName = (q != null ? q.Name.GetText(options.BOLanguageId, true) : string.Empty);		

							bool added = false;
							for(int i = 0; i < sorted.Count; i++)
							{
								Question q2 = GetQuestion(sorted[i], new SerializeOptions(false, 0));
								string qName2 = (q2 != null ? q2.Name.GetText(options.BOLanguageId, true) : string.Empty);		
								// Same insertion rule as for pools: a new name goes before the
								// first existing name it is less than or equal to, so equal names
								// land in front.
								if (qName.CompareTo(qName2) <= 0)
								{
									sorted.Insert(i, qId);
									added = true;
									break;
								}
							}
							if (!added)
								sorted.Add(qId);
						}
						// The list is refilled in place rather than replaced.
						p.LocalQuestionIds.Clear();
						p.LocalQuestionIds.AddRange(sorted);
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are logged, not thrown. Callers must handle a null or partly filled
				// result.
				log.Error(string.Format("GetQuestionPool failed pool_id={0}", pool_id.ToString()), ex);
			}
			finally
			{
				db.CloseConnection();
			}

			log.Debug(sw.EndTick("DataLayerDb.GetQuestionPool(" + pool_id.ToString() + ",..) took: "));
			return res;
		}

		/// <summary>
		/// Only runs when the test has ConsiderLearningTargets set. For each question block, it
		/// weights from the first top-level pool of the base pool, using that pool's Max as the
		/// total.
		/// </summary>
		private void WeightLearningTargets(Test t)
		{
			if (!t.ConsiderLearningTargets) return;

			foreach (TestPart tp in t.TestParts)
			{
				foreach (QuestionBlock qb in tp.QuestionBlocks)
				{
					if (qb.BasePool != null && qb.BasePool.QuestionPools.Count > 0)
					{
						WeightLearningTargets(qb.BasePool.QuestionPools[0], qb.BasePool.QuestionPools[0].Max);
					}
				}
			}
		}

		/// <summary>
		/// Sets UserMin on every learning-target pool in the subtree from the target's weighting as
		/// a percentage of sum. The same sum is passed down unchanged, so nested targets are also
		/// sized against the top total.
		/// </summary>
		private void WeightLearningTargets(QuestionPool pool, int sum)
		{
			if (pool == null) return;

			try
			{
				QuestionCategory qc = GetSingleQuestionCategory(pool.QuestionCategoryId);
				if (qc != null && qc is QuestionCategoryLearningTarget)
				{
					QuestionCategoryLearningTarget lt = (QuestionCategoryLearningTarget)qc;
					if (lt.Weighting != null && lt.Weighting > 0)
					{
						// The cast truncates. Weighting 25 with sum 10 gives 2.5, stored as 2.
						// Weighting 25 with sum 40 gives 10.
						int weight = (int)(lt.Weighting / 100.0 * sum);
						// The weight is capped at the pool's largest possible maximum.
						if (weight > pool.GetMaxMaxValue())
						{
							weight = pool.GetMaxMaxValue();
						}

                        // UserMax is cleared, so only the weighted minimum constrains the pool.
                        pool.UserMax = null;

						// The minimum never drops below the pool's smallest possible minimum. If
						// the weight is 2 and that minimum is 3, UserMin becomes 3.
						if (weight > pool.GetMinMinValue())
						{
							pool.UserMin = weight;
						}
						else
						{
							pool.UserMin = pool.GetMinMinValue();
						}
					}
				}
			}
			catch (Exception ex)
			{
				log.Error(string.Format("WeightLearningTargets failed for pool id={0}.", pool.Id), ex);
			}

			// Children are processed even when this pool failed, because the catch above only
			// logs.
			foreach (QuestionPool p in pool.QuestionPools)
			{
				WeightLearningTargets(p, sum);
			}
		}

		/// <summary>
		/// A sortNr of 0 marks direct mode. Only Directly, Locked and Deleted assignments are
		/// written, each with sort 0, and every child is also saved with 0. Any other sortNr writes
		/// all local questions with their recorded modes, numbered 1..n, and numbers children 1, 2,
		/// 3 and so on.
		/// </summary>
		public void SaveQuestionPool(QuestionPool p, SerializeOptions options, int sortNr)
		{
			WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback = options.OnProgress;
			DbAccess db = new DbAccess();
			List<SqlParameter> @params = new List<SqlParameter>();
			@params.Add(new SqlParameter("@id", p.Id));
			if (p.Parent != null)
				@params.Add(new SqlParameter("@parent_id", p.Parent.Id));
			else
				@params.Add(new SqlParameter("@parent_id", null));
			@params.Add(new SqlParameter("@locked", p.Locked ? 1 : 0));
			@params.Add(new SqlParameter("@mandatoryQuestionsOnly", p.Assigned ? 1 : 0));
			@params.Add(new SqlParameter("@userMin", p.UserMin));
			@params.Add(new SqlParameter("@userMax", p.UserMax));
			@params.Add(new SqlParameter("@percentageEasy", p.PercentageEasy));
			@params.Add(new SqlParameter("@percentageMiddle", p.PercentageMiddle));
			@params.Add(new SqlParameter("@percentageHard", p.PercentageHard));
			
			// An empty category id is stored as null, not as an all-zero guid.
			if (p.QuestionCategoryId != Guid.Empty)
				@params.Add(new SqlParameter("@questionCategory_id", p.QuestionCategoryId));
			else
				@params.Add(new SqlParameter("@questionCategory_id", null));

			@params.Add(new SqlParameter("@sort", sortNr));
			try
			{
				db.Execute("sp_SaveTasQuestionPool", @params);
			}
			finally
			{
				db.CloseConnection();
			}

			// save questions
			@params = new List<SqlParameter>();
			@params.Add(new SqlParameter("@questionPool_id", p.Id));
			try
			{
				// Existing question links are removed before re-inserting. If an insert below
				// throws, the pool keeps only the links written before the failure.
				db.Execute("sp_RemoveTasQuestionsFromQuestionPool", @params);
			}
			finally
			{
				db.CloseConnection();
			}

			if (sortNr == 0)
			{
				//read direct question ids:
				List<Guid> direct = p.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly);
				List<Guid> locked = p.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Locked);
				List<Guid> deleted = p.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Deleted);

				foreach (Guid qId in direct)
				{
					ApplyQuestionToQuestionPool(qId, p.Id, (int)QuestionPool.AssignmentMode.Directly, 0);
				}
				foreach (Guid qId in locked)
				{
					ApplyQuestionToQuestionPool(qId, p.Id, (int)QuestionPool.AssignmentMode.Locked, 0);
				}
				foreach (Guid qId in deleted)
				{
					ApplyQuestionToQuestionPool(qId, p.Id, (int)QuestionPool.AssignmentMode.Deleted, 0);
				}
			}
			else
			{
				//read random question ids:
				int sort = 0;
				foreach (Guid qId in p.LocalQuestionIds)
				{
					// Every id in LocalQuestionIds must have an entry in QuestionAssigmentModes,
					// or the dictionary lookup throws.
					ApplyQuestionToQuestionPool(qId, p.Id, (int)p.QuestionAssigmentModes[qId], ++sort);
				}
			}

			_testSavedCount++;
			// The check _testAllCount > 0 avoids dividing by zero when no total was set.
			if (feedback != null && _testAllCount > 0)
				feedback(this, false, (100 * _testSavedCount) / _testAllCount, null, null);

			// save children - recursive
			int childSortNr = 0;
			// In direct mode the whole subtree inherits sortNr 0. Otherwise childSortNr starts at
			// 1 for the first child.
			foreach(QuestionPool poolChild in p.QuestionPools)
				SaveQuestionPool(poolChild, options, sortNr == 0 ? 0 : ++childSortNr);
		}

		/// <summary>
		/// Inserts one question-to-pool link with the given mode and sort.
		/// </summary>
		private void ApplyQuestionToQuestionPool(Guid question_id, Guid questionPool_id, int type, int sort)
		{
			DbAccess db = new DbAccess();
			List<SqlParameter> @params = new List<SqlParameter>();

			@params.Add(new SqlParameter("@question_id", question_id));
			@params.Add(new SqlParameter("@questionPool_id", questionPool_id));
			@params.Add(new SqlParameter("@type", type));
			@params.Add(new SqlParameter("@sort", sort));

			try
			{
				int returnCode = db.Execute("sp_ApplyTasQuestionToQuestionPool", @params);

				// Any nonzero return code from the procedure becomes an exception. This aborts the
				// calling SaveQuestionPool.
				if (returnCode != 0)
				{
					throw new Exception("ApplyTasQuestionToQuestionPool was not successfull! Error code " + returnCode.ToString());
				}
			}
			finally
			{
				db.CloseConnection();
			}
		}

		public void DeleteTasQuestionPoolPhysical(Guid pool_id)
		{
			// An empty id does nothing.
			if (pool_id == Guid.Empty) return;
			DbAccess db = new DbAccess();
			List<SqlParameter> @params = new List<SqlParameter>();
			@params.Add(new SqlParameter("@questionPool_id", pool_id));
			try
			{
				db.Execute("sp_DeleteTasQuestionPoolPhysical", @params);
			}
			finally
			{
				db.CloseConnection();
			}
		}

		/// <summary>
		/// Deletion order: first, every test that uses the category is edited and saved. Next,
		/// child categories are deleted recursively. Then the question links, the type-specific row
		/// and the base row are removed. Finally the cache entry is dropped and the action is
		/// logged with the elapsed milliseconds.
		/// </summary>
		public override void DeleteTasQuestionCategoryPhysical(Guid category_id, int currentUserId)
		{
			DbAccess db = new DbAccess();
			// An unknown category id returns right away, so nothing is changed and nothing is
			// logged.
			QuestionCategory qc = GetQuestionCategory(category_id,new SerializeOptions(false, 1));
			if (qc == null) return;

            Guid mandatorId = qc.MandatorId;

            string qcName = qc.Name.GetText(0);
            QuestionCategoryTypes questionCategoryType = QuestionCategory.GetQuestionCategoryType(qc);
            string objectTypeString = questionCategoryType.ToString();

            DateTime saveStart = DateTime.Now;

			// check every test and pool where used
			// update test(s)
			DataTable tbl = GetTestTableByQuestionCategory(category_id);
			// A row whose id is not a valid guid is swallowed, and that row is skipped.
			foreach (DataRow row in tbl.Rows)
			{
				Guid id = Guid.Empty;
				try
				{
					id = new Guid(row["id"].ToString());
				}
				catch
				{
					//nothing to do
				}
				if (id != Guid.Empty)
				{
					Test test = GetTest(id, SerializeOptions.NoCache);
					if (test != null)
					{
						test.RemoveQuestionCategory(category_id);

						// Iterates over a copy of TestParts, so removing a part inside the loop
						// does not break the enumeration.
						foreach (TestPart tp in test.TestParts.ToArray())
						{
							foreach (QuestionBlock qb in tp.QuestionBlocks)
							{
								// At most one empty block per part is removed per call. The break
								// is needed because QuestionBlocks was just changed while being
								// enumerated. The part itself is removed only when it becomes
								// empty and is not the test's last part.
								if (qb.BasePool == null || qb.BasePool.QuestionPools.Count == 0)
								{
									tp.QuestionBlocks.Remove(qb);
									if (tp.QuestionBlocks.Count == 0 && test.TestParts.Count > 1)
									{
										test.TestParts.Remove(tp);
									}
									break;
								}
							}
						}

						// Each affected test is saved with the user id passed in.
						test.Save(SerializeOptions.Default, currentUserId);
					}
				}
			}

			//recursive call to all children
			foreach (QuestionCategory p in qc.Children)
			{
				// Children are deleted before this category's own rows. Each child also updates
				// its own tests and writes its own log entry.
				DeleteTasQuestionCategoryPhysical(p.Id, currentUserId);
			}

			// delete all questions from category
			List<SqlParameter> @params = new List<SqlParameter>();
			@params.Add(new SqlParameter("@questionCategory_id", qc.Id));
			try
			{
				db.Execute("sp_RemoveTasQuestionsFromCategory", @params);
			}
			finally
			{
				db.CloseConnection();
			}

			// delete question category
			@params = new List<SqlParameter>();
			@params.Add(new SqlParameter("@category_id", qc.Id));
			
			// delete extra record if necessary
			string spName = "";
			// Only one extra-row procedure runs, picked by the first matching type. A category of
			// none of these types skips straight to the base row.
			if (qc is QuestionCategorySeminar)
				spName = "sp_DeleteTasQuestionCategorySeminarPhysical";
			else if (qc is QuestionCategoryTopic)
				spName = "sp_DeleteTasQuestionCategoryTopicPhysical";
			else if (qc is QuestionCategoryLearningTarget)
				spName = "sp_DeleteTasQuestionCategoryLearningTargetPhysical";
			if (spName != "")
			{
				try
				{
					db.Execute(spName, @params);
				}
				finally
				{
					db.CloseConnection();
				}
			}

			// base record
			@params = new List<SqlParameter>();
			@params.Add(new SqlParameter("@category_id", qc.Id));
			try
			{
				// The base row is deleted after the type-specific row.
				db.Execute("sp_DeleteTasQuestionCategoryPhysical", @params);
			}
			finally
			{
				db.CloseConnection();
			}

			// Remove category from cache
			DataLayerCache.Instance.RemoveSingleCategory(qc.Id);

            // Log Action
            AppUser.LogAction(
                mandatorId, 
                currentUserId, 
                EnumAction.ActDeleteQuestionCategory, 
                String.Format("{0} category type, name='{1}' is deleted.", objectTypeString, qcName), 
                Convert.ToInt32(DateTime.Now.Subtract(saveStart).TotalMilliseconds), 
                category_id);
        }

		/// <summary>
		/// Cache first. On a miss, the category is read from the database without children and
		/// written to the cache, so the next call for the same id is served from memory.
		/// </summary>
		public override QuestionCategory GetSingleQuestionCategory(Guid categoryId)
		{
			// Try to get single category from cache. Requires less traffic.
			QuestionCategory result = DataLayerCache.Instance.GetSingleCategory(categoryId);
			// A cached entry is returned as is. The database is not contacted.
			if (result != null) return result; // Get single category from cache

			// Fetch primary information from the database
			// Get category by using the single-entry method. Requires less traffic than the GetQuestionCategory method.
			result = GetQuestionCategoryFromDatabase(categoryId, new SerializeOptions(false, 0));

			// Add single information to the cache
			DataLayerCache.Instance.UpdateSingleCategory(result, false);
			// A null from the database is still passed to UpdateSingleCategory and returned.
			return result;
		}
		#endregion
		#endregion
	}
}
