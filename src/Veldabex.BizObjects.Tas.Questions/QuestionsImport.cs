using System;
using System.Data;
using System.Xml;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using System.Collections.Generic;
using log4net;
using System.Net.Mime;
using System.IO;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Import of questions package from xml file. Import will be applied to the database.
    /// </summary>
    [Serializable()]
    public class QuestionsImport : QuestionsImportExportBase
    {
        protected int _languageId = 1031;
        protected string _importPrefix = "*";

        /// <summary>
        /// Task-Sync header information of question-categories
        /// </summary>
        protected List<IdPair> _taskSyncCategories = new List<IdPair>();
        /// <summary>
        /// Task-Sync header information of questions
        /// </summary>
        protected List<IdPair> _taskSyncQuestions = new List<IdPair>();

        /// <summary>
        /// Data section for all question-categories included in package as flat list 
        /// </summary>
        protected Dictionary<Guid, QuestionCategory> _dataCategories = new Dictionary<Guid, QuestionCategory>();
        /// <summary>
        /// Data section for all questions included in package as flat list
        /// </summary>
        protected Dictionary<Guid, Question> _dataQuestions = new Dictionary<Guid, Question>();
        /// <summary>
        /// Data section for all FlatQuestionCategories included in package as flat list
        /// </summary>
        protected Dictionary<Guid, QuestionCategory> _dataFlatCategories = new Dictionary<Guid, QuestionCategory>();

        /// <summary>
        /// Structure section of question-tree to be imported.
        /// </summary>
        protected QuestionCategory _questionTree = null;

        protected QuestionCategory _qcOrigQuestionTree = null;
        protected QuestionCategory _qcNewQuestionTree = null;
        protected QuestionCategory _qcExistingDeletedQuestions = null;
        protected QuestionCategory _qcExistingTopicGroups = null;
        protected QuestionCategory _qcExistingFlatCategories = null;
        protected Dictionary<Guid, QuestionCategory> _removedChildren = null;
        protected List<Guid> _removedQuestions = null;
        protected List<Guid> _savedQuestions = null;
        protected Dictionary<Guid, List<Guid>> _doubleReferencedQuestions = null;

        int _maxProgressCount = 0;
        int _progressCount = 0;
        Boolean _overrideQuestionLock = false;

        /// <summary>
        /// Question import constructor
        /// </summary>
        /// <param name="mandatorId">The mandator id.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="languageId">The language id.</param>
        /// <param name="importPrefix">The import prefix.</param>
        /// <param name="overrideQuestionLock">if set to <c>true</c> [override question lock].</param>
        public QuestionsImport(Guid mandatorId, int userId, string userName, int languageId, string importPrefix, Boolean overrideQuestionLock) 
            : base(mandatorId, userId, userName)
        {
            _languageId = languageId;
            _importPrefix = importPrefix;
            _overrideQuestionLock = overrideQuestionLock;
        }

        /// <summary>
        /// Name prefixed for all categories and questions, marking them as imported.
        /// </summary>
        /// <value>The import prefix.</value>
        public string ImportPrefix
        {
            get { return this._importPrefix; }
            set { this._importPrefix = value; }
        }

        /// <summary>
        /// This struct gathers interesting information from the header of the package file.
        /// </summary>
        public class PackageInfo
        {
            /// <summary>
            /// The name of the package
            /// </summary>
            public string PackageName = string.Empty;
            /// <summary>
            /// The name of the user who created the package
            /// </summary>
            public string UserName = string.Empty;
            /// <summary>
            /// The package creation date
            /// </summary>
            public string CreationDate = string.Empty;
            /// <summary>
            /// The number of question categories in this package
            /// </summary>
            public int NrQuestionCategories = -1;
            /// <summary>
            /// The number of questions in this package
            /// </summary>
            public int NrQuestions = -1;
            /// <summary>
            /// The package includes all seminars and all questions which are assigned to them throughout the question tree.
            /// Seminars are formatted as a comma-separated string in this variable.
            /// </summary>
            public string Seminars = string.Empty;
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(QuestionsImport));

        /// <summary>Imports a package from file into this question-import object</summary>
        /// <remarks>This function checks the file type, imports it into the database and returns the packages information</remarks>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>PackageInfo if no errors occurred or NULL otherwise</returns>
        public PackageInfo ImportFromFile(string fileName)
        {
            // A missing file gives an empty PackageInfo, whose counts are -1, not null.
            if (!System.IO.File.Exists(fileName))
            {
                return new PackageInfo();
            }

            // If reading or uploading throws, only a warning is logged and the import goes on with
            // Guid.Empty as file id.
            Guid fileId = Guid.Empty;
            try
            {
                ContentType mimeType = Veldabex.Export.Exporter.DetermineContentType(fileName);

                System.IO.FileStream fs = System.IO.File.OpenRead(fileName);
                // The length is cast to int, so the whole file must fit into one array.
                byte[] filedata = new byte[fs.Length];
                fs.Read(filedata, 0, (int)fs.Length);

                //store the file
                fileId = BOFiles.UploadNewFile(_mandatorId, fileName, fileName, "QuestionImported File", mimeType.ToString(), BOFiles.FileClasses.Temporary, filedata, null, _userId);
                fs.Close();
            }
            catch (Exception e)
            {
                log.Warn(e);
            }

            return ImportFromFile(fileId);
        }

        /// <summary>Imports a package from file into this question-import object</summary>
        /// <remarks>This function checks the file type, imports it into the database and returns the packages information</remarks>
		/// <param name="fileId">Name of the file.</param>
		/// <returns>PackageInfo if no errors occurred or NULL otherwise</returns>
        public PackageInfo ImportFromFile(Guid fileId)
        {
            // minimize whitespace settings for xml reader
            XmlReaderSettings settings = new XmlReaderSettings();
            // Whitespace and comments are skipped, so each Read() lands on the next element and
            // the ReadStartElement checks see element names.
            settings.ConformanceLevel = ConformanceLevel.Auto;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            XmlTextReader txtRdr = null;
            XmlReader reader = null;
            string fileVersion = string.Empty;
            int fileVersionInt = 0;

            // All read state is reset, so a second import with the same instance starts empty.
            _taskSyncCategories = new List<IdPair>();
            _taskSyncQuestions = new List<IdPair>();

            _dataCategories = new Dictionary<Guid, QuestionCategory>();
            _dataQuestions = new Dictionary<Guid, Question>();
            _dataFlatCategories = new Dictionary<Guid, QuestionCategory>();

            _questionTree = null;

            PackageInfo pkgInfo = new PackageInfo();

            try
            {
                DataRow rowInfo = BOFiles.SelectFile(fileId);
                ContentType mimeType = new ContentType(rowInfo["mimeType"].ToString());
                MemoryStream ms = new MemoryStream((byte[])rowInfo["filedata"]);

                if (mimeType.Equals(Veldabex.Export.Exporter.GetZipContentType))
                {
                    // Zipped content is unpacked first; anything else is parsed as plain XML.
                    txtRdr = new XmlTextReader(Compression.UnZipFile(ms));
                }
                else
                {
                    txtRdr = new XmlTextReader(ms);
                }
                // With no resolver, external DTDs and entities are not fetched.
                txtRdr.XmlResolver = null;
                
                reader = XmlReader.Create(txtRdr, settings);
                // open file, search at least for root element
                reader.Read();
                // The declaration is skipped so the current node is the root element.
                if (reader.NodeType == XmlNodeType.XmlDeclaration)
                {
                    reader.Read();
                }

                if (!ReadStartElement(reader, XMLELEM_VELDABEX_NAME, true, false))
                {
                    _errorMsg = "Content not found! Missing root element:" + XMLELEM_VELDABEX_NAME;
                    return null;
                }
                fileVersion = reader.GetAttribute(XMLATTR_VELDABEX_FILEVERSION_NAME);
                // A missing or non-numeric version attribute throws and ends up in the catch
                // below, returning null.
                fileVersionInt = Int32.Parse(fileVersion, SerializeOptions.s_SerializeCulture);

                // Only versions 1 and 2 are accepted.
                if (fileVersionInt < 1 || fileVersionInt > 2)
                {
                    _errorMsg = "File version " + fileVersion + " not supported (expected version up to " + 2.ToString() + ")!";
                    return null;
                }
                reader.Read();

                // first look for top-level synchronisation element
                while (!ReadEndElement(reader, XMLELEM_VELDABEX_NAME))
                {
                    if (!ReadStartElement(reader, XMLELEM_SYNC_NAME, true, true))
                    {
                        _errorMsg = "File does not contain data for synchronisation! Missing element:" + XMLELEM_SYNC_NAME;
                        return null;
                    }
                    // then look for package header
                    while (!ReadEndElement(reader, XMLELEM_SYNC_NAME))
                    {
                        if (ReadStartElement(reader, XMLELEM_PACKAGE_NAME, true, false))
                        {
                            // read header attributes
                            Guid packageId;
                            ReadAttributeAsGuid(reader, XMLATTR_ID_NAME, out packageId);
                            pkgInfo.CreationDate = reader.GetAttribute(XMLATTR_PACKAGE_CREATIONDATE_NAME);
                            pkgInfo.UserName = reader.GetAttribute(XMLATTR_PACKAGE_USER_NAME);
                            pkgInfo.PackageName = reader.GetAttribute(XMLATTR_PACKAGE_NAME_NAME);
                            string seminars = string.Empty;
                            reader.Read();

                            // then continue with rest of package
                            while (!ReadEndElement(reader, XMLELEM_PACKAGE_NAME))
                            {
                                if (ReadStartElement(reader, XMLELEM_TASKS_NAME, true, true))
                                {
                                    // read the synchronisation tasks, first to last
                                    while (!ReadEndElement(reader, XMLELEM_TASKS_NAME))
                                    {
                                        // Only category and question task elements are allowed;
                                        // anything else aborts the whole import.
                                        if (ReadStartElement(reader, XMLELEM_TASK_QUESTIONCATEGORY_NAME, false, false))
                                        {
                                            if (!ReadTaskSyncCategory(reader))
                                                return null;
                                        }
                                        else if (ReadStartElement(reader, XMLELEM_TASK_QUESTION_NAME, false, false))
                                        {
                                            if (!ReadTaskSyncQuestion(reader))
                                                return null;
                                        }
                                        else
                                        {
                                            _errorMsg = "Unknown element: " + reader.Name + " (expected " + XMLELEM_TASK_QUESTIONCATEGORY_NAME + " or " + XMLELEM_TASK_QUESTION_NAME + ")!";
                                            return null;
                                        }
                                    }
                                }
                                else if (ReadStartElement(reader, XMLELEM_DATA_NAME, true, true))
                                {
                                    while (!ReadEndElement(reader, XMLELEM_DATA_NAME))
                                    {
                                        if (ReadStartElement(reader, XMLELEM_QUESTIONCATEGORIES_NAME, true, true))
                                        {
                                            if (!ReadDataCategories(reader, ref seminars))
                                                return null;
                                        }
                                        else if (ReadStartElement(reader, XMLELEM_QUESTIONS_NAME, true, true))
                                        {
                                            if (!ReadDataQuestions(reader))
                                                return null;
                                        }
                                        else if (ReadStartElement(reader, XMLELEM_FLATCATEGORIES_NAME, true, true))
                                        {
                                            if (!ReadDataFlatCategories(reader))
                                                return null;
                                        }
                                        else
                                        {
                                            _errorMsg = "Unknown element: " + reader.Name + " (expected " + XMLELEM_QUESTIONCATEGORIES_NAME + " or " + XMLELEM_QUESTIONS_NAME + ")!";
                                            return null;
                                        }
                                    }
                                }
                                else if (ReadStartElement(reader, XMLELEM_STRUCTURE_NAME, true, true))
                                {
                                    while (!ReadEndElement(reader, XMLELEM_STRUCTURE_NAME))
                                    {
                                        if (!ReadStructure(reader))
                                            return null;
                                    }
                                }
                                else
                                {
                                    _errorMsg = "Unknown element: " + reader.Name + " (expected Tasks,Data or Structure)!";
                                    return null;
                                }
                            }
                            // export information
                            pkgInfo.NrQuestionCategories = _taskSyncCategories.Count;
                            pkgInfo.NrQuestions = _taskSyncQuestions.Count;
                            pkgInfo.Seminars = seminars;
                        }
                        else
                        {
                            _errorMsg = "File does not contain synchronisation packages! Missing element:" + XMLELEM_PACKAGE_NAME;
                            return null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the read with null; _errorMsg is not set on this path.
                log.Error("Failed to read from file!", e);
                return null;
            }
            finally
            {
                // Both readers are closed on every exit, including the early returns.
                if (reader != null)
                {
                    if (reader.ReadState != System.Xml.ReadState.Closed)
                        reader.Close();
                    reader = null;
                }
                if (txtRdr != null)
                {
                    if (txtRdr.ReadState != System.Xml.ReadState.Closed)
                        txtRdr.Close();
                    txtRdr = null;
                }
            }

            return pkgInfo;
        }

        /// <summary>Apply the imported information to a data-layer</summary>
        /// <remarks>
        /// Changes are comitted to the specified DataLayerDb directly.
        /// Imported questions categories will be merged into the question tree.
        /// Returns true if imported questions have to resist so the test pools of tests maybe have to be rebuild.
        /// </remarks>
        /// <param name="dataLayer">The data layer db.</param>
        public bool ApplyImportedToDatalayer(DataLayerDb dataLayer, LongTermOperationFeedbackDelegate OnProgress)
        {
            return ApplyImportedToDatalayer(dataLayer, OnProgress, null);
        }

        /// <summary>
        /// Writes a locally timestamped line to the logger and the console; a null logger means no
        /// output at all.
        /// </summary>
        private void WriteProgress(TextWriter progressLogger, string text)
        {
            if (progressLogger == null)
                return;

            DateTime now = DateTime.Now;
            now = now.ToLocalTime();
            text = now.ToString() + " " + text;

            progressLogger.WriteLine(text);
            progressLogger.Flush();

            System.Console.WriteLine(text);
        }

        /// <summary>
        /// Dos the apply imported to datalayer.
        /// </summary>
        /// <param name="dataLayer">The data layer.</param>
        /// <param name="OnProgress">The on progress.</param>
        /// <param name="progressLogger">The progress logger.</param>
        /// <returns></returns>
        public bool ApplyImportedToDatalayer(DataLayerDb dataLayer, LongTermOperationFeedbackDelegate OnProgress, TextWriter progressLogger)
        {
            int nChanged = 0;
            
            WriteProgress(progressLogger, "Loading original question-tree in memory...");

            // The question tree is loaded twice. _qcOrigQuestionTree is only searched, for
            // matching ids, creation ids and parent categories. _qcNewQuestionTree is changed in
            // place and saved. Lookups therefore see the state before the import, no matter how
            // far the new tree has been rearranged.
            _qcOrigQuestionTree = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree,OnProgress,_userId);
            _qcNewQuestionTree = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, OnProgress, _userId);
            _qcExistingDeletedQuestions = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions,_userId);
            _qcExistingTopicGroups = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.TopicGroups,_userId);
            _qcExistingFlatCategories = dataLayer.GetSpecialQuestionCategory(_mandatorId, QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory,_userId);
            _removedChildren = new Dictionary<Guid, QuestionCategory>();
            _removedQuestions = new List<Guid>();
            _savedQuestions = new List<Guid>();
            _doubleReferencedQuestions = new Dictionary<Guid, List<Guid>>();

            // If any of the five categories could not be loaded, nothing is written. The test pass
            // below still runs, with qcTree null.
            if (_qcOrigQuestionTree != null && _qcNewQuestionTree != null && _qcExistingDeletedQuestions != null && _qcExistingTopicGroups != null && _qcExistingFlatCategories != null)
            {
                // now we have loaded the relevant delta for changing
                // continue with writing it down to memory datalayer
                WriteProgress(progressLogger, string.Format("Synchronizing question-tree, {0} categories and {1} questions ...", _dataCategories.Count, _dataQuestions.Count));
                // Progress denominator for ApplyCategory. Example: 30 categories and 70 questions
                // give 100, so every item is 1%.
                _maxProgressCount = _dataCategories.Count + _dataQuestions.Count;
                if (OnProgress != null)
                    OnProgress(this, false, (100*_progressCount)/_maxProgressCount, ":AdminQuestionsImport.SynchronizeQuestionTree", null);

                // Depth-first from the imported structure root. With no Structure element
                // _questionTree is null and nothing is applied.
                nChanged += ApplyCategory(dataLayer, _questionTree, OnProgress, progressLogger);
                ReduceServerLoad();

                // Only categories detached in StoreCategory and not re-added are deleted
                // physically. Null entries are skipped but still counted for progress.
                int nMax = _removedChildren.Values.Count;
                int i = 0;
                WriteProgress(progressLogger, string.Format("Deleting {0} old categories...", nMax));
                foreach (QuestionCategory qc in _removedChildren.Values)
                {
                    i++;
                    if (OnProgress != null)
                        OnProgress(this, false, (100 * i) / nMax, ":AdminQuestionsImport.DeleteOldCategories", null);
                    if (qc == null)
                        continue;
                    WriteProgress(progressLogger, string.Format("Deleting category {0}", qc.Name == null ? qc.Id.ToString() : qc.Name.GetText(new LanguagePrefs())));
                    dataLayer.DeleteTasQuestionCategoryPhysical(qc.Id, _userId);
                }
                
                ReduceServerLoad();
                SerializeOptions opts = new SerializeOptions();
                opts.OnProgress = OnProgress;

                WriteProgress(progressLogger, "Saving modified question-tree...");
                // Saves the new tree's root and then only the categories also present in the
                // imported structure.
                SaveQuestionCategoryWithProgress(dataLayer, _qcNewQuestionTree, _questionTree, opts);

                WriteProgress(progressLogger, "Saving existing deleted questions...");
                // The special categories are saved whole, since StoreQuestion, StoreFlatCategories
                // and StoreSubjectGroup changed them in memory.
                dataLayer.SaveQuestionCategory(_qcExistingDeletedQuestions, new SerializeOptions(), _userId);
                WriteProgress(progressLogger, "Saving existing topic groups...");
                dataLayer.SaveQuestionCategory(_qcExistingTopicGroups, new SerializeOptions(), _userId);
                WriteProgress(progressLogger, "Saving existing flat categories...");
                dataLayer.SaveQuestionCategory(_qcExistingFlatCategories, new SerializeOptions(), _userId);

                //double referenced questions always modify ids but not creation ids
                //so the named questions have to be saved after all the others are in the database 
                foreach (Guid catId in _doubleReferencedQuestions.Keys)
                {
                    // catId is an id from the original tree. If that category was removed from the
                    // new tree during the import, it is not found and no clone is made.
                    QuestionCategory qc = FindCategoryById(_qcNewQuestionTree, catId);
                    if (qc != null)
                    {
                        foreach (Guid qId in _doubleReferencedQuestions[catId])
                        {
                            Question qOrigToClone = dataLayer.GetQuestion(qId, SerializeOptions.Default);
                            Question q = (Question)qOrigToClone.Clone();
                            // The clone gets a fresh id, a fresh creation id and a prefixed name.
                            // It is then a separate question owned by the other category, and
                            // later creation-id lookups cannot confuse it with the imported one.
                            q.Id = Guid.NewGuid();
                            q.Name = CreateNameWithImportPrefix(qOrigToClone.Name);
                            q._creationId = Guid.NewGuid();
                            q.CreatedByUserId = _userId;
                            q.Created = DataLayer.DatabaseTime;
                            q.ModifiedByUserId = null;
                            q.Modified = null;
                            dataLayer.SaveQuestion(q, SerializeOptions.Default, _userId);
                            // The category's reference is swapped from the shared question to its
                            // clone and saved right away.
                            qc.RemoveQuestionId(qOrigToClone.Id);
                            qc.AddQuestion(q);
                        }
                        dataLayer.SaveQuestionCategory(qc, SerializeOptions.Default, _userId);
                    }
                }

                ReduceServerLoad();
 
                DateTime start = DateTime.Now;
                nMax = _removedQuestions.Count;
                WriteProgress(progressLogger, string.Format("Deleting {0} old questions permanently...", nMax));
                i = 0;
                foreach (Guid qId in _removedQuestions)
                {
                    i++;
                    if (OnProgress != null)
                        OnProgress(this, false, (100 * i) / nMax, ":AdminQuestionsImport.DeleteOldQuestions", null);
                    // A failed permanent delete is logged and the loop continues. The count in the
                    // action log is nMax either way.
                    try
                    {
                        WriteProgress(progressLogger, string.Format("Deleting question id = '{0}'", qId));
                        dataLayer.DeleteQuestionPermanent(qId);
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format("DeleteQuestionPermanent id='{0}' failed.", qId), e);
                    }
                }
                // The action log entry carries the duration of the delete pass in milliseconds.
                if (nMax > 0)
                    AppUser.LogAction(_mandatorId, _userId, EnumAction.BizLogicAction, string.Format("{0} questions were deleted by import permanently from db.", nMax), Convert.ToInt32(DateTime.Now.Subtract(start).TotalMilliseconds));
            }

            //new test pools have to occur for tests containing deleted or updated questions
            //because of new category-tree (this can't be obtained by timestamp related sync).
            QuestionCategory qcTree = _qcNewQuestionTree;
            // The working trees are released, but _removedQuestions and _savedQuestions are still
            // needed to check the frozen test sessions.
            _removedChildren = null;
            _qcExistingFlatCategories = null;
            _qcExistingTopicGroups = null;
            _qcExistingDeletedQuestions = null;
            _qcNewQuestionTree = null;
            _qcOrigQuestionTree = null;
                
            DataTable testTable = dataLayer.GetTestTableByMandator(_mandatorId, false, true, _languageId, AppUser.Get(_userId));
            int j = 0;
            Guid testId = Guid.Empty;
            WriteProgress(progressLogger, string.Format("Fixing frozen test sessions, check {0} tests...", testTable.Rows.Count));
            foreach (DataRow rowTest in testTable.Rows)
            {
                try
                {
                    j++;
                    if (OnProgress != null)
                        OnProgress(this, false, (100 * j) / testTable.Rows.Count, ":AdminQuestionsImport.CorrectFrozenTestSessions", null);

                    // testId lives outside the try so the catch can log which test failed.
                    testId = (Guid)rowTest["id"];
                    Test test = dataLayer.GetTest(testId, SerializeOptions.Default);
                    if (test == null)
                        continue;

                    WriteProgress(progressLogger, string.Format("Check test \"{0}\"", test.Title==null ? test.Id.ToString() : test.Title));

                    // A true result from the pool rebuild already forces the save below.
                    bool updateTestPools = test.RebuildQuestionPools(qcTree);
                    if (test.FrozenTestSession != null)
                    {
                        foreach (TestSessionPart part in test.FrozenTestSession.Parts)
                        {
                            // Any session question that was removed or saved by this import forces
                            // a new frozen session; the search stops at the first hit.
                            foreach (TestSessionQuestion tsq in part.SessionQuestions)
                            {
                                //test pools will be updated for saved and removed questions
                                if (_removedQuestions.Contains(tsq.Question.Id) || _savedQuestions.Contains(tsq.Question.Id) || updateTestPools)
                                {
                                    updateTestPools = true;
                                    break;
                                }
                            }
                            if (updateTestPools)
                                break;
                        }
                        if (updateTestPools)
                        {
                            // The frozen session is rebuilt from the test with the new pools.
                            TestSession ts = TestSession.NewFromFrozenTestSession(test, dataLayer, true, false, false);
                            test.FrozenTestSession = ts;
                        }
                    }

                    // A failure on one test is logged and the remaining tests are still checked.
                    if (updateTestPools)
                    {
                        WriteProgress(progressLogger, string.Format("Updating test '{0}'", test.Title==null ? test.Id.ToString() : test.Title));
                        test.Save(SerializeOptions.Default, _userId);
                    }
                }
                catch (Exception e)
                {
                    log.Error(string.Format("Update test id='{0}' failed.", testId), e);
                }
            }

            // nChanged is only incremented for applied categories in ApplyCategory. An import that
            // changes only questions returns false.
            return nChanged > 0;
        }

        /// <summary>
        /// Removes all direct synchronisation information from file.
        /// Potential pitfall: If a question is updated by import and has been previously deleted, it will remain deleted.
        /// </summary>
        public void SyncQuestionsByTimeStamp()
        {
            // Only question tasks change, and only Replace becomes ByTimestamp; category tasks
            // stay as read. This takes effect only between ImportFromFile, which rebuilds the task
            // lists, and ApplyImportedToDatalayer.
            foreach (IdPair pair in _taskSyncQuestions)
            {
                if (pair.SyncType == ETransferType.Replace)
                    pair.SyncType = ETransferType.ByTimestamp;
            }
        }

        private void SaveQuestionCategoryWithProgress(DataLayerDb dataLayer, QuestionCategory complete, QuestionCategory imported, SerializeOptions options)
        {
            // Progress counts saved categories of the imported tree; SaveQuestionCategory
            // increments _progressCount once per save.
            _maxProgressCount = imported.QuestionCategoryCountRecursively();
            _progressCount = 0;

            List<Guid> affectedCatIds = new List<Guid>();

            imported.CategoryCreationIds(ref affectedCatIds);
            SaveQuestionCategory(dataLayer, complete, affectedCatIds, options);
        }

        private void SaveQuestionCategory(DataLayerDb dataLayer, QuestionCategory complete, List<Guid> affectedCatIds, SerializeOptions options)
        {
            // Progress is detached during the single-category save, so the nested call does not
            // report its own progress. It is restored before this method reports.
            LongTermOperationFeedbackDelegate progress = options.OnProgress;
            options.OnProgress = null;
            dataLayer.SaveQuestionCategory(complete, options, 0, _userId, false);
            options.OnProgress = progress;

            if (progress != null)
            {
                _progressCount ++;
                progress(this, false, (100 * _progressCount) / _maxProgressCount, ":AdminQuestionsImport.SavingQuestionTree", null);
            }
            // Only children whose creation id belongs to the imported structure are descended
            // into. A category is reached only through ancestors that are also in that set. The
            // root passed in is always saved.
            foreach (QuestionCategory qc in complete.Children)
            {
                if (affectedCatIds.Contains(qc.CreationId))
                {
                    SaveQuestionCategory(dataLayer, qc, affectedCatIds, options);
                }
            }
        }

        #region read xml protected functions

        /// <summary>
        /// Skips to the next TaskSyncCategory element (can be SyncedCategoryFromEdb, UploadedCategoryFromEdb, DownloadedCategoryFromEdb)
        /// and appends the information to the task-list.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        private bool ReadTaskSyncCategory(XmlReader reader)
        {
            Guid id;
            if (!ReadAttributeAsGuid(reader, XMLATTR_ID_NAME, out id))
            {
                _errorMsg = "Could not read attribute: "+ XMLATTR_ID_NAME;
                return false;
            }
            Guid creationId;
            if (!ReadAttributeAsGuid(reader, XMLATTR_TASK_CREATIONID_NAME, out creationId))
            {
                _errorMsg = "Could not read attribute: "+ XMLATTR_TASK_CREATIONID_NAME;
                return false;
            }
            ETransferType tSt;
            try
            {
                // Enum.Parse throws on a missing attribute or an unknown name; both end as a read
                // error.
                tSt = (ETransferType)Enum.Parse(typeof(ETransferType), reader.GetAttribute(XMLATTR_TASK_SYNCTYPE_NAME));
            }
            catch
            {
                _errorMsg = "Could not read attribute: " + XMLATTR_TASK_SYNCTYPE_NAME;
                return false;
            }

            _taskSyncCategories.Add(new IdPair(id, creationId, tSt));
			// Advances past the task element, which carries all its data in attributes.
			reader.Read();
            return true;
        }

        /// <summary>
        /// Skips to the next TaskSyncQuestion element (can be SyncedQuestionFromEdb, UploadedQuestionFromEdb, DownloadedQuestionFromEdb)
        /// and appends the information to the task-list.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        private bool ReadTaskSyncQuestion(XmlReader reader)
        {
            Guid id;
            if (!ReadAttributeAsGuid(reader, XMLATTR_ID_NAME, out id))
            {
                _errorMsg = "Could not read attribute: "+ XMLATTR_ID_NAME;
                return false;
            }
            Guid creationId;
            if (!ReadAttributeAsGuid(reader, XMLATTR_TASK_CREATIONID_NAME, out creationId))
            {
                _errorMsg = "Could not read attribute: "+ XMLATTR_TASK_CREATIONID_NAME;
                return false;
            }
            ETransferType tSt;
            try
            {
                tSt = (ETransferType)Enum.Parse(typeof(ETransferType), reader.GetAttribute(XMLATTR_TASK_SYNCTYPE_NAME));
            }
            catch
            {
                _errorMsg = "Could not read attribute: " + XMLATTR_TASK_SYNCTYPE_NAME;
                return false;
            }

            _taskSyncQuestions.Add(new IdPair(id, creationId, tSt));
			reader.Read();
            return true;
        }

        /// <summary>
        /// Reads the data section content for question_categories
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="seminars">Concatentated string list of seminars that were found in the package</param>
        /// <returns></returns>
        private bool ReadDataCategories(XmlReader reader, ref string seminars)
        {
            try
            {
                // Reads consecutive category elements of the four known types and stops at the
                // first other name, which is expected to be the closing element. A later entry
                // with the same id replaces the earlier one.
                while (true)
                {
                    QuestionCategory qc = null;
                    if (reader.Name == "QuestionCategorySeminar")
                    {
                        qc = QuestionCategorySeminar.NewFromXml(reader, new SerializeOptions());
                        QuestionCategorySeminar seminar = (QuestionCategorySeminar)qc;
                        // Seminar names are joined in the import language. Example: two seminars
                        // "A" and "B" give "A, B".
                        if (seminars != string.Empty)
                            seminars += ", ";
                        seminars += seminar.Name.GetText(_languageId, true);
                    }
                    else if (reader.Name == "QuestionCategoryTopic")
                        qc = QuestionCategoryTopic.NewFromXml(reader, new SerializeOptions());
                    else if (reader.Name == "QuestionCategoryLearningTarget")
                        qc = QuestionCategoryLearningTarget.NewFromXml(reader, new SerializeOptions());
                    else if (reader.Name == "QuestionCategory")
                        qc = QuestionCategory.NewFromXml(reader, new SerializeOptions());
                    else
                        break;
                    if (qc != null)
                        _dataCategories[qc.Id] = qc;

                    ReduceServerLoad();
                    reader.Read();
                }
                ReadEndElement(reader, XMLELEM_QUESTIONCATEGORIES_NAME);
                return true;
            }
            catch (Exception e)
            {
                _errorMsg = "Error reading question-category data!\n" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the data section content for questions
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        private bool ReadDataQuestions(XmlReader reader)
        {
            try
            {
                // Same pattern as for categories: duplicates by id keep the last one.
                while (reader.Name == "Question")
                {
                    Question q = Question.NewFromXml(reader, new SerializeOptions());
                    if (q != null)
                        _dataQuestions[q.Id] = q;

                    ReduceServerLoad();
                    reader.Read();
                }
                ReadEndElement(reader, XMLELEM_QUESTIONS_NAME);
                return true;
            }
            catch (Exception e)
            {
                _errorMsg = "Error reading question data!\n" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the data section content for flat question-categories
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        private bool ReadDataFlatCategories(XmlReader reader)
        {
            try
            {
                // The flat category section holds only plain QuestionCategory elements.
                while (reader.Name == "QuestionCategory")
                {
                    QuestionCategory qc = QuestionCategory.NewFromXml(reader, new SerializeOptions());
                    if (qc != null)
                        _dataFlatCategories[qc.Id] = qc;

                    ReduceServerLoad();
                    reader.Read();
                }
                ReadEndElement(reader, XMLELEM_FLATCATEGORIES_NAME);
                return true;
            }
            catch (Exception e)
            {
                _errorMsg = "Error reading flat-category data!\n" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the structure content of the package
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        private bool ReadStructure(XmlReader reader)
        {
            // One structure tree is allowed across the whole file. A second one, even in another
            // package or sync element, fails the import.
            if (_questionTree != null)
            {
                _errorMsg = "Error multiple question-trees are in the package, only one is allowed!";
                return false;
            }
            try
            {
                _questionTree = QuestionCategory.NewFromXml(reader, new SerializeOptions());
                ReduceServerLoad();
                reader.Read();
                return true;
            }
            catch (Exception e)
            {
                _errorMsg = "Error reading structure of question-tree!\n" + e.Message;
                return false;
            }
        }

        #endregion

        #region apply to database

        /// <summary>
        /// Applies the QuestionCategory in qc and all its qc.Children to the database,
        /// mapping the questions given in the _dataQuestion Dictionary. and 
        /// the QuestionCategories given in the _dataCategories Dictionary.
        /// </summary>
        /// <param name="dl">The dl.</param>
        /// <param name="qc">The qc.</param>
        /// <param name="OnProgress">The on progress.</param>
        /// <returns></returns>
        private int ApplyCategory(DataLayerDb dl, QuestionCategory qc, LongTermOperationFeedbackDelegate OnProgress, TextWriter progressLogger)
        {
            if (qc == null)
                return 0;

            int changed = 0;

            // update mandatorid of imported category
            qc.MandatorId = _mandatorId;

            // A structure category is imported only if it has a task that is not Skip and a data
            // entry. Otherwise only its mandator is set, and its questions and children are still
            // processed.
            IdPair idPair = IdPair.FindById(_taskSyncCategories, qc.Id);
            // if question category can be imported
            if (idPair != null && idPair.SyncType != ETransferType.Skip && _dataCategories.ContainsKey(qc.Id))
            {
                // get imported category data
                QuestionCategory qcImported = _dataCategories[qc.Id];
                // find representation in orign tree
                QuestionCategory qcOrigRepresentation = FindCategoryById(_qcOrigQuestionTree, qc.Id);
                // The match in the original tree is searched by id, then by creation id.
                if (qcOrigRepresentation == null)
                    qcOrigRepresentation = FindCategoryByCreationId(_qcOrigQuestionTree, qc.CreationId);

                // check import tasks
                switch (idPair.SyncType)
                {
                    case ETransferType.Create:
                        // will import as new entry
                        qcImported.Id = Guid.NewGuid();
                        // A Create task always produces a new entry. If a match already exists,
                        // the name gets the import prefix and a new creation id, so the two stay
                        // distinguishable.
                        if (qcOrigRepresentation != null)
                        {
                            // only valid if name changed
                            qcImported.Name = CreateNameWithImportPrefix(qcImported.Name);
                            qcImported._creationId = Guid.NewGuid();
                        }
                        // default ignore
                        qcOrigRepresentation = null;

                        // qcOrigRepresentation was nulled above, so StoreCategory detaches nothing
                        // from the new tree for a Create task.
                        qcImported.CreatedByUserId = _userId;
                        qcImported.Created = DataLayer.DatabaseTime;
                        qcImported.ModifiedByUserId = null;
                        qcImported.Modified = null;
                        break;

                    case ETransferType.Replace:
                        // Replace keeps the id and creator of the existing entry but takes the
                        // creation id from the file. Any other sync type, including ByTimestamp,
                        // leaves the imported ids and audit fields as read.
                        if (qcOrigRepresentation != null)
                        {
                            // use the ids of the original db entry
                            // update with imported data
                            qcImported.Id = qcOrigRepresentation.Id;
                            qcImported.CreatedByUserId = qcOrigRepresentation.CreatedByUserId;
                            qcImported.Created = qcOrigRepresentation.Created;
                        }
                        else
                        {
                            // import as new entry
                            qcImported.Id = Guid.NewGuid();
                            qcImported.CreatedByUserId = _userId;
                            qcImported.Created = DataLayer.DatabaseTime;
                        }
                        // The creator may be unknown even on an existing entry; the importing user
                        // is then recorded as creator.
                        if (qcImported.CreatedByUserId == null)
                        {
                            qcImported.CreatedByUserId = _userId;
                            qcImported.Created = DataLayer.DatabaseTime;
                        }
                        qcImported.ModifiedByUserId = _userId;
                        qcImported.Modified = DataLayer.DatabaseTime;
                        break;
                }

                // update mandatorid of imported category
                qcImported.MandatorId = _mandatorId;
                // remap the new ID
                qc.Id = qcImported.Id;
                // The structure node takes over the final Id and CreationId. StoreQuestion finds
                // the parent by qc.Id or qc.CreationId, and SaveQuestionCategoryWithProgress
                // selects categories by the creation ids of this tree.
                qc._creationId = qcImported.CreationId;
                // store imported category
                StoreCategory(dl, qc, qcImported, qcOrigRepresentation);
                // count changes
                changed ++;

                _progressCount ++;
                WriteProgress(progressLogger, string.Format("Imported question category \"{0}\"", qc.Name==null ? qc.Id.ToString() : qc.Name.GetText(new LanguagePrefs())));
                if (OnProgress != null)
                    OnProgress(this, false, (100 * _progressCount) / _maxProgressCount, null, null);
            }

            // import all questions by this category
            foreach (Guid id in qc.QuestionIds)
            {
                //find sync information for this question
                IdPair idPair2 = IdPair.FindById(_taskSyncQuestions, id);
                //check if part of the import....
                if (idPair2 != null && idPair2.SyncType != ETransferType.Skip && _dataQuestions.ContainsKey(id))
                {
                    bool saveQuestion = true;
                    // get imported question data
                    Question qImported = _dataQuestions[id];
                    // find representation in orign tree
                    Question qOrigRepresentation = FindQuestionById(dl, id);
                    if (qOrigRepresentation == null)
                        qOrigRepresentation = FindQuestionByCreationId(dl, qImported.CreationId);
                    // check import tasks
                    switch (idPair2.SyncType)
                    {
                        case ETransferType.Create:
                            // will import as new entry
                            qImported.Id = Guid.NewGuid();
                            if (qOrigRepresentation != null)
                            {
                                // only valid if name changed
                                qImported.Name = CreateNameWithImportPrefix(qImported.Name);
                                qImported._creationId = Guid.NewGuid();
                            }
                            // default ignore
                            qOrigRepresentation = null;
                            qImported.CreatedByUserId = _userId;
                            qImported.Created = DataLayer.DatabaseTime;
                            qImported.ModifiedByUserId = null;
                            qImported.Modified = null;
                            break;

                        case ETransferType.Replace:
                            // The ReplaceMode is downloaded from a repository database and replaces always the old
                            // question or category with the same id.
                            if (qOrigRepresentation != null)
                            {
                                // use the ids of the original db entry
                                // update with imported data
                                qImported.Id = qOrigRepresentation.Id;
                                qImported.CreatedByUserId = qOrigRepresentation.CreatedByUserId;
                                qImported.Created = qOrigRepresentation.Created;
                                // A solution already edited locally is kept over the imported one.
                                if (qOrigRepresentation.Solution != null && qOrigRepresentation.Solution.LayoutableElements.Count > 0)
                                    qImported.Solution = qOrigRepresentation.Solution;
                                // The local lock flag survives the import unless the constructor
                                // asked to override it.
                                if (_overrideQuestionLock==false)
                                    qImported.Locked = qOrigRepresentation.Locked;
                                // A replaced question is kept even if its old category was
                                // removed, so it must leave the permanent-delete list.
                                if (_removedQuestions.Contains(qOrigRepresentation.Id))
                                    _removedQuestions.Remove(qOrigRepresentation.Id);
                            }
                            else
                            {
                                // import as new entry
                                qImported.Id = Guid.NewGuid();
                                qImported.CreatedByUserId = _userId;
                                qImported.Created = DataLayer.DatabaseTime;
                            }
                            if (qImported.CreatedByUserId == null)
                            {
                                qImported.CreatedByUserId = _userId;
                                qImported.Created = DataLayer.DatabaseTime;
                            }
                            qImported.ModifiedByUserId = _userId;
                            qImported.Modified = DataLayer.DatabaseTime;
                            break;

                        case ETransferType.ByTimestamp:
                            {
                                // Reference time for ByTimestamp: the imported Modified, else the
                                // imported Created, else the database time.
                                DateTime? tm = qImported.Modified ?? qImported.Created ?? DataLayer.DatabaseTime;
                                // An existing, not deleted question whose Modified equals the
                                // imported Modified is unchanged. It is still attached to the
                                // tree, but not written again. A deleted match is always saved,
                                // which undeletes it through StoreQuestion.
                                if (qOrigRepresentation != null)
                                {
                                    //skip question if it is not valid (already deleted or still unchanged)
                                    if (qOrigRepresentation.Deleted == null && qOrigRepresentation.Modified != null && qImported.Modified != null && qOrigRepresentation.Modified == qImported.Modified)
                                        saveQuestion = false;

                                    // use the ids of the original db entry
                                    // update with imported data
                                    qImported.Id = qOrigRepresentation.Id;
                                    qImported.CreatedByUserId = qOrigRepresentation.CreatedByUserId;
                                    qImported.Created = qOrigRepresentation.Created;
                                    // Created never gets later than the reference time. Example:
                                    // existing Created at 10:00 and tm at 09:00 gives 09:00.
                                    if (qOrigRepresentation.Created == null || (qOrigRepresentation.Created != null && qOrigRepresentation.Created > tm))
                                        qImported.Created = tm;

                                    // The time stamp tasks decide which edit is the newer edit and thus
                                    // stores the edit.  For some fields it takes care that local changes 
                                    // are not reverted completely.
                                    if (_overrideQuestionLock==false)
                                        qImported.Locked = qOrigRepresentation.Locked;
                                    //if question was updated or newly imported ... mark original in undo list
                                    if (_removedQuestions.Contains(qOrigRepresentation.Id))
                                        _removedQuestions.Remove(qOrigRepresentation.Id);
                                }
                                else
                                {
                                    // import as new entry
                                    qImported.Id = Guid.NewGuid();
                                    qImported.CreatedByUserId = _userId;
                                    qImported.Created = tm;
                                }
                                if (qImported.CreatedByUserId == null)
                                {
                                    qImported.CreatedByUserId = _userId;
                                }
                                qImported.ModifiedByUserId = _userId;
                                // Modified is set to the file's timestamp, not to now. A second
                                // import of the same package then finds equal timestamps and skips
                                // the save.
                                qImported.Modified = tm;
                            }
                            break;
                    }

                    // update mandatorid of imported question
                    qImported.MandatorId = _mandatorId;
                    // Lock holder and lock time are always cleared on imported questions.
                    qImported.LockedByUser = null;
                    qImported.LockedTime = null;
                    // store question to category
                    StoreQuestion(dl, _questionTree.ContainsQuestionId(id, true), qImported, qOrigRepresentation, saveQuestion);

                    //if this is the last question in the tree that refers to that question we have detect and handle double references
                    if (qImported != null && qOrigRepresentation!=null && qImported.Id == qOrigRepresentation.Id)
                    {
                        // This is reached only when the existing question keeps its id (Replace or
                        // ByTimestamp with a match). Every other category of the original tree
                        // that lists it is recorded, unless its Id or CreationId equals qc's.
                        // After all saves, each recorded category gets its own prefixed clone
                        // instead of the shared question.
                        List<QuestionCategory> parents = FindQuestionParentCategories(_qcOrigQuestionTree, qOrigRepresentation.Id);
                        if (parents.Count > 1 || (parents.Count == 1 && (parents[0].Id != qc.Id && parents[0].CreationId != qc.CreationId)))
                        {
                            foreach (QuestionCategory parent in parents)
                            {
                                if (parent.Id != qc.Id && parent.CreationId != qc.CreationId)
                                {
                                    if (!_doubleReferencedQuestions.ContainsKey(parent.Id))
                                        _doubleReferencedQuestions.Add(parent.Id, new List<Guid>());
                                    if (!_doubleReferencedQuestions[parent.Id].Contains(qOrigRepresentation.Id))
                                        _doubleReferencedQuestions[parent.Id].Add(qOrigRepresentation.Id);
                                }
                            }
                        }
                    }
                 
                    // store question to flat-category if one was imported
                    StoreFlatCategories(dl, id, qImported);

                    _progressCount ++;
                    WriteProgress(progressLogger, string.Format("Imported question \"{0}\"", qImported.Name == null ? qImported.Id.ToString() : qImported.Name.GetText(new LanguagePrefs())));
                    if (OnProgress != null)
                        OnProgress(this, false, (100 * _progressCount) / _maxProgressCount, null, null);
                }
            }
            //needed here, because after first import of question (if the category have children that goes to the while loop below for recursion)
            ReduceServerLoad();

            //we have to re-map exluding questions to new questions since if a referenced question is updated, the register to old id is dropped in the import
            foreach (Guid id in qc.QuestionIds)
            {
                IdPair idPair2 = IdPair.FindById(_taskSyncQuestions, id);
                if (idPair2 != null && idPair2.SyncType != ETransferType.Skip && _dataQuestions.ContainsKey(id))
                {
                    Question q = _dataQuestions[id];
                    bool saveQuestion = false;
                    for(int i=0;i<q.ExcludingQuestions.Count;i++)
                    {
                        Guid idExclQuestion = q.ExcludingQuestions[i];
                        if (_dataQuestions.ContainsKey(idExclQuestion))
                        {
                            Question qExcl = _dataQuestions[idExclQuestion];
                            // The switch above may have given the question object a new Id, while
                            // the dictionary key is still the id from the file. A mismatch means
                            // the excluded question was re-identified, so the reference is
                            // rewritten. Example: key A, object now has Id B, so A in the list
                            // becomes B.
                            if (qExcl.Id != idExclQuestion)
                            {
                                q.ExcludingQuestions[i] = qExcl.Id;
                                saveQuestion = true;
                            }
                        }
                    }
                    if (saveQuestion)
                    {
                        if (!_savedQuestions.Contains(id))
                            _savedQuestions.Add(id);
                        dl.SaveQuestion(q, SerializeOptions.Default, _userId);
                    }
                }
            }

            ReduceServerLoad();
            // continue with children questioncategories...
            foreach (QuestionCategory qcChild in qc.Children)
            {
                // Children are handled after this category's own questions.
                changed += ApplyCategory(dl, qcChild, OnProgress, progressLogger);
            }

            //return the number of changes;
            return changed;
        }

        /// <summary>
        /// Stores the QuestionCategory qc, which was imported from file.
        /// </summary>
        /// <param name="dl">The dl.</param>
        /// <param name="qc">The qc.</param>
        /// <param name="qcImported">The imported category.</param>
        /// <param name="qcReplaceExisting">The replace existing.</param>
        /// <returns></returns>
        private QuestionCategory StoreCategory(DataLayerDb dl, QuestionCategory qc, QuestionCategory qcImported, QuestionCategory qcReplaceExisting)
        {
            if (dl == null || _qcOrigQuestionTree==null || _qcNewQuestionTree==null || qc == null  || qcImported == null)
                return null;

            //if we replace a not yet marked category==> remove it from the parent to mark it for delete
            if (qcReplaceExisting != null)
            {
                // The existing category is detached from the new tree, and its whole subtree is
                // registered for physical deletion together with its questions.
                QuestionCategory cat = FindCategoryById(_qcNewQuestionTree, qcReplaceExisting.Id);
                if (cat != null)
                {
                    QuestionCategory parent = cat.Parent;
                    if (parent != null)
                    {
                        parent.RemoveChild(cat);
                        RemoveCategory(cat);
                    }
                }
            }

            // make sure qc has a parent, otherwise ignore dependency
            QuestionCategory parentNew;

            // Seminars always go directly under the tree root. Other categories need their parent
            // in the new tree. A missing parent is created from an empty clone of the structure
            // parent, recursively up to an existing ancestor.
            if (qc.Parent != null && !(qc is QuestionCategorySeminar))
            {
                parentNew = FindCategoryById(_qcNewQuestionTree, qc.Parent.Id);
                if (parentNew == null)
                    parentNew = FindCategoryByCreationId(_qcNewQuestionTree, qc.Parent.CreationId);

                if (parentNew == null)
                    parentNew = StoreCategory(dl, qc.Parent, CloneCategory(qc.Parent), null);
            }
            else
            {
                parentNew = _qcNewQuestionTree;
            }
            

            // ignore import if no parent found
            if (parentNew == null)
                return null;
            // check special purpose destinations
            if (qcImported is QuestionCategoryTopic)
            {
                QuestionCategoryTopic qt = (QuestionCategoryTopic)qcImported;
                // special case
                if (qt.SubjectGroup != null)
                    qt.SubjectGroup = StoreSubjectGroup(qt.SubjectGroup);
            }

            // The imported category starts without questions and polls; StoreQuestion attaches
            // questions one by one.
            qcImported.RealQuestionIds.Clear();
            qcImported.PollIds.Clear();

            // everything set, add to datalayer
            parentNew.AddChild(qcImported);
            // A category added back under the same id is no longer deleted. Its children stay
            // registered unless they are imported too.
            if (_removedChildren.ContainsKey(qcImported.Id))
                _removedChildren.Remove(qcImported.Id);
            return qcImported;
        }

        /// <summary>
        /// Stores the Question q which is added to the id of the parent QuestionCategory qc.
        /// </summary>
        /// <param name="dl">The dl.</param>
        /// <param name="qc">The qc.</param>
        /// <param name="q">The q.</param>
        /// <returns></returns>
        private Question StoreQuestion(DataLayerDb dl, QuestionCategory qc, Question qImported, Question qReplaceExisting, bool saveQuestion)
        {
            if (dl == null || _qcOrigQuestionTree==null || _qcNewQuestionTree == null || _qcExistingDeletedQuestions==null || qc == null || qImported == null)
                return null;

            // An existing question is taken out of its current category in the new tree. If it is
            // not in the tree, it is removed from the deleted questions, which undeletes it.
            if (qReplaceExisting != null)
            {
                //if we replace a not yet marked question==> remove it from the parent to mark it for delete
                QuestionCategory parent = _qcNewQuestionTree.ContainsQuestionId(qReplaceExisting.Id, true);
                if (parent != null)
                {
                    parent.RemoveQuestionId(qReplaceExisting.Id);
                }
                else
                {
                    //remove links to deleted items since this question might be deleted and undeleted by import...
                    if (_qcExistingDeletedQuestions.ContainsQuestionId(qReplaceExisting.Id, true) != null)
                        _qcExistingDeletedQuestions.RemoveQuestionId(qReplaceExisting.Id);
                }
            }
            
            // The parent category is found by id, then by creation id, and created if missing.
            // Without a parent the question is not stored.
            QuestionCategory parentNew = FindCategoryById(_qcNewQuestionTree, qc.Id);
            if (parentNew == null)
                parentNew = FindCategoryByCreationId(_qcNewQuestionTree, qc.CreationId);
            if (parentNew == null)
                parentNew = StoreCategory(dl, qc, CloneCategory(qc), null);

            // ignore import if no parent found
            if (parentNew == null)
                return null;

            // everything set, add to datalayer
            parentNew.AddQuestion(qImported);

            // store question to database immediately
            //if we import a variant of the question - the variant check also happens within question.Save()
            if (saveQuestion)
            {
                // _savedQuestions decides later which frozen test sessions are rebuilt.
                if (!_savedQuestions.Contains(qImported.Id))
                    _savedQuestions.Add(qImported.Id);
                dl.SaveQuestion(qImported, new SerializeOptions(), _userId);
            }
            
            return qImported;
        }

        /// <summary>
        /// Stores the FlatQuestionCategories qcOrigTree is added to the id of the parent QuestionCategory qc.
        /// </summary>
        /// <param name="dl">The dl.</param>
        /// <param name="qc">The qc.</param>
        /// <param name="q">The q.</param>
        /// <returns></returns>
        private bool StoreFlatCategories(DataLayerDb dl, Guid importedId, Question q)
        {
            if (dl == null || _qcExistingFlatCategories == null)
                return false;

            // Flat categories in the file are matched by the question's file id (importedId);
            // existing flat categories are checked against q.Id, which may already be new.
            List<IdPair> flatCategories2Import = new List<IdPair>();
            foreach (QuestionCategory qcFlatSrc in _dataFlatCategories.Values)
            {
                if (qcFlatSrc.QuestionIds.Contains(importedId))
                    flatCategories2Import.Add(new IdPair(qcFlatSrc.Id, qcFlatSrc.CreationId, ETransferType.Replace));
            }

            // Membership in flat categories mirrors the file for this question. Matching existing
            // flat categories (by id, then creation id) gain it; all others lose it. Matched
            // entries leave the list, so what remains must be created.
            foreach (QuestionCategory qcFlatSql in _qcExistingFlatCategories.Children)
            {
                IdPair idPair = IdPair.FindById(flatCategories2Import, qcFlatSql.Id);
                if (idPair == null)
                    idPair = IdPair.FindByCreationId(flatCategories2Import, qcFlatSql.CreationId);
                if (idPair != null)
                {
                    if (!qcFlatSql.QuestionIds.Contains(q.Id))
                    {
                        qcFlatSql.AddQuestion(q);
                    }
                    flatCategories2Import.Remove(idPair);
                }
                else
                {
                    if (qcFlatSql.QuestionIds.Contains(q.Id))
                    {
                        qcFlatSql.RemoveQuestionId(q.Id);
                    }
                }
            }

            //and all the remaining IDs ... also with replace because they don't exist yet
            foreach (IdPair idPair in flatCategories2Import)
            {
                QuestionCategory qcFlatSrc = _dataFlatCategories[idPair.Id];
                if (qcFlatSrc != null)
                {
                    QuestionCategory qc = (QuestionCategory)qcFlatSrc.Clone();
                    // New id, but the file's creation id is kept. Later questions and later
                    // imports then match it by creation id.
                    qc.Id = Guid.NewGuid();
                    qc._creationId = qcFlatSrc.CreationId;
                    qc.MandatorId = _mandatorId;
                    qc.CreatedByUserId = _userId;
                    qc.Created = DataLayer.DatabaseTime;
                    qc.ModifiedByUserId = null;
                    qc.Modified = null;

                    qc.AddQuestion(q);
                    // Once added here, the next question naming the same flat category finds it
                    // among the children and does not create a second copy.
                    _qcExistingFlatCategories.AddChild(qc);
                }
            }
            

            return true;
        }

        /// <summary>
        /// Stores the subject group.
        /// </summary>
        /// <param name="qcImportedSubjectGroup">The qc subject group.</param>
        /// <returns></returns>
        private QuestionCategory StoreSubjectGroup(QuestionCategory qcImportedSubjectGroup)
        {
            if (qcImportedSubjectGroup == null || _qcExistingTopicGroups == null)
                return null;

            QuestionCategory qcOldSubjectGroup = FindCategoryById(_qcExistingTopicGroups, qcImportedSubjectGroup.Id);
            // A subject group is matched by id, then by creation id.
            if (qcOldSubjectGroup == null)
                qcOldSubjectGroup = FindCategoryByCreationId(_qcExistingTopicGroups, qcImportedSubjectGroup.CreationId);

            if (qcOldSubjectGroup == null)
            {
                // clone group entry, for it is imported anyway
                qcOldSubjectGroup = (QuestionCategory)qcImportedSubjectGroup.Clone();
                // A new group gets its own id but keeps the file's creation id, so later imports
                // match it.
                qcOldSubjectGroup.Id = Guid.NewGuid();
                qcOldSubjectGroup._creationId = qcImportedSubjectGroup.CreationId;
                qcOldSubjectGroup.MandatorId = _mandatorId;
                qcOldSubjectGroup.CreatedByUserId = _userId;
                qcOldSubjectGroup.Created = DataLayer.DatabaseTime;
                qcOldSubjectGroup.ModifiedByUserId = null;
                qcOldSubjectGroup.Modified = null;
                // append, chance for multiple same group topics
                _qcExistingTopicGroups.AddChild(qcOldSubjectGroup);
            }
            else
            {
                //update existing elements
                qcOldSubjectGroup.ModifiedByUserId = _userId;
                // An existing group only takes over name and description; its id stays, so the
                // topic points to the database group.
                qcOldSubjectGroup.Modified = DataLayer.DatabaseTime;
                qcOldSubjectGroup.Name = qcImportedSubjectGroup.Name;
                qcOldSubjectGroup.Description = qcImportedSubjectGroup.Description;
            }

            return qcOldSubjectGroup;
        }

        /// <summary>
        /// Removes the category.
        /// </summary>
        /// <param name="qc">The qc.</param>
        private void RemoveCategory(QuestionCategory qc)
        {
            // Registers the category, every question id in it and its whole subtree for deletion,
            // without duplicate question ids.
            _removedChildren[qc.Id] = qc;

            if (qc != null)
            {
                foreach (Guid qId in qc.QuestionIds)
                {
                    if (!_removedQuestions.Contains(qId))
                        _removedQuestions.Add(qId);
                }
            }

            foreach (QuestionCategory qcChild in qc.Children)
            {
                RemoveCategory(qcChild);
            }
        }

        /// <summary>
        /// Clones the category qcOrig, sets original creation id and resets some data to valid members
        /// </summary>
        /// <param name="qcOrig">The original category.</param>
        /// <returns></returns>
        private QuestionCategory CloneCategory(QuestionCategory qcOrig)
        {
            if (qcOrig == null)
                return null;

            // Only the category itself is copied: children, questions and polls are cleared, and
            // the creation id is kept.
            QuestionCategory qc = (QuestionCategory)qcOrig.Clone();
            qc.SetCreationId(qcOrig.CreationId);
            qc.Children.Clear();
            qc.RealQuestionIds.Clear();
            qc.PollIds.Clear();

            // A user id from the file is kept only if that user exists and belongs to this
            // mandator; otherwise the importing user is recorded.
            if (qc.CreatedByUserId == null)
                qc.CreatedByUserId = _userId;
            else
            {
                DataRow rowUser = BOUser.Select((int)qc.CreatedByUserId);
                if (rowUser == null || (Guid)rowUser["mandator_id"] != _mandatorId)
                    qc.CreatedByUserId = _userId;
            }

            if (qc.ModifiedByUserId != null)
            {
                DataRow rowUser = BOUser.Select((int)qc.ModifiedByUserId);
                if (rowUser == null || (Guid)rowUser["mandator_id"] != _mandatorId)
                    qc.ModifiedByUserId = _userId;
            }

            return qc;
        }

        #endregion

        #region helpers

        /// <summary>
        /// adds the import-prefix to every entry given in the PlainMuliLingualText oldName.
        /// </summary>
        /// <param name="oldName">The old name.</param>
        /// <returns></returns>
        PlainMultilingualText CreateNameWithImportPrefix(PlainMultilingualText oldName)
        {
            PlainMultilingualText newName = PlainMultilingualText.New("", _languageId);
            foreach (int lang in oldName.GetLanguages())
            {
                // Every language gets the prefix and "_". Example: prefix "IMP" turns "Algebra"
                // into "IMP_Algebra".
                newName.AddText(_importPrefix + "_" + oldName.GetText(lang, true), lang);
            }
            return newName;
        }

        QuestionCategory FindCategoryById(QuestionCategory qc, Guid id)
        {
            if (qc == null)
                return null;
            // Depth-first, root included; the first match wins.
            if (qc.Id == id)
                return qc;
            foreach (QuestionCategory child in qc.Children)
            {
                QuestionCategory qcFound = FindCategoryById(child, id);
                if (qcFound != null)
                    return qcFound;
            }
            return null;
        }

        /// <summary>
        /// Collects every category in the tree that lists the question, the root included, so a
        /// result with more than one entry means the question is shared.
        /// </summary>
        List<QuestionCategory> FindQuestionParentCategories(QuestionCategory qc, Guid qId)
        {
            List<QuestionCategory> parents = new List<QuestionCategory>();
            if (qc != null)
            {
                if (qc.QuestionIds.Contains(qId))
                    parents.Add(qc);
                foreach (QuestionCategory child in qc.Children)
                {
                    List<QuestionCategory> lstFound = FindQuestionParentCategories(child, qId);
                    if (lstFound.Count > 0)
                        parents.AddRange(lstFound);
                }
                
            }
            return parents;
        }
        

        QuestionCategory _FindCategoryByCreationId(DataLayerDb dl, QuestionCategory qc, Guid creationId)
        {
            if (dl == null)
                return null;

            Guid? id = dl.GetQuestionCategoryIdByCreationId(_mandatorId, creationId);
            if (id == null)
                return null;
            return FindCategoryById(qc, (Guid)id);
        }

        /// <summary>
        /// Finds the category by creation id by simply searching the tree.
        /// </summary>
        /// <param name="qc">The qc.</param>
        /// <param name="creationId">The creation id.</param>
        /// <returns></returns>
        QuestionCategory FindCategoryByCreationId(QuestionCategory qc, Guid creationId)
        {
            if (qc == null)
                return null;
            if (qc.CreationId == creationId)
                return qc;
            foreach (QuestionCategory child in qc.Children)
            {
                QuestionCategory qcFound = FindCategoryByCreationId(child, creationId);
                if (qcFound != null)
                    return qcFound;
            }
            return null;
        }

        /// <summary>
        /// Find a question by id.
        /// This function uses the datalayer to lookup an existing question with a given id.
        /// </summary>
        /// <param name="dl">The data layer.</param>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        Question FindQuestionById(DataLayerDb dl, Guid id)
        {
            if (dl == null)
                return null;

            Question q = dl.GetQuestion(id, new SerializeOptions(false, 0));

            if (q!=null && q.MandatorId != _mandatorId)
                return null;

            return q;
        }

        /// <summary>
        ///  Find a question by creation id.
        /// This function uses the datalayer to lookup an existing question with a given creation id.
        /// </summary>
        /// <param name="dl">The data layer.</param>
        /// <param name="creationId">The creation id.</param>
        /// <returns></returns>
        Question FindQuestionByCreationId(DataLayerDb dl, Guid creationId)
        {
            if (dl == null)
                return null;
            Guid? id = dl.GetQuestionIdByCreationId(_mandatorId, creationId);

            if (id == null)
                return null;

            return dl.GetQuestion((Guid)id, new SerializeOptions(false, 0));
        }

        #endregion
    }
}
