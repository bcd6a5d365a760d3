/*
 * Learning recommendations for test sessions. Stored procedures return wbt id and sco id rows,
 * which the readers group into one entry per wbt holding distinct sco ids, in one variant with a
 * passed value per sco and a block flag per wbt. GetLearningRecommendationsLD turns this into a
 * display table, or, for test-only mandators, into a list of learning target names.
 * UpdateAllLearningRecommendations collects the learning targets of the question tree with the
 * catalog name of the seminar above them. UpdateLearningRecommendations then drops entries without
 * a display path, adds catalog entries and saves the changed categories.
 */
using System;
using System.Collections.Generic;
using System.Data;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Users;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb
    {
        /// <summary>
        /// Runs the update procedure for the mandator and returns through testSessionsUpdated the
        /// value Execute returns. If the call throws, the exception propagates after the connection
        /// closes.
        /// </summary>
        public void UpdateTestSessonLearningRecommendations(Guid mandatorId, out int testSessionsUpdated, int userId)
        {
            DbAccess dbAcc = new DbAccess();
            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@mandatorId", mandatorId));
            try
            {
                testSessionsUpdated = dbAcc.Execute("sp_UpdateTestSessonLearningRecommendations", sqlParams);
            }
            finally
            {
                dbAcc.CloseConnection();
            }
        }

        // this method is like GetPossibleLearningRecommendations, but takes learningtargets with more than 100% into account
        // it returns a dictionary with wbt's etc where the learner as some valid learning recommendations
        public override Dictionary<Guid, List<string>> GetLearningRecommendations(Guid testSession_id, int? user_id)
        {
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@testSession_id", testSession_id));
            // @user_id is sent only when a value is given; for null the procedure gets no user
            // parameter at all.
            if (user_id.HasValue)
            {
                sqlParams.Add(new System.Data.SqlClient.SqlParameter("@user_id", user_id));
            }
            

            Dictionary<Guid, List<string>> entries = new Dictionary<Guid, List<string>>();

            try
            {

                System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetLearningRecommendationsByTestSession", sqlParams);
                while (dataReader.Read())
                {
                    string wbtsIdStr = dataReader["wbt_Id"].ToString();
                    Guid wbt_Id = Guid.Empty;
                    try
                    {
                        wbt_Id = new Guid(wbtsIdStr);
                    }
                    catch { } // nothing to do here since wbt_Id is already empty when the current value is not a guid

                    // Rows are grouped by wbt: each wbt gets one list, and a sco id is added only
                    // once, in first-seen order. Example: rows (A,s1), (A,s1), (B,s2) give A→[s1]
                    // and B→[s2].
                    if (wbt_Id != Guid.Empty)
                    {
                        string sco_Id = dataReader["sco_Id"].ToString();
                        if (!entries.ContainsKey(wbt_Id))
                        {
                            entries.Add(wbt_Id, new List<string>());
                        }
                        if (!entries[wbt_Id].Contains(sco_Id))
                        {
                            entries[wbt_Id].Add(sco_Id);
                        }
                    }
                }
            }
            finally
            {
                dbAcc.CloseConnection();
            }
            return entries;
        }

        /// <summary>
        /// Returns a table of the learning recommendations of a test session for display.
        /// For learners of a test-only mandator only the names of the learning targets are listed.
        /// </summary>
        public DataTable GetLearningRecommendationsLD(AppUser user, Guid testSession_id, out Dictionary<Guid, bool> wbtsBlocked)
        {
            // All nine columns are strings; rows are appended in display order.
            DataTable tblLR = new DataTable();
            tblLR.Columns.Add("themeName", typeof(string));
            tblLR.Columns.Add("entryName", typeof(string));
            tblLR.Columns.Add("entryUrl", typeof(string));
            tblLR.Columns.Add("themeWidth", typeof(string));
            tblLR.Columns.Add("themeHeight", typeof(string));
            tblLR.Columns.Add("wbtGuid", typeof(string));
            tblLR.Columns.Add("identifier", typeof(string));
            tblLR.Columns.Add("isModuleItemBlocked", typeof(string));
            tblLR.Columns.Add("greenMark", typeof(string));

            // Set here so the out value is an empty dictionary on the test-only branch, which
            // never reads block state.
            wbtsBlocked = new Dictionary<Guid, bool>();

            if (!user.Mandator.TasOnly)
            {
                // GetLearningRecommendationsWithStatus writes wbtsBlocked for every wbt key it
                // returns, so the indexer below finds each one.
                Dictionary<Guid, Dictionary<string, int>> recommendations = GetLearningRecommendationsWithStatus(testSession_id, user.UserId, out wbtsBlocked);
                Dictionary<Guid, DataTable> structures = new Dictionary<Guid, DataTable>();

                foreach (Guid wbtId in recommendations.Keys)
                {
                    DataRow theme = BOTheme.SelectByID(wbtId.ToString(), user.UserId);
                    // A wbt counts as available only when it is not blocked and BOItems reports it
                    // connected and not blocked for the user. This flag is written into
                    // isModuleItemBlocked of the header row and of each entry row.
                    bool isAvailable = !wbtsBlocked[wbtId] && BOItems.IsWbtOrDocumentConnectedAndNotBlockedForUser(user.UserId, wbtId);
                    DataRow row;

                    // The first visit of a wbt adds a header row with its learner title. Every wbt
                    // after the first is preceded by an empty separator row. The wbt's structure
                    // is loaded once and kept in structures. Example: wbt A with s1 and s2, and
                    // wbt B with s3, give the rows A, s1, s2, blank, B, s3.
                    if (!structures.ContainsKey(wbtId))
                    {
                        // empty row as separator between the wbts
                        if (structures.Count > 0)
                        {
                            tblLR.Rows.Add(tblLR.NewRow());
                        }
                        row = tblLR.NewRow();
                        tblLR.Rows.Add(row);
                        DataTable structure = BOTheme.SelectStructure(wbtId, false);
                        structures.Add(wbtId, structure);
                        row["themeName"] = theme["titleForLearners"];
                        row["isModuleItemBlocked"] = isAvailable;
                    }

                    foreach (string scoId in recommendations[wbtId].Keys)
                    {
                        row = tblLR.NewRow();
                        tblLR.Rows.Add(row);
                        row["isModuleItemBlocked"] = isAvailable;
                        // The sco is looked up in the wbt structure by identifier. Single quotes
                        // are doubled so the value stays a literal inside the DataTable.Select
                        // filter.
                        DataRow[] items = structures[wbtId].Select(string.Format("identifier='{0}'", scoId.Replace("'", "''")));
                        row["entryName"] = items.Length != 0 ? items[0]["title"].ToString() : "";
                        // Available entries carry the theme size and the wbt id. A sco found in
                        // the structure also gets its identifier; one not found falls back to the
                        // theme title and gets no identifier. Unavailable entries get only a name,
                        // again falling back to the theme title.
                        if (isAvailable)
                        {
                            if (row["entryName"].ToString() == "")
                            {
                                row["entryName"] = theme["titleForLearners"].ToString();
                                row["themeHeight"] = theme["themeHeight"];
                                row["themeWidth"] = theme["themeWidth"];
                                row["wbtGuid"] = wbtId.ToString();
                            }
                            else
                            {
                                row["themeHeight"] = theme["themeHeight"];
                                row["themeWidth"] = theme["themeWidth"];
                                row["wbtGuid"] = wbtId.ToString();
                                row["identifier"] = scoId;
                            }
                        }
                        else if (row["entryName"].ToString() == "")
                        {
                            row["entryName"] = theme["titleForLearners"].ToString();
                        }
                        // greenMark takes the passed value read for that sco.
                        row["greenMark"] = recommendations[wbtId][scoId];
                    }
                }
            }
            else
            {
                // Test-only mandators get one row per learning target id whose category loads as
                // QuestionCategoryLearningTarget, named in the user's language. Null or other
                // category types are skipped.
                List<Guid> learningTargetIds = GetLearningTargetIds(testSession_id);
                foreach (Guid learningTargetId in learningTargetIds)
                {
                    QuestionCategory qc = GetSingleQuestionCategory(learningTargetId);
                    if (qc != null && qc is QuestionCategoryLearningTarget)
                    {
                        DataRow row = tblLR.NewRow();
                        tblLR.Rows.Add(row);
                        row["entryName"] = qc.Name.GetText(user.LanguageId);
                    }
                }
            }
            return tblLR;
        }

        /// <summary>
        /// This method returns a dictionary with the wbt's and sco's (with the green marks information) of all learning recommendetaions of a current test
        /// The information about valid / not valid within a learning target is ignored!
        /// It is possible, that both valid and not valid entries for one learning target are included in the returned dictionary!
        /// </summary>
        /// <param name="testSession_Id"></param>
        /// <returns>Dictionary GUID ==> Dictionary (scoId ==> passed-databasview, value is instance of BizObjectsDb)</returns>
        public Dictionary<Guid, Dictionary<string, int>> GetLearningRecommendationsWithStatus(Guid testSession_id, int user_id, out Dictionary<Guid, bool> wbtsBlocked)
        {
            // Reads the same procedure as GetLearningRecommendations, but always with a user id,
            // and also keeps the passed value of each sco.
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@testSession_id", testSession_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@user_id", user_id));

            Dictionary<Guid, Dictionary<string, int>> entries = new Dictionary<Guid, Dictionary<string, int>>();
            wbtsBlocked = new Dictionary<Guid, bool>();
            try
            {
                System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetLearningRecommendationsByTestSession", sqlParams);
                while (dataReader.Read())
                {
                    Guid wbt_Id = CommonHelper.GetGuid(dataReader["wbt_Id"]);
                    if (wbt_Id != Guid.Empty)
                    {
                        string sco_Id = dataReader["sco_Id"].ToString();
                        if (!entries.ContainsKey(wbt_Id))
                        {
                            entries.Add(wbt_Id, new Dictionary<string, int>());
                        }
                        // For a sco seen twice only the first row's passed value is kept; GetInt
                        // is given 0 as its fallback.
                        if (!entries[wbt_Id].ContainsKey(sco_Id))
                        {
                            entries[wbt_Id].Add(sco_Id, CommonHelper.GetInt(dataReader["passed"], 0));
                        }
                        // The block flag is overwritten by each row of the wbt, so the last row
                        // read decides. DBNull and any value other than 1 count as not blocked.
                        if (dataReader["isModuleItemBlocked"] == DBNull.Value)
                            wbtsBlocked[wbt_Id] = false;
                        else
                            wbtsBlocked[wbt_Id] = Convert.ToInt32(dataReader["isModuleItemBlocked"]) == 1;
                    }
                }
            }
            finally
            {
                dbAcc.CloseConnection();
            }

            return entries;
        }


        /// <summary>
        /// This method returns a list of LT ids, which are directly connected to the underlying test and a user is assigned to.
        /// </summary>
        /// <param name="testSession_Id"></param>
        /// <returns></returns>
        public List<Guid> GetLearningTargetIds(Guid testSession_id)
        {
            // Ids that fail to parse stay empty and are skipped. Duplicates are dropped, so the
            // list holds each target once, in first-seen order.
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@testSession_id", testSession_id));

            List<Guid> entries = new List<Guid>();
            try
            {
                System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetLearningTargetIdsByTestSession", sqlParams);
                while (dataReader.Read())
                {
                    Guid questionCategory_id = Guid.Empty;
                    try
                    {
                        questionCategory_id = new Guid(dataReader["questionCategory_id"].ToString());
                    }
                    catch{}

                    if (questionCategory_id != Guid.Empty && !entries.Contains(questionCategory_id))
                    {
                        entries.Add(questionCategory_id);
                    }
                }
            }
            finally
            {
                dbAcc.CloseConnection();
            }
            return entries;
        
        
        }

        public bool ExistLRforUser(Guid test_id, int user_id, bool all)
        {
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@test_id", test_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@user_id", user_id));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@all", all));
           

            int result = 0;
            try
            {
                result = dbAcc.Execute("fn_ExistLRforUser", sqlParams);
            }
            finally
            {
                dbAcc.CloseConnection();
            }
            return result == 1;
        }

        /// <summary>
        /// Test-level counterpart of GetLearningRecommendations, with no session or user. Rows are
        /// grouped the same way into wbt → distinct sco ids, and rows whose wbt_Id GetGuid turns
        /// into Guid.Empty are skipped.
        /// </summary>
        public Dictionary<Guid, List<string>> GetPossibleLearningRecommendations(Guid testId)
        {
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@test_id", testId));

            Dictionary<Guid, List<string>> entries = new Dictionary<Guid, List<string>>();
            try
            {
                System.Data.SqlClient.SqlDataReader dataReader = dbAcc.GetDataRows("sp_GetLearningRecommendationsByTest", sqlParams);
                while (dataReader.Read())
                {
                    Guid wbt_Id = CommonHelper.GetGuid(dataReader["wbt_Id"]);
                    if (wbt_Id != Guid.Empty)
                    {
                        string sco_Id = dataReader["sco_Id"].ToString();
                        if (!entries.ContainsKey(wbt_Id))
                        {
                            entries.Add(wbt_Id, new List<string>());
                        }
                        if (!entries[wbt_Id].Contains(sco_Id))
                        {
                            entries[wbt_Id].Add(sco_Id);
                        }
                    }
                }
            }
            finally
            {
                dbAcc.CloseConnection();
            }
            return entries;
        }

        /* gets datasource of name,url(starturl), width, heigth(passendmarkierung), ref-id and module.Id/item.identifierref/DocLnk.Id
         * 
         * missing titleForLearners, therefore special tablename eLearningParts
         */
        public DataTable GetLearningRecommendations(int userId, int languageId, int? records, bool ? excludePassedTests)
        {
            DbAccess dbAcc = new DbAccess();

            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@user_id", userId));
            sqlParams.Add(new System.Data.SqlClient.SqlParameter("@language_id", languageId));
            // When records is null, zero or negative, int.MaxValue is sent as the page size.
            // Example: records 20 sends 20, and records 0 sends int.MaxValue.
            if (records.HasValue && records.Value > 0)
            {
                sqlParams.Add(new System.Data.SqlClient.SqlParameter("@recordsPerPage", records.Value));
            }
            else
            {
                sqlParams.Add(new System.Data.SqlClient.SqlParameter("@recordsPerPage", int.MaxValue));
            }

            // bool.GetHashCode returns 1 for true and 0 for false, so the procedure gets 1 or 0;
            // null is sent as 0, the same as false.
            if (excludePassedTests != null)
            {
                sqlParams.Add(new System.Data.SqlClient.SqlParameter("@excludePassedTests", excludePassedTests.Value.GetHashCode()));
            }
            else
            {
                sqlParams.Add(new System.Data.SqlClient.SqlParameter("@excludePassedTests", 0));
            }

            DataTable tblDb = null;

            try
            {
                DataSet ds;
                int retVal = dbAcc.GetDataSetRows(out ds, "sp_GetLearningRecommendationsByUser", sqlParams);
                // A non-zero return code from GetDataSetRows becomes an exception naming the
                // procedure and the code; finally still closes the connection.
                if (retVal != 0)
                {
                    throw new Exception(string.Format("Error reading learning recommendations {0} ({1})", "sp_GetLearningRecommendationsByUser", retVal.ToString()));
                }
                if (ds != null && ds.Tables.Count > 0)
                {
                    tblDb = ds.Tables[0];
                }
            }
            finally
            {
                dbAcc.CloseConnection();
            }
            // Null when the DataSet is null or has no tables.
            return tblDb;
        }





        // updates eLearningRemoveme in db if some lrs point to a wbt or item
        // those which are removed already and those which lt was removed are now empty -> removed 
        // or if new lrs are available
        // also checks if a lr has a metadata, that it is valid with this learner
        public void UpdateLearningRecommendations(Guid mandatorId, Dictionary<QuestionCategoryLearningTarget, string> listOfLT, out int oldUpdated, out int newUpdated, int userId)
        {
            // Both counters start at zero and are raised per learning target. newUpdated counts
            // targets where the catalog lookup added at least one recommendation. oldUpdated
            // counts targets that changed in another way, or that matched catalog rows without
            // adding anything new.
            newUpdated = 0;
            oldUpdated = 0;

            foreach (QuestionCategoryLearningTarget lt in listOfLT.Keys)
            {
                bool updated = false;
                bool updatedNew = false;

                QuestionCategoryLearningTarget ltFromDB = GetSingleQuestionCategory(lt.Id) as QuestionCategoryLearningTarget;
                // Fewer recommendations in memory than in the stored category mark the target as
                // changed. When no stored version loads, no comparison is made.
                if (ltFromDB != null && lt.LearningRecommendations.Count < ltFromDB.LearningRecommendations.Count)
                {
                    updated = true;
                }

                // remove LRs, for which wbts or items were removed
                for (int lrId = lt.LearningRecommendations.Count - 1; lrId >= 0; lrId--)
                {
                    LearningRecommendation lr = lt.LearningRecommendations[lrId];
                    if (BOTheme.GetEntryDisplayPath(lr.WbtId, lr.ScoId, userId) == string.Empty)
                    {
                        lt.LearningRecommendations.RemoveAt(lrId);
                        updated = true;
                    }
                }

                // InternalName, trimmed and lower-cased, is the metadata key, and catalog entries
                // are searched for "catalogName:metadata". Example: catalog "cat" and name " ABC "
                // give "cat:abc"; a target outside any catalog seminar gives ":abc". An empty key
                // skips the search.
                string lrMetadata = lt.InternalName.Trim().ToLower();
                if (lrMetadata != "")
                {
                    // get aktive wbt/sco with this ID
                    DataTable lrs = BOTestsystem.SelectItemsFromCatalogEntries(mandatorId, -1, Guid.Empty, listOfLT[lt] + ":" + lrMetadata);
                    if (lrs.Rows.Count > 0)
                    {
                        bool foundNew = false;
                        foreach (DataRow row in lrs.Rows)
                        {
                            // Using |= instead of || makes AddNewRecommendation run for every row,
                            // so all new entries are collected, not only the first.
                            foundNew |= lt.AddNewRecommendation(new Guid(row["theme_id"].ToString()), row["ref_id"].ToString());
                        }
                        // When something was added, the target is saved here once, together with
                        // any earlier removals, since lt is changed in place. Both flags are then
                        // cleared, so the save below does not repeat and oldUpdated is not raised.
                        // Matching rows that add nothing set updatedNew instead.
                        if (foundNew)
                        {
                            updated = false;
                            updatedNew = false;
                            SaveQuestionCategory(lt, new SerializeOptions(), userId);
                            newUpdated++;
                        }
                        else
                        {
                            updatedNew = true;
                        }
                    }
                }

                if (updatedNew || updated)
                {
                    // updatedNew alone raises oldUpdated without a save. Example: a target with
                    // one dead entry and no metadata raises oldUpdated to 1 and is saved. If its
                    // metadata had instead brought one new entry, newUpdated would be 1 and
                    // oldUpdated would stay 0.
                    oldUpdated++;
                    // even if there are new entries, what has happend with old entries?
                    if (updated)
                    {
                        SaveQuestionCategory(lt, new SerializeOptions(), userId);
                    }
                }
            }
        }

        public void UpdateAllLearningRecommendations(Guid mandatorId, out int oldUpdated, out int newUpdated, int userId)
        {
            // Collects every learning target of the mandator's question tree with its catalog
            // name, starting with an empty catalog at the root, then updates them all.
            QuestionCategory tree = GetSpecialQuestionCategory(mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, userId);
            Dictionary<QuestionCategoryLearningTarget, string> listOfLT = new Dictionary<QuestionCategoryLearningTarget, string>();

            FillListOfLearningTargets(listOfLT, tree, "");

            UpdateLearningRecommendations(mandatorId, listOfLT, out oldUpdated, out newUpdated, userId);
        }

        /// <summary>
        /// Overload for callers that do not need the counts; they are discarded.
        /// </summary>
        public void UpdateAllLearningRecommendations(Guid mandatorId, int userId)
        {
            int newUpdated = 0;
            int oldUpdated = 0;
            UpdateAllLearningRecommendations(mandatorId, out oldUpdated, out newUpdated, userId);
        }

        /// <summary>
        /// Depth-first walk. A seminar with a catalog name sets that name for its whole subtree,
        /// while a seminar without one cuts off its subtree, so its learning targets are never
        /// listed. Learning targets are added with the catalog in effect, and their own children
        /// are not visited. Dictionary.Add throws if the same key is reached twice.
        /// </summary>
        private static void FillListOfLearningTargets(Dictionary<QuestionCategoryLearningTarget, string> listOfLT, QuestionCategory qc, string catalogName)
        {
            if (qc is QuestionCategorySeminar)
            {
                if ((qc as QuestionCategorySeminar).CatalogName != null && (qc as QuestionCategorySeminar).CatalogName != "")
                {
                    // use new catalog
                    catalogName = (qc as QuestionCategorySeminar).CatalogName;
                }
                else
                {
                    // no catalog for this seminar
                    return;
                }
            }

            if (qc is QuestionCategoryLearningTarget)
            {
                listOfLT.Add(qc as QuestionCategoryLearningTarget, catalogName);
            }
            else
            {
                foreach (QuestionCategory sub_qc in qc.Children)
                {
                    FillListOfLearningTargets(listOfLT, sub_qc, catalogName);
                }
            }
        }

        /// <summary>
        /// Loads the session and, unless it is missing or already Finished, marks it Finished, then
        /// saves its statistics and after that the session itself. A second call for the same id
        /// finds it Finished and does nothing.
        /// </summary>
        public void CloseOpenTestSession(Guid openTestSession_id)
        {

            TestSession testSession = GetTestSession(openTestSession_id, SerializeOptions.Default);
            if (testSession != null)
            {
                if (testSession.State != TestSession.TestSessionState.Finished)
                {
                    testSession.State = TestSession.TestSessionState.Finished;
                    SaveTestSessionStatistics(testSession);
                    SaveTestSession(testSession, SerializeOptions.Default);
                }
            }
        }



    }
}
