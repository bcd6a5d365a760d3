/*
 * Loads and stores question-category trees, access permissions, multilingual resource strings and
 * test-session statistics by calling SQL Server stored procedures through DbAccess. Each database
 * call builds a SqlParameter list, runs one procedure and releases the connection in a finally or
 * using block. The tree loader reads several result sets from one reader in a fixed order. The
 * first set creates the category objects and fills a dictionary keyed by id, and the later sets
 * attach seminar data, subject groups, learning targets, recommendations and question links
 * through that dictionary. Special-purpose categories are looked up per mandator; when the
 * requested one has no row, a whole mandator root with five special children is created, saved and
 * looked up again. Names and descriptions are filled in by GetResources, which reads one text per
 * language.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization.Formatters.Binary;
using Veldabex.BizObjects.Tas.AyncTask;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Exercises;
using Veldabex.BizObjects.Tas.Exercises.ExerciseItems;
using Veldabex.BizObjects.Tas.Export;
using Veldabex.BizObjects.Tas.Export.exceptions;
using Veldabex.BizObjects.Tas.Export.QuestionCategoryExport;
using Veldabex.BizObjects.Tas.Export.TestSessionExport;
using Veldabex.BizObjects.Tas.Export.VocabularGlossariumExport;
using Veldabex.BizObjects.Tas.Import;
using Veldabex.BizObjects.Tas.Payment;
using Veldabex.BizObjects.Tas.Polls;
using Veldabex.BizObjects.Tas.Polls.Reports;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Certificate;
using Veldabex.BizObjects.Tas.TargetGroups;
using Veldabex.BizObjects.Tas.Tests.Reports.Items;
using Veldabex.DataAccess;
using Veldabex.SmallUtil;
using log4net;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Questions.QuestionTypeClasses;
using RenleLix.BusinessObjects;
using Veldabex.BizObjects.Tas.AfterExerciseActions;
using Veldabex.BizObjects.Tas.Filters;
using Veldabex.BizObjects.Tas.Reports;
using Veldabex.BizObjects.Tas.UniversalLink;
using Veldabex.BizObjects.Tas.Users;
using Veldabex.BizObjects.Tas.Backup;
using static Veldabex.BizObjects.Tas.Categories.QuestionCategory;
using Veldabex.BizObjects.Tas.Export.scorm;
using Veldabex.BizObjects.Tas.Certificate2;
using Veldabex.DataAccess.StoreProcedures;
using System.Text.Json;
using Veldabex.BizObjects.CRM.BOs;
using Veldabex.BizObjects.Settings;
using System.Data.Common;

namespace Veldabex.BizObjects.Tas.DataLayers
{
	public partial class DataLayerDb : DataLayer
	{
        /// <summary>
        /// Static logger shared by all instances of this partial class, named after the declaring
        /// type's full name; the exception handlers below write to it.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        #region Category

        /// <summary>
        /// Goes straight to the database loader with the caller's options; nothing is cached at
        /// this level, so every call rereads the tree.
        /// </summary>
        public override QuestionCategory GetQuestionCategory(Guid categoryId, SerializeOptions options)
        {
            return GetQuestionCategoryFromDatabase(categoryId, options);
        }

        /// <summary>
        /// Returns the id of the mandator's category with the given special purpose, creating the
        /// special-purpose structure when it is missing. Guid.Empty comes back for None, for a
        /// lookup that failed with an exception, and for a lookup that still finds nothing after
        /// creation.
        /// </summary>
        public override Guid GetSpecialQuestionCategoryId(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId)
        {
            QuestionCategory cat;
            // None is tested first so that FindSpecialQuestionCategory's true-with-null answer for
            // None never reaches the creation branch; otherwise a None request would build a new
            // structure.
            if (specialPurpose != QuestionCategory.QuestionCategorySpecialPurpose.None && FindSpecialQuestionCategory(mandator_id, specialPurpose, out cat))
            {
                // A successful lookup with no row means the mandator has no category for this
                // purpose; the branch builds a MandatorRoot whose id equals mandator_id and hangs
                // the five other purposes directly under it.
                if (cat == null)
                {
                    // create simple structure with a question root containing only one level of children
                    log.WarnFormat("Special purpose ({0}) category doesn't exist in GetSpecialQuestionCategoryId for mandatorId ({1})", specialPurpose, mandator_id);
                    QuestionCategory cat0 = this.CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.MandatorRoot);
                    cat0.AddChild(this.CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions));
                    cat0.AddChild(this.CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory));
                    cat0.AddChild(this.CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.ImportQuestions));
                    cat0.AddChild(this.CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree));
                    cat0.AddChild(this.CreateSpecialPurposeQuestionCategory(mandator_id, QuestionCategory.QuestionCategorySpecialPurpose.TopicGroups));
                    // The root and its attached children are handed to SaveQuestionCategory in one
                    // call with default SerializeOptions, together with the caller's userId.
                    this.SaveQuestionCategory(cat0, new SerializeOptions(), userId);

                    // look up again
                    QuestionCategory created;
                    // The second lookup rereads the database instead of using cat0, so the
                    // returned id is whatever the procedure now reports for this purpose.
                    if (FindSpecialQuestionCategory(mandator_id, specialPurpose, out created) && created != null)
                        return created.Id;
                    return Guid.Empty;
                }
                else
                {
                    return cat.Id;
                }
            }
            else
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Resolves the special category's id, creating it if needed, then loads it with a depth
        /// chosen by purpose; returns null when the id is Guid.Empty.
        /// </summary>
        public QuestionCategory GetSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, LongTermOperationFeedbackDelegate OnProgress, int userId)
        {
            var rootCategoryId = this.GetSpecialQuestionCategoryId(mandator_id, specialPurpose, userId);
            if (rootCategoryId == Guid.Empty)
            {
                return null;
            }
            else
            {
                var options = new SerializeOptions();
                // The progress delegate is optional; when it stays unset, the loader skips every
                // progress callback.
                if (OnProgress != null)
                {
                    options.OnProgress = OnProgress;
                }

                // DeletedQuestions loads with Depth 0, the flat and topic-group categories load
                // one level with Depth 1, and the tree and import categories set Recursive, which
                // the loader turns into @depth -1 whatever Depth holds.
                switch (specialPurpose)
                {
                    case QuestionCategorySpecialPurpose.DeletedQuestions:
                        options.Recursive = false;
                        options.Depth = 0;
                        break;
                    case QuestionCategorySpecialPurpose.FlatQuestionCategory:
                    case QuestionCategorySpecialPurpose.TopicGroups:
                        options.Recursive = false;
                        options.Depth = 1;
                        break;
                    case QuestionCategorySpecialPurpose.QuestionTree:
                    case QuestionCategorySpecialPurpose.ImportQuestions:
                        options.Recursive = true;
                        options.Depth = -1;
                        break;
                    default:
                        // do not load anything
                        break;
                }

                // The result is the root built by GetQuestionCategoryFromDatabase, or null if the
                // procedure returns no category rows; for MandatorRoot and other unlisted purposes
                // the options keep their constructor values.
                return this.GetQuestionCategory(rootCategoryId, options);
            }
        }

        /// <summary>
        /// Same as the four-argument overload, without progress reporting.
        /// </summary>
        public override QuestionCategory GetSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId)
        {
            return this.GetSpecialQuestionCategory(mandator_id, specialPurpose, null, userId);
        }

        /// <summary>
        /// find cat id with specific purpose in this mandator
        /// </summary>
        /// <param name="mandator_id"></param>
        /// <param name="specialPurpose"></param>
        /// <param name="cat"></param>
        /// <returns></returns>
        bool FindSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, out QuestionCategory cat)
        {
            // None counts as a successful lookup with no category, so callers must check both the
            // bool and cat.
            if (specialPurpose == QuestionCategory.QuestionCategorySpecialPurpose.None)
            {
                cat = null;
                return true;
            }

            // Only the first returned row is read, and only its "id" column; any further rows are
            // ignored.
            var dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@specialPurpose", (int)specialPurpose));

            try
            {
                var r = dbAccess.GetDataRows("sp_GetTasQuestionCategorySpecialPurpose", parameters);

                // True with cat null means the query ran but found nothing; this lets
                // GetSpecialQuestionCategoryId tell a missing category apart from a failed query.
                if (r.HasRows)
                {
                    r.Read();
                    // This query supplies just the id; the category object itself comes from
                    // GetSingleQuestionCategory.
                    cat = this.GetSingleQuestionCategory(new Guid(r["id"].ToString()));
                }
                else
                {
                    cat = null;
                }
                return true;
            }
            catch (Exception ee)
            {
                // The exception is not rethrown: the method logs it, sets cat to null and returns
                // false, and the finally block still closes the connection.
                log.Error("Caught Exception in FindSpecialQuestionCategory", ee);
                cat = null;
                return false;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Builds an unsaved category in memory; nothing is written until the caller saves it.
        /// </summary>
        QuestionCategory CreateSpecialPurposeQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose)
        {
            QuestionCategory cat = QuestionCategory.New();
            if (specialPurpose == QuestionCategorySpecialPurpose.MandatorRoot)
            {
                // The mandator root takes the mandator's own id as its category id, so the root
                // can be addressed by the mandator id alone.
                cat.Id = mandator_id;
            }
            cat.SpecialPurpose = specialPurpose;
            cat.MandatorId = mandator_id;
            // Creation time comes from DataLayer.DatabaseTime rather than the local clock.
            cat.Created = DataLayer.DatabaseTime;

            // Only four purposes get a localized name from a resource key; FlatQuestionCategory
            // and TopicGroups match no branch and keep a null Name.
            PlainMultilingualText pmt = null;
            if (specialPurpose == QuestionCategorySpecialPurpose.MandatorRoot)
            {
                pmt = ResourceString(mandator_id, "DataLayerDb.MandatorRoot");
            }
            else if (specialPurpose == QuestionCategorySpecialPurpose.DeletedQuestions)
            {
                pmt = ResourceString(mandator_id, "DataLayerDb.DeletedQuestions");
            }
            else if (specialPurpose == QuestionCategorySpecialPurpose.ImportQuestions)
            {
                pmt = ResourceString(mandator_id, "DataLayerDb.ImportedQuestions");
            }
            else if (specialPurpose == QuestionCategorySpecialPurpose.QuestionTree)
            {
                pmt = ResourceString(mandator_id, "DataLayerDb.QuestionTree");
            }
            cat.Name = pmt;

            return cat;
        }

        /// <summary>
        /// Builds a category tree from one call to sp_GetTasQuestionCategoryFull, reading up to six
        /// result sets from the same reader. The first set creates the nodes and the rest enrich
        /// nodes already in the existing dictionary. Returns the first category row read, or null
        /// if there were none; any exception is logged with the category id and rethrown.
        /// </summary>
        public QuestionCategory GetQuestionCategoryFromDatabase(Guid category_id, SerializeOptions options)
        {
            LongTermOperationFeedbackDelegate onProgress = options.OnProgress;
            int count = 0;
            // total counts progress steps: it starts at 3 and grows by one for each extra result
            // set read. For example the first report is 100*1/3 = 33, and after the seminar set
            // count is 3 and total 4, giving 75.
            int total = 3;


            // Recursive overrides Depth and always sends @depth -1; otherwise Depth is passed as
            // given.
            int depth = options.Recursive ? -1 : options.Depth;

            // STEP 1 : get categories

            DbAccess dbAccess = new DbAccess();
            // The first row read becomes founder, so the procedure must list the requested
            // category before its descendants.
            QuestionCategory founder = null;
            // Maps every category id read so far to its object, for parent lookup while building
            // and for attaching data from the later result sets. Dictionary.Add throws on a
            // repeated id, which ends the load through the catch below.
            Dictionary<Guid, QuestionCategory> existing = new Dictionary<Guid, QuestionCategory>();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@category_id", category_id));
            parameters.Add(new SqlParameter("@depth", depth));
            try
            {

                count++;
                if (onProgress != null)
                    onProgress(this, false, 100 * count / total, ":AdminQuestionsImport.LoadingQuestionTree", null);

                // STEP 1 : GET THE CATEGORIES
                StopWatch ww = new StopWatch();
                // All result sets come from this one call and are consumed in order with
                // NextResult, so the order of the blocks below must match the procedure's output.
                SqlDataReader r = dbAccess.GetDataRows("sp_GetTasQuestionCategoryFull", parameters);

                // RecordsAffected serves only as the divisor of the per-row progress share.
                int recordsAffected = r.RecordsAffected;
                int recordsAffectedCount = 0;

                while (r.Read())
                {
                    recordsAffectedCount++;
                    // the type of category determines the subclass
                    int categoryType = int.Parse(r["categoryType"].ToString());
                    QuestionCategory cat = null;
                    Guid creationId = new Guid(r["creation_id"].ToString());
                    // Only the four listed category types produce an object; each maps to its own
                    // subclass, created with the row's creation_id.
                    switch ((QuestionCategoryTypes)categoryType)
                    {
                        case QuestionCategoryTypes.Basic: cat = QuestionCategory.New(creationId); break;
                        case QuestionCategoryTypes.Seminar: cat = QuestionCategorySeminar.New(creationId); break;
                        case QuestionCategoryTypes.Topic: cat = QuestionCategoryTopic.New(creationId); break;
                        case QuestionCategoryTypes.LearningTarget: cat = QuestionCategoryLearningTarget.New(creationId); break;
                    }

                    cat.Id = new Guid(r["id"].ToString());
                    cat.MandatorId = new Guid(r["mandator_id"].ToString());
                    // DBNull.ToString() yields an empty string, so the comparisons with "" in this
                    // loop detect NULL columns; a NULL parent leaves ParentId unset here.
                    if (r["parent_id"].ToString() != "")
                        cat.ParentId = new Guid(r["parent_id"].ToString());
                    // Name, short description and description each trigger a separate GetResources
                    // query when their resource id is present, so every node can cost up to three
                    // extra database calls.
                    if (r["name_resource_id"].ToString() == "")
                        cat.Name = null;
                    else
                        cat.Name = GetResources(new Guid(r["name_resource_id"].ToString()));
                    // The purpose is stored as an int and cast back to the enum without range
                    // checking.
                    cat.SpecialPurpose = (QuestionCategorySpecialPurpose)int.Parse(r["specialPurpose"].ToString());
                    cat.InternalName = r["internal_name"].ToString();
                    if (r["shortDesc_resource_id"].ToString() == "")
                        cat.ShortDescription = null;
                    else
                        cat.ShortDescription = GetResources(new Guid(r["shortDesc_resource_id"].ToString()));

                    if (r["desc_resource_id"].ToString() == "")
                        cat.Description = null;
                    else
                        cat.Description = GetResources(new Guid(r["desc_resource_id"].ToString()));

                    if (r["createdBy_user_id"].ToString() == "")
                        cat.CreatedByUserId = null;
                    else
                        cat.CreatedByUserId = int.Parse(r["createdBy_user_id"].ToString());

                    if (r["modifiedBy_user_id"].ToString() == "")
                        cat.ModifiedByUserId = null;
                    else
                        cat.ModifiedByUserId = int.Parse(r["modifiedBy_user_id"].ToString());

                    if (r["created"].ToString() == "")
                        cat.Created = null;
                    else
                        cat.Created = (DateTime)r["created"];

                    if (r["modified"].ToString() == "")
                        cat.Modified = null;
                    else
                        cat.Modified = (DateTime)r["modified"];

                    // HasChildren comes from the stored children count, not from the children
                    // attached in this load; any count above 0 sets it.
                    if (r["children"].ToString() == "")
                        cat.HasChildren = false;
                    else
                        cat.HasChildren = int.Parse(r["children"].ToString()) > 0;

                    // Later rows are attached only when their parent was already read; a row whose
                    // parent has not appeared yet stays in existing without a parent link.
                    if (founder == null)
                        founder = cat;
                    else
                    {
                        if (existing.ContainsKey(cat.ParentId))
                            existing[cat.ParentId].AddChild(cat);
                    }

                    existing.Add(cat.Id, cat);
                    // Per-row share added to the step value: with count 1, total 3,
                    // recordsAffected 30 and the 15th row, 100*1/3 + 100*15/30/3 = 33 + 16 = 49 in
                    // integer arithmetic.
                    if (onProgress != null)
                        onProgress(this, false, 100 * count / total + 100 * recordsAffectedCount / recordsAffected / total, ":AdminQuestionsImport.LoadingQuestionTree2", null);
                }

                // Each following block runs only if the procedure returned that result set. Rows
                // whose category id is not in existing, or whose category is not of the expected
                // subclass, are skipped.
                if (r.NextResult())
                {
                    count++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * count / total, null, null);
                    // STEP 2 : assign SEMINAR INFO
                    while (r.Read())
                    {
                        Guid category_id2 = new Guid(r["questionCategory_id"].ToString());
                        if (existing.ContainsKey(category_id2))
                        {
                            QuestionCategorySeminar cat2 = existing[category_id2] as QuestionCategorySeminar;
                            if (cat2 != null)
                            {
                                // lockedForTests is unboxed as an int and turned into a bool by
                                // IntToBool, so 0 is false and anything else true.
                                cat2.LockedForTests = IntToBool((int)r["lockedForTests"]);

                                // A NULL catalog name becomes string.Empty, never null.
                                if (r["CatalogName"].ToString() == "")
                                {
                                    cat2.CatalogName = string.Empty;
                                }
                                else
                                {
                                    cat2.CatalogName = r["CatalogName"].ToString();
                                }
                            }
                        }
                    }
                    // count and total both rise after the set is read, so count stays one below
                    // total and the value never reaches 100; 3 of 4 gives 75.
                    count++;
                    total++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * count / total, null, null);
                }

                #region READ SUBJECT GROUP


                if (r.NextResult())
                {
                    while (r.Read())
                    {
                        Guid category_id2 = new Guid(r["questionCategory_id"].ToString());
                        if (existing.ContainsKey(category_id2))
                        {
                            QuestionCategoryTopic cat2 = existing[category_id2] as QuestionCategoryTopic;

                            // A NULL subject group id leaves SubjectGroup untouched. Otherwise the
                            // group is loaded on its own with GetSingleQuestionCategory rather
                            // than taken from existing, so it need not belong to this tree.
                            if (cat2 != null && r["subjectGroupQuestionCategory_id"].ToString() != "")
                            {
                                Guid subjectGroupQuestionCategory_id = new Guid(r["subjectGroupQuestionCategory_id"].ToString());
                                cat2.SubjectGroup = GetSingleQuestionCategory(subjectGroupQuestionCategory_id);
                            }
                        }
                    }
                    count++;
                    total++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * count / total, null, null);
                }
                #endregion


                #region READ LEARNING TARGET
                if (r.NextResult())
                {
                    while (r.Read())
                    {
                        Guid pCategoryId = new Guid(r["questionCategory_id"].ToString());
                        if (existing.ContainsKey(pCategoryId))
                        {
                            QuestionCategoryLearningTarget cat = existing[pCategoryId] as QuestionCategoryLearningTarget;
                            if (cat != null)
                            {
                                // A NULL weighting maps to null; any other value is parsed as an
                                // int.
                                if (r["weighting"].ToString() == "")
                                {
                                    cat.Weighting = null;
                                }
                                else
                                {
                                    cat.Weighting = int.Parse(r["weighting"].ToString());
                                }
                            }
                        }
                    }
                    count++;
                    total++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * count / total, null, null);
                }
                #endregion

                #region READ LEARNING RECOMENDATIONS


                if (r.NextResult())
                {
                    while (r.Read())
                    {
                        // This set keys on category_id rather than questionCategory_id; each row
                        // adds one recommendation, so a learning target can collect several.
                        Guid category_id2 = new Guid(r["category_id"].ToString());
                        if (existing.ContainsKey(category_id2))
                        {
                            QuestionCategoryLearningTarget cat2 = existing[category_id2] as QuestionCategoryLearningTarget;

                            if (cat2 != null)
                            {
                                LearningRecommendation lr = LearningRecommendation.New();
                                lr.Id = new Guid(r["id"].ToString());

                                // sco_id is kept as text, while wbt_id must parse as a Guid.
                                lr.ScoId = r["sco_id"].ToString();

                                lr.WbtId = new Guid(r["wbt_id"].ToString());
                                cat2.LearningRecommendations.Add(lr);
                            }
                        }
                    }
                    count++;
                    total++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * count / total, null, null);
                }
                #endregion


                #region Polls and RealQuestions

                if (r.NextResult())
                {
                    while (r.Read())
                    {
                        Guid category_id2 = new Guid(r["category_id"].ToString());
                        if (existing.ContainsKey(category_id2))
                        {
                            QuestionCategory cat2 = existing[category_id2];
                            if (cat2 != null)
                            {
                                Guid question_id = new Guid(r["question_id"].ToString());
                                // A bit column's ToString() is "True" or "False", so only a true
                                // pollOnly lands in PollIds; false and NULL both go to
                                // RealQuestionIds.
                                if (r["pollOnly"].ToString() == "True")
                                    cat2.PollIds.Add(question_id);
                                else
                                    cat2.RealQuestionIds.Add(question_id);
                            }
                        }
                    }
                    count++;
                    total++;
                    if (onProgress != null)
                        onProgress(this, false, 100 * count / total, null, null);
                }

                #endregion
            }

            catch (Exception e)
            {
                // Logs with the requested id and rethrows the original exception, so callers still
                // see the failure; finally then closes the connection.
                log.Error("DataLayerDb.GetQuestionCategoryFromDatabase(" + category_id.ToString() + ") ", e);
                throw;
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            // Null when the first result set had no rows.
            return founder;
        }

        #endregion

        #region Permissions
        #region SP_GetTasPermissionsByObjectId
        /// <summary>
        /// Returns one PermissionInfo per row for the object, or an empty list when the procedure's
        /// result code is nonzero or no rows exist. There is no catch, so exceptions reach the
        /// caller after the connection is closed.
        /// </summary>
        public override List<PermissionInfo> GetPermissions(Guid objectId)
        {
            List<PermissionInfo> pInfos = new List<PermissionInfo>();

            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@object_id", objectId));
            try
            {
                DataSet myDS = null;
                // The int result counts as success only when it equals 0; myDS is read only in
                // that case.
                int ret = dbAccess.GetDataSetRows(out myDS, "sp_GetTasPermissionsByObjectId", parameters);
                if (ret == 0)
                {
                    foreach (DataRow r in myDS.Tables[0].Rows)
                    {
                        // Direct unboxing needs userId, allowed and allowed_at_children to be
                        // non-NULL; a DBNull value throws InvalidCastException.
                        int userId = (int)r["userId"];
                        bool allowed = (bool)r["allowed"];
                        bool allowed_at_children = (bool)r["allowed_at_children"];
                        PermissionInfo pInfo = new PermissionInfo(userId, allowed, allowed_at_children);
                        pInfos.Add(pInfo);
                    }
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return pInfos;
        }

        /// <summary>
        /// Reads all permissions of the object through the same procedure as GetPermissions and
        /// picks, in memory, the first row whose userId matches. Returns null when no row matches
        /// or the result code is nonzero.
        /// </summary>
        public override PermissionInfo GetPermission(Guid objectId, int userId)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@object_id", objectId));

            try
            {
                DataSet myDS = null;
                int ret = dbAccess.GetDataSetRows(out myDS, "sp_GetTasPermissionsByObjectId", parameters);
                if (ret == 0)
                {

                    foreach (DataRow r in myDS.Tables[0].Rows)
                    {
                        int u_id = (int)r["userId"];
                        if (u_id == userId)
                        {
                            bool allowed = (bool)r["allowed"];
                            bool allowed_at_children = (bool)r["allowed_at_children"];
                            // Returning inside the try still runs the finally block, so the
                            // connection is closed on this path too.
                            return new PermissionInfo(u_id, allowed, allowed_at_children);
                        }
                    }
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }
        #endregion

        #region SP_SaveTasPermission
        /// <summary>
        /// Sends both permission flags for the object and user to sp_SaveTasPermission; the Execute
        /// result is ignored.
        /// </summary>
        public override void SavePermission(Guid objectId, int userId, bool permitted, bool permittedAtChildren)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@object_id", objectId));
            parameters.Add(new SqlParameter("@user_id", userId));
            parameters.Add(new SqlParameter("@permitted", permitted));
            parameters.Add(new SqlParameter("@permitted_at_children", permittedAtChildren));
            try
            {
                dbAccess.Execute("sp_SaveTasPermission", parameters);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        #region Delete Permission Physical

        /// <summary>
        /// Returns true when Execute reports a nonzero value and false for zero; exceptions
        /// propagate after the connection is closed.
        /// </summary>
        public override bool DeleteTasPermissionPhysical(Guid objectId, int userId)
        {



            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@object_id", objectId));
            parameters.Add(new SqlParameter("@user_id", userId));
            int ret = 0;
            try
            {
                ret = dbAccess.Execute("sp_DeleteTasPermissionPhysical", parameters);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return ret != 0;
        }
        #endregion

        #endregion

        #region Resource LOW-LEVEL METHODES

        /// <summary>
        /// Rejects Guid.Empty before touching the database, then runs
        /// sp_DeleteResourceStringPhysical with the id.
        /// </summary>
        void DeleteResourceStringPhysical(Guid resource_id)
        {
            if (resource_id == Guid.Empty)
                throw new ArgumentException("resource_id musn't be empty");

            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@resource_id", resource_id));
            try
            {
                dbAccess.Execute("sp_DeleteResourceStringPhysical", parameters);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

        }

        // NOTE: assumes that resource has been deleted physically
        bool CreateResources(Guid resource_id, PlainMultilingualText pmt)
        {
            // result ends up true when at least one language's save returned 0. It stays false for
            // a null text, for a text with no languages, or when no save returned 0.
            bool result = false;
            // The id check comes before the null check, so an empty id throws even when there is
            // nothing to save.
            if (resource_id == Guid.Empty)
                throw new ArgumentException("resource_id musn't be empty");

            if (pmt == null)
                return result;

            // Each language gets its own DbAccess in a using block, so every save opens and
            // disposes its own access object.
            foreach (var l in pmt.GetLanguages())
            {
                using (DbAccess dbAccess = new DbAccess())
                {

                    var text = pmt.GetText(l);
                    List<SqlParameter> parameters = new List<SqlParameter>();
                    parameters.Add(new SqlParameter("@resource_id", resource_id));
                    parameters.Add(new SqlParameter("@language_id", l));
                    parameters.Add(new SqlParameter("@text", text));

                    int ret = dbAccess.Execute("sp_SaveResourceString", parameters);
                    if (ret == 0) result = true;

                }
            }

            return result;
        }

        // NOTE: assumes that resource has been deleted physically
        void CreateRichResources(Guid resource_id, MultilingualText pmt)
        {
            // Same checks and procedure as CreateResources, but for rich MultilingualText and
            // without reporting a result.
            if (resource_id == Guid.Empty)
                throw new ArgumentException("resource_id musn't be empty");

            if (pmt == null)
                return;
            // One DbAccess serves all languages, and its connection is closed after each
            // language's save.
            DbAccess dbAccess = new DbAccess();
            foreach (var l in pmt.GetLanguages())
            {
                try
                {
                    var text = pmt.GetText(l);
                    List<SqlParameter> parameters = new List<SqlParameter>();
                    parameters.Add(new SqlParameter("@resource_id", resource_id));
                    parameters.Add(new SqlParameter("@language_id", l));
                    parameters.Add(new SqlParameter("@text", text));
                    dbAccess.Execute("sp_SaveResourceString", parameters);
                }
                finally
                {
                    dbAccess.CloseConnection();
                }
            }

        }

        /// <summary>
        /// Maps 0 to false and any other value, negatives included, to true.
        /// </summary>
        bool IntToBool(int i)
        {
            if (i == 0) return false;

            return true;
        }
        #endregion
        #region Resources

        /// <summary>
        /// Returns a new PlainMultilingualText holding one text per row of sp_GetResourceStrings;
        /// when the id has no rows the object is empty, never null.
        /// </summary>
        public PlainMultilingualText GetResources(Guid resource_id)
        {
            PlainMultilingualText pmt = new PlainMultilingualText();
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@resource_id", resource_id));
            try
            {
                SqlDataReader r = dbAccess.GetDataRows("sp_GetResourceStrings", parameters);
                while (r.Read())
                {
                    // Text and Language_ID are cast directly, so a NULL in either column throws
                    // InvalidCastException.
                    pmt.AddText((string)r["Text"], (int)r["Language_ID"]);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return pmt;
        }

        /// <summary>
        /// Same query as GetResources, but collects into a MultilingualText for rich content.
        /// </summary>
        public MultilingualText GetRichResources(Guid resource_id)
        {
            MultilingualText pmt = new MultilingualText();
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@resource_id", resource_id));
            try
            {
                SqlDataReader r = dbAccess.GetDataRows("sp_GetResourceStrings", parameters);
                while (r.Read())
                {
                    pmt.AddText((string)r["Text"], (int)r["Language_ID"]);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return pmt;
        }

        #endregion

        #region Statistics

        public override DataTable GetStatsTestSessions(Guid? testSession_id)
        {
            // Passes no language, so only the optional session id reaches the procedure.
            return this.GetStatsTestSessions(testSession_id, null);
        }

        /// <summary>
        /// Each filter is sent only when it has a value; with both null the procedure is called
        /// without parameters. Returns the first table of the result.
        /// </summary>
        public DataTable GetStatsTestSessions(Guid? testSessionId, int? languageId)
        {
            var dbAccess = new DbAccess();
            var parameters = new List<SqlParameter>();

            if (testSessionId.HasValue)
            {
                parameters.Add(new SqlParameter("@testSession_id", testSessionId.Value));
            }

            if (languageId.HasValue)
            {
                parameters.Add(new SqlParameter("@language_id", languageId.Value));
            }

            try
            {
                var ds = dbAccess.GetDataSetRows("sp_GetTasStatsTestSessions", parameters);
                return ds.Tables[0];
            }

            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public DataTable GetStatsTestSessions()
        {
            // Calls the one-argument overload with a null id, so no @testSession_id is sent.
            return this.GetStatsTestSessions(null);
        }


        #endregion


        #region TestSessiondelete

        /// <summary>
        /// Deletes a test session's statistics through DeleteTasStatsTestSessionPhysical after
        /// reading its stats row.
        /// </summary>
        public void DeleteStatsTestSession(Guid testsession_id)
        {
            DataTable dt = GetStatsTestSessions(testsession_id);
            if (dt != null && dt.Rows.Count > 0)
            {
                CommonHelper.GetInt(dt.Rows[0]["user_id"], 0);
                CommonHelper.GetGuid(dt.Rows[0]["test_id"].ToString());
            }

            // The physical delete runs whether or not the lookup above found a row.
            this.DeleteTasStatsTestSessionPhysical(testsession_id);
        }

        /// <summary>
        /// Runs sp_DeleteTasStatsTestSessionPhysical for the id; the Execute result is ignored and
        /// exceptions propagate after the connection is closed.
        /// </summary>
        void DeleteTasStatsTestSessionPhysical(Guid testsession_id)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@testSession_id", testsession_id));
            try
            {
                dbAccess.Execute("sp_DeleteTasStatsTestSessionPhysical", parameters);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        #region QAdmin
        /// <summary>
        /// Returns the first table from sp_GetUsersByModule for the module; exceptions propagate
        /// after the connection is closed.
        /// </summary>
        public DataTable GetUsersByModule(Guid module_id)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@module_id", module_id));
            try
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetUsersByModule", parameters);
                return ds.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        #region DoTas
        /// <summary>
        /// Builds a filtered query over test sessions and target groups and returns the first table
        /// of the result. The nullable filters are sent only when set, while the current user, both
        /// id lists, the sort order and the manager and authorization flags are always sent.
        /// </summary>
        public DataTable GetStatsTestSessionsAssignedToTargetGroup(int currentUserId, Guid? mandator_id, int? targetGroup_id, Guid? test_id, List<Guid> orgUnitIds, bool includeOnlyOULeafManagers, bool isAuthorizedForAllTgsContent, List<int> targetGroupIds, DateTime? start, DateTime? end, bool? assigned, bool sortAscending, bool? visible)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The current user id gets an explicit SqlDbType.Int, while the other parameters take
            // their types from their values.
            var p1 = new SqlParameter("@current_user_id", SqlDbType.Int);
            p1.Value = currentUserId;
            parameters.Add(p1);
            if(mandator_id.HasValue)
                parameters.Add(new SqlParameter("@mandator_id", mandator_id.Value));
            if (targetGroup_id.HasValue)
                parameters.Add(new SqlParameter("@targetGroup_id", targetGroup_id.Value));

            if (test_id.HasValue)
                parameters.Add(new SqlParameter("@test_id", test_id.Value));
            
            // Both id lists are always added, each built by DbUtil.Param, even when a list is
            // empty.
            SqlParameter tableOuId = DbUtil.Param("@orgUnitIds", orgUnitIds);
            parameters.Add(tableOuId);
            SqlParameter tableTgId = DbUtil.Param("@targetGroupIds", targetGroupIds);
            parameters.Add(tableTgId);
            //FILTER BY DATES
            if (start.HasValue)
                parameters.Add(new SqlParameter("@start", start));
            if (end.HasValue)
                parameters.Add(new SqlParameter("@end", end));
            if (assigned.HasValue)
                parameters.Add(new SqlParameter("@assigned", assigned));
            // includeOnlyOULeafManagers is sent under the name @childManagersOnly; these three
            // flags always get explicit values.
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));
            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));
            // visible is sent only when set, using .Value like the id filters above.
            if (visible.HasValue)
                parameters.Add(new SqlParameter("@visible", visible.Value));
            try
            {
                var r = dbAccess.GetDataSetRows("sp_GetTasStatsTestSessionsAssignedToTargetGroup", parameters);
                return r.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion
    }
}
