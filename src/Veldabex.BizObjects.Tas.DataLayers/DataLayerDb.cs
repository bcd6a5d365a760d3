/*
 * Reads and writes questions and tests for the TAS module by calling SQL Server stored procedures
 * through DbAccess. Almost every method follows the same pattern: build a list of SqlParameter
 * values, call one procedure, and close the connection in a finally block so an exception cannot
 * leave it open. Question reads check DataLayerCache first, then rebuild the question from its
 * stored XML plus separate columns, and load binary file content from BOFiles. Question saves go
 * the other way: files are written first, then the XML without binaries is stored, then the cache
 * is updated. Tests are not queried here; they are built through Test.New and InitPageData for a
 * given user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Answers;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Program;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;
using Category=Veldabex.BizObjects.Tas.Categories.QuestionCategory;
using Mandator=Veldabex.BizObjects.Mandator;
using QuestionCategoryType=Veldabex.BizObjects.Tas.Categories.QuestionCategoryTypes;

namespace Veldabex.BizObjects.Tas.DataLayers
{
	public partial class DataLayerDb : DataLayer
	{
		/// <summary>
		/// Backing field for the TestAllCount property; _testSavedCount below backs TestSavedCount
		/// in the same way.
		/// </summary>
		private int _testAllCount;
		private int _testSavedCount;
        private bool? _compressTestSession;
        private int _maxProgressCount;
        private int _progressCount;

        /// <summary>
        /// Class constructor
        /// </summary>
        public DataLayerDb()
        {
        }

        /// <summary>
        /// Hands the given connection string to Database before any procedure runs. The
        /// parameterless constructor leaves the Database setting untouched.
        /// </summary>
        public DataLayerDb(string connString)
        {
            Database.SetSqlConnectionStringForTesting(connString);
        }

        //--------------------------------------------------------------------
        public override List<Guid> GetLockedQuestionIds(Guid mandator_id)
        {
            // Each call creates its own DbAccess and closes it in the finally block, so the
            // connection is released even if the procedure or the row parsing throws.
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            //collect parameters
            parameters.Add(new SqlParameter("@mandator_id",mandator_id));

            List<Guid> questionIds = new List<Guid>();

            try
            {
                DataRowCollection rows = DbAccess.GetDataSetRows("sp_GetTasLockedQuestionIds", parameters).Tables[0].Rows;
                foreach (DataRow row in rows)
                {
                    // The id is parsed from the column's string form, so it works for both
                    // uniqueidentifier and text columns. A DBNull value becomes "" and makes new
                    // Guid throw a FormatException.
                    questionIds.Add(new Guid(row["id"].ToString()));
                }
            }
            finally
            {
                DbAccess.CloseConnection();
            }
            return questionIds;
        }
        

        //---------------------------------------------------------------------
        public DataTable GetQuestionsByMandator(Guid mandator_id)
        {
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@mandator_id",mandator_id));

            try
            {
                DataSet ds = DbAccess.GetDataSetRows("sp_GetTasQuestionsByMandator", parameters);
                // The table is returned after the finally block has closed the connection. This is
                // fine because an ADO.NET DataSet is disconnected and stays usable.
                return ds.Tables[0];
            }
            finally
            {
                DbAccess.CloseConnection();
            }
        }

        //---------------------------------------------------------------------
        public DataTable GetQuestionsByCategory(Guid category_id)
        {
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@category_id",category_id));

            try
            {
                DataSet ds = DbAccess.GetDataSetRows("sp_GetTasQuestionCategoryQuestions", parameters);
                return ds.Tables[0];
            }
            finally
            {
                DbAccess.CloseConnection();
            }
        }

        
        //---------------------------------------------------------------------
        /// <summary>
        /// Retrieves the parent learning target (category) id for a specified question and returns it.
        /// </summary>
        /// <param name="question_id"></param>
        /// <returns></returns>
        public Guid GetQuestionParentCategoryId(Guid question_id)
        {
            // Uses LearningTarget as the default category type for the two-argument overload.
            return GetQuestionParentCategoryId(question_id, QuestionCategoryType.LearningTarget);
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Retrieves the parent question category (of the specified type, ex. LearningTarget) id for a specified question and returns it.
        /// </summary>
        /// <param name="question_id"></param>
        /// <returns></returns>
        public Guid GetQuestionParentCategoryId(Guid question_id, QuestionCategoryTypes questionCategoryType)
        {
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@question_id",question_id));
            
            try
            {
                // The procedure can return several parent categories of different types. The loop
                // below returns the id of the first row whose categoryType matches the requested
                // type.
                DataSet dsCategory = DbAccess.GetDataSetRows("sp_GetTasQuestionParentQuestionCategory",parameters);
                DataRowCollection categoryRows = dsCategory.Tables[0].Rows;

                foreach (DataRow categoryRow in categoryRows)
                {
                    // Enum.Parse accepts an enum name or a numeric string from the column. It
                    // throws ArgumentException for a value that is not defined in
                    // QuestionCategoryTypes.
                    if ((QuestionCategoryType)Enum.Parse(typeof(QuestionCategoryType), categoryRow["categoryType"].ToString()) == questionCategoryType)
                    {
                        // Returning from inside the try still runs the finally block, so the
                        // connection is closed on this path too.
                        return (Guid)categoryRow["id"];
                    }
                }
            }
            finally
            {
                DbAccess.CloseConnection();
            }
            // Guid.Empty means no parent of the requested type was found.
            // GetQuestionParentCategory checks for exactly this value.
            return Guid.Empty;
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Retrieves the parent learning target (category) for a specified question and returns it.
        /// </summary>
        /// <param name="question_id"></param>
        /// <returns></returns>
        public override Category GetQuestionParentCategory(Guid question_id)
        {
            return GetQuestionParentCategory(question_id, QuestionCategoryType.LearningTarget);
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Retrieves the parent question category (of the specified type) for a specified question and returns it.
        /// </summary>
        /// <param name="question_id"></param>
        /// <returns></returns>
        public Category GetQuestionParentCategory(Guid question_id, QuestionCategoryTypes questionCategoryType)
        {
            // Takes two round trips: one to look up the parent id, then one through
            // GetSingleQuestionCategory to load the full category.
            Guid lt_id = GetQuestionParentCategoryId(question_id, questionCategoryType);
            if (lt_id != Guid.Empty)
            {
                return GetSingleQuestionCategory(lt_id);
            }
            else
            {
                // Returns null when the question has no parent category of the requested type.
                return null;
            }
        }


        //---------------------------------------------------------------------
        /// <param name="lastModifierId">user id of the last modifier</param>
        public List<Guid> SearchQuestions(Guid mandatorId, int languageId, string name, int? number, bool? locked, Question.QuestionDifficulty? difficulty, Question.QuestionType? questionType, int? lastModifierId, DateTime? lastModificationBegin, DateTime? lastModificationEnd, bool? pollOnly)
        {
            // Every optional filter is sent on each call, either with its value or with DBNull
            // when the argument has no value. The procedure therefore always receives the same set
            // of parameters.
            var DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandatorId", mandatorId));

            if (number.HasValue)
                parameters.Add(new SqlParameter("@number", number));
            else
                parameters.Add(new SqlParameter("@number", DBNull.Value));

            if (locked.HasValue)
                parameters.Add(new SqlParameter("@locked", locked));
            else
                parameters.Add(new SqlParameter("@locked", DBNull.Value));

            // The nullable enums are boxed and converted with Convert.ToInt32, so the procedure
            // receives the underlying integer value of the enum.
            if (difficulty.HasValue)
                parameters.Add(new SqlParameter("@difficulty", Convert.ToInt32(difficulty)));
            else
                parameters.Add(new SqlParameter("@difficulty", DBNull.Value));

            if (questionType.HasValue)
                parameters.Add(new SqlParameter("@questionType", Convert.ToInt32(questionType)));
            else
                parameters.Add(new SqlParameter("@questionType", DBNull.Value));

            if (lastModifierId.HasValue)
                parameters.Add(new SqlParameter("@modifierId", lastModifierId));
            else
                parameters.Add(new SqlParameter("@modifierId", DBNull.Value));

            if (lastModificationBegin.HasValue)
                parameters.Add(new SqlParameter("@lastModificationBegin", lastModificationBegin));
            else
                parameters.Add(new SqlParameter("@lastModificationBegin", DBNull.Value));

            if (lastModificationEnd.HasValue)
                parameters.Add(new SqlParameter("@lastModificationEnd", lastModificationEnd));
            else
                parameters.Add(new SqlParameter("@lastModificationEnd", DBNull.Value));

            if (pollOnly.HasValue)
                parameters.Add(new SqlParameter("@pollOnly", pollOnly));
            else
                parameters.Add(new SqlParameter("@pollOnly", DBNull.Value));

            // languageId is not nullable and is always sent with its value.
            parameters.Add(new SqlParameter("@languageId", languageId));

            // Only a null name becomes DBNull. An empty string is passed on as an empty string.
            if (name != null)
                parameters.Add(new SqlParameter("@name", name));
            else
                parameters.Add(new SqlParameter("@name", DBNull.Value));


            List<Guid> questionIds = new List<Guid>();

            try
            {
                DataRowCollection rows = DbAccess.GetDataSetRows("sp_SearchTasQuestions", parameters).Tables[0].Rows;
                foreach (DataRow row in rows)
                {
                    questionIds.Add(new Guid(row["id"].ToString()));

                }
            }
            finally
            {
                DbAccess.CloseConnection();
            }
            return questionIds;
        }


        //---------------------------------------------------------------------
        public List<Guid> GetQuestionIdByNumber(Guid mandator_id, int number)
        {
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            // The number argument is matched against the numberSuffix column. The result is a list
            // because the procedure may return more than one matching id.
            parameters.Add(new SqlParameter("@numberSuffix", number));

            List<Guid> questionIds = new List<Guid>();

            try
            {
                DataRowCollection rows = DbAccess.GetDataSetRows("sp_GetTasQuestionIdsByNumber", parameters).Tables[0].Rows;
                foreach (DataRow row in rows)
                {
                    questionIds.Add(new Guid(row["id"].ToString()));

                }
            }
            finally
            {
                DbAccess.CloseConnection();
            }
            return questionIds;
        }


        //---------------------------------------------------------------------
        public int GetNextFreeQuestionNumber(Guid mandator_id)
        {
            DbAccess DbAccess = new DbAccess();
            int newQuestionNumber = 0;

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            
            try
            {
                // The integer returned by Execute is used directly as the candidate question
                // number.
                newQuestionNumber = DbAccess.Execute("sp_GetTasNextFreeQuestionNumber", parameters);

                // If the candidate lies inside a reserved range (both ends inclusive), it jumps
                // past that range. For example, 150 with a range of 100–199 becomes 200. Ranges
                // are checked once, in list order, so a jump only carries into ranges that come
                // later in the list. With ranges 100–199 then 200–249, the number 150 ends as 250.
                // The connection stays open while the mandator is loaded.
                foreach (IntRange range in BOMandator.GetMandator(mandator_id).ReservedRanges)
                {
                    if (newQuestionNumber >= range.Left && newQuestionNumber <= range.Right)
                        newQuestionNumber = range.Right + 1;                    
                }

            }
            finally
            {
                DbAccess.CloseConnection();
            }
            return newQuestionNumber;
        }

        //---------------------------------------------------------------------
        public override Question GetQuestion(Guid questionId, SerializeOptions options)
        {
            // A version of -1 asks for the latest version of the question.
            return GetQuestion(questionId, -1, options);
        }


        //--------------------------------------------------------------------
        private Question GetQuestion(Guid questionId, int version, SerializeOptions options)
        {
            // A cache hit is used only when the latest version was requested, or when the cached
            // question has exactly the requested version. Otherwise the database is queried.
            Question q = DataLayerCache.Instance.GetQuestion(questionId, version, options);
            if (q != null)
            {
                if (((version == -1) || (version == q.Version)))
                {
                    return q;
                }
            }

            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@question_id", questionId));
            parameters.Add(new SqlParameter("@version", version));

            try
            {
                DataSet dataset = null;
                // A non-zero result from GetDataSetRows skips parsing, and an empty result table
                // leaves q unchanged.
                if (DbAccess.GetDataSetRows(out dataset, "sp_GetTasQuestion", parameters) == 0)
                {
                    DataRowCollection rows = dataset.Tables[0].Rows;

                    if (rows.Count > 0)
                    {
                        DataRow row = rows[0];
                        // The question is rebuilt from its stored XML. The row's columns then
                        // overwrite the creator, lock, number, deletion and version fields,
                        // because those are kept in their own columns.
                        q = Question.NewFromXml(new XmlTextReader(new StringReader(row["questionXml"] as string)), options);
                        // A creator id that exists in the XML is cleared when the
                        // createdBy_user_id column is null.
                        if (q.CreatedByUserId != null && row["createdBy_user_id"] == DBNull.Value)
                            q.CreatedByUserId = null;
                        q.LockedByUser = row["lockedBy_user_id"] != DBNull.Value ? (int?)row["lockedBy_user_id"] : null;
                        q.NumberSuffix = CommonHelper.GetInt(row["numberSuffix"], q.NumberSuffix);
                        // DBNull.ToString() returns an empty string, so this check skips a null
                        // deletion date and sets Deleted only when a value is present.
                        if (row["deleted"] != null && !string.IsNullOrEmpty(row["deleted"].ToString())) q.Deleted = (DateTime)row["deleted"];
                        if (row["version"] != null && row["version"] != DBNull.Value) q.Version = (int)row["version"];
                    }
                }
            }
            finally
            {
                DbAccess.CloseConnection();
            }

            if (q != null)
            {
                // SaveQuestion stores no binary content in the XML. Any binary that has a FileId
                // therefore gets its name, MIME type and bytes loaded from BOFiles here, with one
                // SelectFile call per language entry.
                List<MultilingualBinary> binaryList = new List<MultilingualBinary>();
                q.FillListOfMultilingualBinaries(binaryList);
                foreach (MultilingualBinary multilingualBinary in binaryList)
                {
                    foreach (int languageId in multilingualBinary.Binaries.Keys)
                    {
                        Binary b = multilingualBinary.Binaries[languageId];
                        if (b.FileId != Guid.Empty)
                        {
                            // load binaries if FileId is set -> Content have been left out
                            string fileName = "";
                            string mimeType = "";
                            byte[] fileContent = null;
                            int fileLength = 0;
                            BOFiles.SelectFile(b.FileId, out fileName, out mimeType, out fileContent, out fileLength);
                            b.FileName = fileName;
                            b.MimeType = mimeType;
                            b.Content = fileContent;
                        }
                    }
                }
            }

            if (q != null)
            {
                // Clears the answers of each QuestionPart. SaveQuestion does the same before
                // serializing, so neither the returned nor the cached question carries answers.
                foreach (QuestionElement questionElement in q.QuestionElements)
                {
                    if (questionElement is QuestionPart)
                    {
                        (questionElement as QuestionPart).Answers.Clear();
                    }
                }
            }
            // Questions loaded with WithoutContent are not cached, so later full reads are not
            // served an object without content. The third argument tells the cache whether the
            // latest version was requested.
            if (!options.WithoutContent)
            {
                DataLayerCache.Instance.UpdateQuestion(q, options, version == -1, false);
            }

            return q;
        }


        //---------------------------------------------------------------------
        /// <summary>
        /// Lock question for editing,
        /// </summary>
        public void LockQuestion(Guid question_id, DateTime lockedTime, int lockedByUser)
        {
            // The lock is written to the database first. The cache is adjusted only after the
            // procedure returns without throwing.
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            //collect parameters
            parameters.Add(new SqlParameter("@question_id",question_id));
            parameters.Add(new SqlParameter("@lockedTime",lockedTime));
            parameters.Add(new SqlParameter("@lockedByUser",lockedByUser));

            try
            {
                DbAccess.Execute("sp_LockQuestionByUser", parameters);
            }
            finally
            {
                DbAccess.CloseConnection();
            }

            // update locked state in cache
            Question q = DataLayerCache.Instance.GetQuestion(question_id, -1, SerializeOptions.Default);
            // If the question is cached, its lock fields are patched in place. If it is not, any
            // entry is invalidated so the next read goes to the database.
            if (q != null)
            {
                q.LockedTime = lockedTime;
                q.LockedByUser = lockedByUser;
                DataLayerCache.Instance.UpdateQuestion(q, SerializeOptions.Default, true, true);
            }
            else
            {
                DataLayerCache.Instance.InvalidateObject(question_id, DataLayerCache.ObjectType.Question);
            }
        }

        //---------------------------------------------------------------------
        public override void SaveQuestion(Question q, SerializeOptions options, int? currentUserId)
        {

            // The save runs in this order: create resources, clear answers, write or delete files,
            // serialize to XML, call sp_SaveTasQuestion, update the cache. Files and resources are
            // written before the procedure runs.
            DbAccess DbAccess = new DbAccess();

            //get resource-ids
            Guid nameResourceId = Guid.NewGuid();
            // New name and description resource ids are generated on every save. The old resource
            // rows are not touched by this method.
            Guid descResourceId = Guid.NewGuid();
            CreateResources(nameResourceId, q.Name);
            CreateResources(descResourceId, q.Description);

            // The answers are removed from the caller's question object itself, not from a copy.
            foreach (QuestionElement questionElement in q.QuestionElements)
            {
                if (questionElement is QuestionPart)
                {
                    (questionElement as QuestionPart).Answers.Clear();
                }
            }

            //store Binaries (files)
            {
                List<MultilingualBinary> binaryList = new List<MultilingualBinary>();
                q.FillListOfMultilingualBinaries(binaryList);
                foreach (MultilingualBinary multilingualBinary in binaryList)
                {
                    foreach (int languageId in multilingualBinary.Binaries.Keys)
                    {
                        Binary b = multilingualBinary.Binaries[languageId];
                        // update or delete binaries
                        if (b.Content != null && b.Content.Length > 0)
                        {
                            // create new file if it has no FileId set
                            if (b.FileId == Guid.Empty)
                            {
                                // The new FileId is assigned before serialization so that it is
                                // written into the XML. GetQuestion needs it there to reload the
                                // content later.
                                b.FileId = Guid.NewGuid();
                            }

                            // A null currentUserId is passed to the file store as 0. The file name
                            // is passed for both name arguments.
                            BOFiles.UpdateExistingFile(q.MandatorId, b.FileId, b.FileName, b.FileName, "", b.MimeType, BOFiles.FileClasses.MultilingualBinary, b.Content, "", currentUserId.HasValue ? currentUserId.Value : 0);
                        }
                        // string empty? -> delete file at this language
                        else
                        {
                            // An empty binary that has a FileId is removed from the question and
                            // its file is deleted. An empty binary without a FileId is left as it
                            // is.
                            if (b.FileId != Guid.Empty)
                            {
                                q.RemoveBinary(b);
                                BOFiles.DeleteFilePhysical(b.FileId);
                            }
                        }
                    }
                }
            }

            // serialization does not store any binary files in XML
            {
                StringWriter writer = new StringWriter();
                XmlTextWriter xtw = new XmlTextWriter(writer);
                // This setting is written into the caller's options object, so it stays false
                // after the method returns.
                options.StoreBinaryInXml = false;
                q.ToXml(xtw, options);
                xtw.Flush();
                writer.Flush();

                List<SqlParameter> parameters = new List<SqlParameter>();
                parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@type", (int)q.Type));
                parameters.Add(new SqlParameter("@question_id", q.Id));
                parameters.Add(new SqlParameter("@creation_id", q.CreationId));
                parameters.Add(new SqlParameter("@numberPrefix", q.NumberPrefix));
                parameters.Add(new SqlParameter("@numberSuffix", q.NumberSuffix));
                parameters.Add(new SqlParameter("@name_resource_id", nameResourceId));
                parameters.Add(new SqlParameter("@desc_resource_id", descResourceId));
                parameters.Add(new SqlParameter("@mandator_id", q.MandatorId));
                parameters.Add(new SqlParameter("@lockedBy_user_id", q.LockedByUser));
                parameters.Add(new SqlParameter("@lockedTime", q.LockedTime));
                parameters.Add(new SqlParameter("@locked", q.Locked));
                parameters.Add(new SqlParameter("@pollOnly", q.PollOnly));
                parameters.Add(new SqlParameter("@difficulty", (int)q.Difficulty));
                parameters.Add(new SqlParameter("@lockedForPrinting", q.LockedForPrinting));
                parameters.Add(new SqlParameter("@questionXml", writer.ToString()));
                parameters.Add(new SqlParameter("@current_user_id", currentUserId));
                // The procedure returns the new version number through this output parameter. It
                // is read only when the return code is 0.
                SqlParameter versionParam = new SqlParameter("@version",SqlDbType.Int);
                versionParam.Direction = ParameterDirection.Output;
                parameters.Add(versionParam);
                // Closing the writers is safe here because the XML string was already captured by
                // writer.ToString() above.
                xtw.Close();
                writer.Close();

                try
                {
                    int returnCode = DbAccess.Execute("sp_SaveTasQuestion", parameters);
                    if (returnCode != 0)
                    {
                        // A failed save only logs and returns, without throwing. q.Version and the
                        // cache stay unchanged, but the files and resources written above remain.
                        log.ErrorFormat("Question was not saved id='{0}', retVal='{1}'!",q.Id,returnCode);
                        return;
                    }
                    else
                    {
                        int tempVal;
                        // An output value of DBNull becomes an empty string, TryParse fails, and
                        // the question keeps its previous version with a warning logged.
                        if(int.TryParse(versionParam.Value.ToString(),out tempVal))
                        {
                            q.Version = tempVal;
                        }
                        else
                        {
                            log.WarnFormat("Question version was not retrieved from database for question id='{0}'!",q.Id);
                        }
                    }
                }
                finally
                {
                    DbAccess.CloseConnection();
                }

                // The cache is updated only after a save that returned 0, using the version just
                // read back from the database.
                DataLayerCache.Instance.UpdateQuestion(q, options, true, true);
            }
        }

        //---------------------------------------------------------------------
        public override void DeleteQuestion(Guid question_id)
        {
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@question_id",question_id));
            
            // The delete request carries 0 for the permanent-delete flag.
            int permanently = 0;
            parameters.Add(new SqlParameter("@deletePermanently", permanently));
                        
            try
            {
                DbAccess.Execute("sp_DeleteTasQuestion", parameters);
            }
            finally
            {
                DbAccess.CloseConnection();
                // The cache entry is removed inside the finally block, so it is dropped even when
                // the procedure throws.
                DataLayerCache.Instance.RemoveQuestion(question_id);
            }    
        }
        #region DataLayer
        //---------------------------------------------------------------------
        public void UnlockQuestionsByUser(int userId)
        {
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            //collect parameters
            parameters.Add(new SqlParameter("@userId",userId));

            try
            {
                DbAccess.Execute("sp_UnlockQuestionsByUser", parameters);
            }
            finally
            {
                DbAccess.CloseConnection();
            }
        }
        #endregion
        //---------------------------------------------------------------------
        public void RemoveDeletedQuestions(Guid mandator_id)
        {
            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            //collect parameters
            parameters.Add(new SqlParameter("@mandator_id",mandator_id));

            try
            {
                DbAccess.Execute("sp_RemoveDeletedQuestions", parameters);
            }
            finally
            {
                DbAccess.CloseConnection();
            }
        }

        //---------------------------------------------------------------------
        public override void GetQuestionStatistics(Guid questionId, out int correctAnswers, out int wrongAnswers)
        {
            PlainMultilingualText questionName = null;
            // This overload calls the four-argument version and discards the question name.
            GetQuestionStatistics(questionId, out correctAnswers, out wrongAnswers, out questionName);

        }

        //--------------------------------------------------------------------
        public void GetQuestionStatistics(Guid questionId, out int correctAnswers, out int wrongAnswers, out PlainMultilingualText questionName)
        {
            // These defaults are returned unchanged when the procedure returns a non-zero result.
            correctAnswers = -1;
            wrongAnswers = -1;
            questionName = null;

            DbAccess DbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@question_id", questionId));

            try
            {
                DataSet dataset = null;
                if (DbAccess.GetDataSetRows(out dataset, "sp_GetTasQuestionStatistics", parameters) == 0)
                {
                    // The first row is assumed to exist. An empty result table makes the indexer
                    // throw instead of returning -1.
                    correctAnswers = Convert.ToInt32(dataset.Tables[0].Rows[0]["correct"]);
                    wrongAnswers = Convert.ToInt32(dataset.Tables[0].Rows[0]["incorrect"]);

                    //load resources
                    if (dataset.Tables[0].Rows[0]["name_resource_id"] != DBNull.Value)
                    {
                        Guid nameResourceId = new Guid(dataset.Tables[0].Rows[0]["name_resource_id"].ToString());
                        questionName = GetResources(nameResourceId);
                    }
                }
            }
            finally
            {
                DbAccess.CloseConnection();
            }
        }
        //--------------------------------------------------------------------
        public bool ResetQuestionStatistics(Guid questionId)
        {
            DbAccess DbAccess = new DbAccess();
            int returnCode = 0;
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@question_id", questionId));

            try
            {
                returnCode = DbAccess.Execute("sp_RemoveTasQuestionStatistics", parameters);
            }
            finally
            {
                DbAccess.CloseConnection();
            }
            // Returns true only for a return code of 0. Exceptions from the procedure propagate to
            // the caller.
            return (returnCode == 0);
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Returns a list of questions that are flagged deleted
        /// </summary>
        /// <returns></returns>
        public DataTable GetDeletedQuestions(Guid mandatorId)
        {
            DbAccess DbAccess = new DbAccess();
            DataTable data = null;
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id",mandatorId));
            try
            {
                // If the procedure throws, the exception propagates after the connection is
                // closed, so the null initial value is not returned.
                data = DbAccess.GetDataSetRows("sp_GetDeletedQuestions", parameters).Tables[0];
            }
            finally
            {
                DbAccess.CloseConnection();
            }
            return data;
        }

        //---------------------------------------------------------------------
        protected int TestAllCount
        {
            get { return _testAllCount; }
            set { _testAllCount = value; }
        }
        //---------------------------------------------------------------------
        public int TestSavedCount
        {
            get { return _testSavedCount; }
            set { _testSavedCount = value; }
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Retrieves a Test for the Player with the specified id from the database and returns it.
        /// </summary>
        /// <returns></returns>
        public override Test GetTestForPlayer(int user_id, Guid test_id, SerializeOptions options)
        {
            // Loads the user with AppUser.Get and builds the latest version of the test for that
            // user with SerializeOptions.NoCache.
            var user = AppUser.Get(user_id, false);
            var test = GetTestByUser(test_id, SerializeOptions.NoCache, user);
            
            return test;
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Retrieves a Test with the specified ID from the database and returns it.
        /// </summary>
        /// <returns></returns>
        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public override Test GetTest(Guid test_id, SerializeOptions options)
        {
            return GetTest(test_id, -1, options);
        }

        //---------------------------------------------------------------------
        /// <summary>
        ///  Retrieves a Test with the specified ID from the database and returns it.
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public override Test GetTest(TestSession testSession, SerializeOptions options)
        {
            // Uses the version stored in the session, so a session reopens the same test version
            // it was started with.
            return GetTest(testSession.TestId, testSession.TestVersion, options);
        }

        //---------------------------------------------------------------------
        /// <summary>
        ///  Retrieves a Test with the specified ID from the database and returns it.
        /// </summary>
        /// <param name="test_id"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public Test GetTest(Guid test_id, int version, SerializeOptions options)
        {
            // The test is built as the mandator's ScriptUser. The mandator comes from the item's
            // mandator id, and DefaultMandator is used when the item has none.
            var mandatorId = BOItems.GetItemMandatorId(test_id);
            Mandator mandator = mandatorId.HasValue ? BOMandator.GetMandator(mandatorId.Value) : BOMandator.DefaultMandator;

            var test = GetTestByUser(test_id, version, options, mandator.ScriptUser);

            return test;
        }

        public Test GetTestByUser(Guid test_id, SerializeOptions options, AppUser currentUser)
        {
            // Passes -1 to request the latest version of the test.
            return GetTestByUser(test_id, -1, options, currentUser);
        }

        public override Test GetTestByUser(Guid test_id, int version, SerializeOptions options, AppUser currentUser)
        {
            var test = Test.New();
            test.Id = test_id;
            // Any negative version, such as -1, becomes null, meaning no specific version is
            // requested.
            test.Version = version >= 0 ? version : null;
            test.XmlSerializeOptions = options;

            // This method makes no database call itself. The test's content comes from
            // InitPageData, which runs for the given user with the id, version and options set
            // above.
            test.InitPageData(currentUser, true);
            
            return test;
        }
    }

}
