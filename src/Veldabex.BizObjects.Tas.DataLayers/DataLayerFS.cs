/*
 * Stores and loads questions, question templates, tests, test sessions, question categories,
 * certificates, training datasets and binary files as files beneath one root folder, implementing
 * the DataLayer operations on the file system. Most objects are GUID-named XML files in a per-kind
 * subfolder. They are read through GetObjectFromXml and written through SaveObjectToXml, which
 * hand the reader or writer to the object's own FromXml or ToXml. Writes go to WritableXmlPath,
 * which switches to a per-user application-data folder when the root sits on a CD drive, while
 * several reads still use the root itself. Test and test-session listings are cached as XML tables
 * in a Cache folder and rebuilt when the cached row count differs from the number of XML files,
 * and a binary execution counter in the same folder is merged into the test list.
 */
using System;
using System.Data;
using System.Xml;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Tests;
using log4net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// Keeps only paths, a language id, a content identifier and a lazily loaded category tree, so
    /// instances over the same root share state only through the files.
    /// </summary>
    public class DataLayerFs : DataLayer
    {

        #region fields

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DataLayerFs));

        /// <summary>
        /// Fallback target for writes when the root is on a CD. It is built with hard-coded
        /// backslashes and already ends in one, so subfolder names can be appended directly.
        /// </summary>
        private string _tempPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\WELRODOR\\TEMP\\";
        /// <summary>
        /// When not Guid.Empty, WritableXmlPath adds this id as a subfolder of _tempPath, giving
        /// each content on CD its own writable folder.
        /// </summary>
        private Guid _contentIdentifier = Guid.Empty;

        /// <summary>
        /// Each subfolder name ends in the platform separator, so root + folder + file name
        /// concatenates without adding separators.
        /// </summary>
        private static string PATH_TESTS = "Tests" + Path.DirectorySeparatorChar;
        private static string PATH_QUESTION_CATEGORIES = "QuestionCategories" + Path.DirectorySeparatorChar;
        private static string PATH_QUESTIONS = "Questions" + Path.DirectorySeparatorChar;
        private static string PATH_QUESTION_TEMPLATES = "QuestionTemplates" + Path.DirectorySeparatorChar;
        private static string PATH_TEST_SESSIONS = "TestSessions" + Path.DirectorySeparatorChar;
        private static string PATH_CERTIFICATES = "Certificates" + Path.DirectorySeparatorChar;
        private static string PATH_CACHE = "Cache" + Path.DirectorySeparatorChar;
        private static string PATH_TRAININGS = "Trainings" + Path.DirectorySeparatorChar;
        private static string PATH_FILES = "Files" + Path.DirectorySeparatorChar;

        /// <summary>
        /// These names are joined directly to the root or to one of the subfolders above.
        /// </summary>
        private const string FILENAME_QUESTION_CATEGORY_TREE = "QuestionCategoryTree.xml";
        private const string FILENAME_TEST_COUNTER = "TestCounter.dat";
        private const string FILENAME_TRAINING_DATASET = "TrainingsDataset.xml";

        /// <summary>
        /// Each cache table name serves both as the file name "&lt;name&gt;.dat" in the Cache
        /// folder and as the DataTable's TableName, set before writing and before reading so the
        /// elements match.
        /// </summary>
        private const string TABLENAME_TEST_LIST = "TestList";
        private const string TABLENAME_TEST_SESSIONS = "TestSessions";

        /// <summary>
        /// Default root, replaced only by a non-empty value passed through the XmlPath setter.
        /// </summary>
        private string _xmlPath = "e:" + Path.DirectorySeparatorChar;
        private string _binaryPath = "." + Path.DirectorySeparatorChar + "binaries" + Path.DirectorySeparatorChar;
        /// <summary>
        /// Used when a constructor is given no language id; this class only stores and exposes it.
        /// </summary>
        private int _languageId = 1031;
        /// <summary>
        /// Backing field for QuestionCategoryTree, null until the first get or a non-null set.
        /// </summary>
        private Veldabex.BizObjects.Tas.Categories.QuestionCategory _questionCategoryTree;

        /// <summary>
        /// Appended after "_" to a test id to name a default session file, for example
        /// "&lt;testId&gt;_default.xml", which keeps it apart from "&lt;sessionId&gt;.xml" files in
        /// the same folder.
        /// </summary>
        private const string DEFAULT_TS_POSTFIX = "default";

        public const bool IsDebugBuild = false;

        #endregion


        /// <summary>
        /// The root goes through the XmlPath setter, so null or empty keeps the default root and a
        /// missing trailing separator is added.
        /// </summary>
        public DataLayerFs(string xmlPath)
        {
            this.XmlPath = xmlPath;
        }

        public DataLayerFs(string xmlPath, int languageId)
        {
            this.XmlPath = xmlPath;
            this._languageId = languageId;
        }

        /// <summary>
        /// The content identifier only matters when the root is on a CD drive, where it selects a
        /// subfolder of the temp path for writes.
        /// </summary>
        public DataLayerFs(string xmlPath, int languageId, Guid contentIdentifier)
        {
            this.XmlPath = xmlPath;
            this._languageId = languageId;
            this._contentIdentifier = contentIdentifier;
        }

        #region virtual properties

        /// <summary>
        /// Lazily loads the tree from the root's QuestionCategoryTree.xml. If that file is missing
        /// the load yields null, nothing is cached, and every later get tries the file again.
        /// </summary>
        public Veldabex.BizObjects.Tas.Categories.QuestionCategory QuestionCategoryTree
        {
            get
            {
                if (_questionCategoryTree == null)
                {
                    _questionCategoryTree = LoadQuestionCategoryTree();
                }
                return _questionCategoryTree;
            }
            set
            {
                // A null value is ignored, so the setter cannot clear the cache. The tree is saved
                // before it is cached, so if the save throws, the previous tree stays in place.
                if (value != null)
                {
                    SaveQuestionCategoryTree(value);
                    _questionCategoryTree = value;
                }
            }
        }

        public string BinaryPath
        {
            get { return _binaryPath; }
            set { _binaryPath = value; }
        }

        #endregion

        #region properties

        /// <summary>
        /// Built from the root and not redirected, so on CD media these paths point at the
        /// read-only root.
        /// </summary>
        public string QuestionPath
        {
            get { return this.XmlPath + DataLayerFs.PATH_QUESTIONS; }
        }

        public string QuestionTemplatePath
        {
            get { return this.XmlPath + DataLayerFs.PATH_QUESTION_TEMPLATES; }
        }

        /// <summary>
        /// For example, "D:\content" becomes "D:\content\", while "D:\content\" is kept as is. Null
        /// or empty values are ignored and keep the old root.
        /// </summary>
        private string XmlPath
        {
            get { return this._xmlPath; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    this._xmlPath = value;
                    if (this._xmlPath[this._xmlPath.Length - 1] != Path.DirectorySeparatorChar)
                        this._xmlPath += Path.DirectorySeparatorChar;
                }
            }
        }

        /// <summary>
        /// Evaluated on every access. On a CD with content id g this is _tempPath + g + "\", on a
        /// CD without one it is _tempPath, and otherwise it is the root itself.
        /// </summary>
        private string WritableXmlPath
        {
            get
            {
                return this.RunningFromCD ? (_contentIdentifier != Guid.Empty ? _tempPath + _contentIdentifier.ToString() + "\\" : _tempPath) : this._xmlPath;
            }
        }

        /// <summary>
        /// Writable root with the folder guaranteed to exist.
        /// </summary>
        private string WritingXmlPath()
        {
            return WritingXmlPath(string.Empty);
        }

        /// <summary>
        /// Creates the folder, including any missing parents, before returning, so callers can open
        /// a file in it at once. subFolder is expected to end in a separator, as the PATH_
        /// constants do.
        /// </summary>
        private string WritingXmlPath(string subFolder)
        {
            string path = this.WritableXmlPath + subFolder;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public int LanguageId
        {
            get { return this._languageId; }
            set { this._languageId = value; }
        }

        /// <summary>
        /// Checked afresh on each call from the type of the drive holding the root, so each
        /// WritableXmlPath lookup queries drive information again.
        /// </summary>
        public bool RunningFromCD
        {
            get
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(this.XmlPath));
                return drive.DriveType == DriveType.CDRom;
            }
        }
        #endregion


        #region static helper methods
        /// <summary>
        /// Returns false without touching bo when the file does not exist, letting callers fall
        /// back or return null. Parse errors from FromXml propagate to the caller, and the reader
        /// is closed in finally either way.
        /// </summary>
        private static bool GetObjectFromXml(IXmlSerializable bo, string xmlFilePath, SerializeOptions options)
        {
            XmlTextReader reader = null;
            try
            {
                if (File.Exists(xmlFilePath))
                {
                    reader = new XmlTextReader(xmlFilePath);
                    bo.FromXml(reader, options);
                    return true;
                }
                else
                    return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }
        /// <summary>
        /// Creates or overwrites the file as UTF-8. The folder must already exist, which callers
        /// ensure through WritingXmlPath. The method returns true or throws; it never returns
        /// false.
        /// </summary>
        private static bool SaveObjectToXml(IXmlSerializable bo, string xmlFilePath, SerializeOptions options)
        {
            XmlWriter writer = null;
            try
            {
                writer = new XmlTextWriter(xmlFilePath, System.Text.Encoding.UTF8);
                bo.ToXml(writer, options);
                return true;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }
        /// <summary>
        /// A missing file counts as success. A failed delete is logged as a warning and reported as
        /// false, although the callers here ignore the result.
        /// </summary>
        private static bool DeleteObject(string fileName)
        {
            if (File.Exists(fileName))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    log.Warn(ex);
                    return false;
                }
            }

            return true;
        }
        #endregion


        #region virtual methods

        #region question stuff

        /// <summary>
        /// Fills a fresh Question from "&lt;root&gt;Questions\&lt;id&gt;.xml" and returns null when
        /// that file is absent. This reads from the root, not from the writable path.
        /// </summary>
        public override Question GetQuestion(Guid questionId, SerializeOptions options)
        {
            Question q = Question.New();
            if (GetObjectFromXml(q, this.XmlPath + DataLayerFs.PATH_QUESTIONS + questionId.ToString() + ".xml", options))
            {
                return q;
            }
            else
                return null;
        }

        /// <summary>
        /// Same lookup as GetQuestion, but in the QuestionTemplates folder.
        /// </summary>
        public Question GetQuestionTemplate(Guid questionId, SerializeOptions options)
        {
            Question q = Question.New();
            if (GetObjectFromXml(q, this.XmlPath + DataLayerFs.PATH_QUESTION_TEMPLATES + questionId.ToString() + ".xml", options))
            {
                return q;
            }
            else
                return null;
        }

        /// <summary>
        /// Writes through WritingXmlPath, creating the folder if needed and overwriting any
        /// template with the same id.
        /// </summary>
        public void SaveQuestionTemplate(Question q, SerializeOptions options)
        {
            SaveObjectToXml(q, this.WritingXmlPath(DataLayerFs.PATH_QUESTION_TEMPLATES) + q.Id.ToString() + ".xml", options);
        }

        /// <summary>
        /// Writes "&lt;id&gt;.xml" under the writable Questions folder, replacing an existing file
        /// for that id.
        /// </summary>
        public override void SaveQuestion(Question q, SerializeOptions options, int? currentUserId)
        {
            SaveObjectToXml(q, this.WritingXmlPath(DataLayerFs.PATH_QUESTIONS) + q.Id.ToString() + ".xml", options);
        }

        /// <summary>
        /// Deletes from the root's Questions folder; a missing file is not an error.
        /// </summary>
        public override void DeleteQuestion(Guid question_id)
        {
            DataLayerFs.DeleteObject(this.XmlPath + DataLayerFs.PATH_QUESTIONS + question_id.ToString() + ".xml");
        }

        public void DeleteQuestionTemplate(Guid question_id)
        {
            DataLayerFs.DeleteObject(this.XmlPath + DataLayerFs.PATH_QUESTION_TEMPLATES + question_id.ToString() + ".xml");
        }

        /// <summary>
        /// The file store records no locks, so every call returns a new empty list.
        /// </summary>
        public override List<Guid> GetLockedQuestionIds(Guid mandator_id)
        {
            return new List<Guid>();
        }

        /// <summary>
        /// No answer statistics are stored in files, so both counts always come back as zero.
        /// </summary>
        public override void GetQuestionStatistics(Guid questionId, out int correctAnswers, out int wrongAnswers)
        {
            correctAnswers = 0;
            wrongAnswers = 0;
        }

        #endregion


        #region test and testsession stuff

        /// <summary>
        /// The Test starts with a random new id before FromXml fills it from
        /// "&lt;root&gt;Tests\&lt;id&gt;.xml". Returns null when the file is absent.
        /// </summary>
        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public override Test GetTest(Guid test_id, SerializeOptions options)
        {
            Test t = Test.New(Guid.NewGuid());
            if (GetObjectFromXml(t, this.XmlPath + DataLayerFs.PATH_TESTS + test_id.ToString() + ".xml", options))
            {
                return t;
            }
            else
                return null;
        }

        /// <summary>
        /// Loads the test named by the session's TestId; a null session gives null.
        /// </summary>
        [Obsolete("GetTest is deprecated, please use GetTestByUser instead.")]
        public override Test GetTest(TestSession testSession, SerializeOptions options)
        {
            if (testSession != null && !testSession.TestId.Equals(null))
            {
                return GetTest(testSession.TestId, options);
            }
            else
                return null;
        }

        /// <summary>
        /// There is one file per test id, so this reads the same file as GetTest whatever the
        /// version and user.
        /// </summary>
        public override Test GetTestByUser(Guid test_id, int version, SerializeOptions options, AppUser currentUser)
        {
            return GetTest(test_id, options);
        }

        /// <summary>
        /// Writes "&lt;id&gt;.xml" under the writable Tests folder, overwriting an existing test
        /// with that id.
        /// </summary>
        public override void SaveTest(Test t, SerializeOptions options, int? currentUserId)
        {
            DataLayerFs.SaveObjectToXml(t, this.WritingXmlPath(DataLayerFs.PATH_TESTS) + t.Id.ToString() + ".xml", options);
        }

        public override void DeleteTest(Guid test_id, int currentUserId)
        {
            DataLayerFs.DeleteObject(this.XmlPath + DataLayerFs.PATH_TESTS + test_id.ToString() + ".xml");
        }

        /// <summary>
        /// Always loads with SerializeOptions.NoCache, whatever options the caller passes.
        /// </summary>
        public override Test GetTestForPlayer(int user_id, Guid test_id, SerializeOptions options)
        {
            return GetTest(test_id, SerializeOptions.NoCache);
        }

        /// <summary>
        /// Lists every test in the root Tests folder and throws if that folder is missing. The
        /// cached list is returned unchanged when its row count equals the number of XML files.
        /// Only the count is compared, so a file swapped for another keeps the old rows. Example:
        /// with 5 files and 4 cached rows, the table is rebuilt by copying the 4 known rows and
        /// loading the fifth test from its file, and the result is written back to the cache.
        /// </summary>
        public override DataTableTests GetTestsByLearner(int user_id, bool ignoreMaximumTestExecutions)
        {
            string path = this.XmlPath + DataLayerFs.PATH_TESTS;

            if (!Directory.Exists(path))
                throw new Exception("File storage '" + path + "' does not exist!");

            DirectoryInfo dir = new DirectoryInfo(path);
            FileInfo[] fis = dir.GetFiles("*.xml");

            // GetTestList returns null when the cache cannot be read, which the checks below treat
            // as having no cache.
            DataTableTests dtTestList = GetTestList();

            if (dtTestList != null && dtTestList.Table.Rows.Count == fis.Length)
            {
                return dtTestList;
            }

            DataTableTests dtTest = new DataTableTests();
            dtTest.IsTextResourceId = false;

            Dictionary<Guid, int> testCounter = GetTestCounter();

            foreach (FileInfo fi in fis)
            {
                // The file name must begin with a 36-character GUID string. A shorter name throws
                // ArgumentOutOfRangeException, and a non-GUID prefix throws FormatException,
                // aborting the whole listing.
                Guid testId = new Guid(fi.Name.Substring(0, 36));

                if (dtTestList != null)
                {
                    // Builds a filter such as "id='<guid>'" and reuses the cached row instead of
                    // reopening the test file.
                    DataRow[] testRows = dtTestList.Table.Select(string.Format("{0}='{1}'", "id", testId));
                    if (testRows.Length > 0)
                    {
                        dtTest.AddRow(testRows[0]);
                        continue;
                    }
                }

                // NoQuestions reads only the test header. A test whose file has disappeared comes
                // back null and is skipped.
                Test t = this.GetTest(testId, SerializeOptions.NoQuestions);
                if (t != null)
                {
                    dtTest.NewRow();
                    dtTest.TestID = t.Id.Value;
                    dtTest.ModuleID = null;
                    dtTest.Mode = t.Mode;
                    dtTest.Order = string.Empty;
                    dtTest.TitleForLearner = t.TitleForLearners;
                    dtTest.MaximumExecutions = t.MaximumExecutions;
                    // Tests never counted in the counter file show zero executions.
                    dtTest.ExecutionCount = testCounter.ContainsKey(t.Id.Value) ? testCounter[t.Id.Value] : 0;
                }
            }

            // The rebuilt table replaces Cache\TestList.dat under the writable path.
            this.SaveDataTable(dtTest, DataLayerFs.TABLENAME_TEST_LIST);

            return dtTest;
        }

        public override DataTableTests GetTestsByLearner(int user_id)
        {
            return GetTestsByLearner(user_id, false);
        }

        /// <summary>
        /// Reads Cache\TestCounter.dat from the writable path and returns an empty dictionary when
        /// the file does not exist. TestCounterBinder limits the types the formatter may create,
        /// and any other type raises a SerializationException out of this method.
        /// </summary>
        public Dictionary<Guid, int> GetTestCounter()
        {
            Dictionary<Guid, int> values = new Dictionary<Guid, int>();

            if (File.Exists(this.WritableXmlPath + DataLayerFs.PATH_CACHE + DataLayerFs.FILENAME_TEST_COUNTER))
            {
                Stream strm = File.Open(this.WritableXmlPath + DataLayerFs.PATH_CACHE + DataLayerFs.FILENAME_TEST_COUNTER, FileMode.Open);

                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Binder = new TestCounterBinder();
                values = (Dictionary<Guid, int>)binaryFormatter.Deserialize(strm);
                strm.Close();
            }
            return values;
        }

        public void UpdateTestCounter(Guid testId)
        {
            UpdateTestCounter(testId, false);
        }

        /// <summary>
        /// Reads, changes and rewrites the whole counter file. Example: starting from {A:2}, an
        /// update for A gives {A:3}, an update for B gives {A:3,B:1}, and a delete for B gives
        /// {A:3}. Deleting an id that is not present returns without writing anything.
        /// </summary>
        public void UpdateTestCounter(Guid testId, bool delete)
        {
            Dictionary<Guid, int> values = GetTestCounter();
            if (delete)
            {
                if (!values.ContainsKey(testId))
                    return;

                values.Remove(testId);
            }
            else
            {
                if (!values.ContainsKey(testId))
                    values.Add(testId, 1);
                else
                    values[testId] = values[testId] + 1;
            }

            // FileMode.Create truncates the file, so the written dictionary fully replaces the
            // previous contents.
            Stream strm = File.Open(this.WritingXmlPath(DataLayerFs.PATH_CACHE) + DataLayerFs.FILENAME_TEST_COUNTER, FileMode.Create);
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            binaryFormatter.Serialize(strm, values);
            strm.Close();
        }

        public override Dictionary<Guid, List<string>> GetLearningRecommendations(Guid testSession_id, int? user_id)
        {
            throw new Exception("Not yet implemented");
        }

        /// <summary>
        /// Parses the XML string into a DataTable and writes it back with its schema to
        /// "&lt;root&gt;Certificates\&lt;id&gt;.xml", overwriting any earlier certificate, so
        /// LoadCertificate gets typed columns. An empty DataTable cannot infer a schema, so the
        /// string must carry one inline.
        /// </summary>
        public void SaveCertificate(Guid certificateId, string certificateTableXML)
        {
            string path = this.XmlPath + DataLayerFs.PATH_CERTIFICATES;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            XmlWriter writer = null;
            try
            {
                System.Data.DataTable table = new DataTable();
                StringReader sr = new StringReader(certificateTableXML);
                table.ReadXml(sr);

                writer = new XmlTextWriter(path + certificateId.ToString() + ".xml", System.Text.Encoding.UTF8);
                table.WriteXml(writer, XmlWriteMode.WriteSchema);
                writer.Flush();
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Returns only the first row of the stored table, or null when the file is missing or
        /// holds no rows.
        /// </summary>
        public DataRow LoadCertificate(Guid certificateId)
        {
            DataRow row = null;
            string path = this.XmlPath + DataLayerFs.PATH_CERTIFICATES + certificateId.ToString() + ".xml";
            if (File.Exists(path))
            {
                DataTable table = new DataTable();
                table.ReadXml(path);
                if (table.Rows.Count > 0)
                    row = table.Rows[0];
            }
            return row;
        }

        /// <summary>
        /// The default session file is keyed by the test id. The root is searched first and the
        /// writable path second, so on CD a default saved at runtime is found in the temp folder.
        /// The session object is only filled when a file exists, so reusing it for the second
        /// attempt starts clean.
        /// </summary>
        public TestSession GetDefaultTestSession(Guid test_id, SerializeOptions options)
        {
            System.Guid testsession_id = test_id;

            TestSession ts = TestSession.New();
            if (GetObjectFromXml(ts, this.XmlPath + DataLayerFs.PATH_TEST_SESSIONS + testsession_id.ToString() + "_" + DEFAULT_TS_POSTFIX + ".xml", options))
            {
                return ts;
            }
            else if (GetObjectFromXml(ts, this.WritableXmlPath + DataLayerFs.PATH_TEST_SESSIONS + testsession_id.ToString() + "_" + DEFAULT_TS_POSTFIX + ".xml", options))
            {
                return ts;
            }
            return null;
        }

        /// <summary>
        /// Named by ts.TestId rather than the session id, so each test has exactly one default
        /// session file, and a later save overwrites it.
        /// </summary>
        public void SaveDefaultTestSession(TestSession ts, SerializeOptions options)
        {
            SaveObjectToXml(ts, this.WritingXmlPath(DataLayerFs.PATH_TEST_SESSIONS) + ts.TestId.ToString() + "_" + DEFAULT_TS_POSTFIX + ".xml", options);
        }

        /// <summary>
        /// Reads from the writable path, the same folder SaveTestSession writes to.
        /// </summary>
        public override TestSession GetTestSession(Guid testsession_id, SerializeOptions options)
        {
            TestSession ts = TestSession.New();
            if (GetObjectFromXml(ts, this.WritableXmlPath + DataLayerFs.PATH_TEST_SESSIONS + testsession_id.ToString() + ".xml", options))
            {
                return ts;
            }
            else
                return null;
        }

        /// <summary>
        /// After writing the session file, loads the session list, which rebuilds itself when the
        /// file count no longer matches the cache. A row is added only if the session id is still
        /// absent.
        /// </summary>
        public override void SaveTestSession(TestSession ts, SerializeOptions options)
        {
            if (SaveObjectToXml(ts, this.WritingXmlPath(DataLayerFs.PATH_TEST_SESSIONS) + ts.Id.ToString() + ".xml", options))
            {
                DataTableTestSessions dtTestSessions = this.GetTestSessionList();

                if (dtTestSessions.Table.Select(string.Format("{0}='{1}'", "id", ts.Id)).Length == 0)
                {
                    dtTestSessions.NewRow();
                    dtTestSessions.TestSessionID = ts.Id;
                    dtTestSessions.TestID = ts.TestId;
                    dtTestSessions.Status = 0;
                }
            }
        }

        /// <summary>
        /// Removes the file from the writable path only; the cached list notices on its next count
        /// check.
        /// </summary>
        public override void DeleteTasTestSessionPhysical(Guid testsession_id)
        {
            DataLayerFs.DeleteObject(this.WritableXmlPath + DataLayerFs.PATH_TEST_SESSIONS + testsession_id.ToString() + ".xml");
        }

        public override DataTable GetStatsTestSessions(Guid? testSession_id)
        {
            return null;
        }

        /// <summary>
        /// Starts from the cached table and returns it when the TestSessions folder does not exist.
        /// When the cache is missing or its row count differs from the file count, rebuilds from
        /// the files with status 0 and writes the result back. Any exception is logged, and
        /// whatever table exists at that point is returned.
        /// </summary>
        public DataTableTestSessions GetTestSessionList()
        {
            DataTableTestSessions dt = new DataTableTestSessions();
            try
            {
                //geladene Daten sind nicht uptodate
                this.LoadDataTable(dt, DataLayerFs.TABLENAME_TEST_SESSIONS);

                string path = this.WritableXmlPath + DataLayerFs.PATH_TEST_SESSIONS;

                if (!Directory.Exists(path))
                    return dt;

                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] fis = dir.GetFiles("*.xml");

                if (dt.Table == null || fis.Length != dt.Table.Rows.Count)
                {
                    dt = new DataTableTestSessions();
                    foreach (FileInfo fi in fis)
                    {
                        // Takes the first 36 characters of the file name as the session id, which
                        // GetTestSession then resolves to "<id>.xml".
                        Guid testId = new Guid(fi.Name.Substring(0, 36));

                        TestSession ts = this.GetTestSession(testId, SerializeOptions.NoQuestions);
                        if (ts != null)
                        {
                            dt.NewRow();
                            dt.TestSessionID = ts.Id;
                            dt.TestID = ts.TestId;
                            dt.Status = 0;
                        }
                    }

                    this.SaveDataTable(dt, DataLayerFs.TABLENAME_TEST_SESSIONS);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return dt;
        }
        #endregion


        #region testcategory stuff

        /// <summary>
        /// Delegates with fixed options built as SerializeOptions(false, 0), whatever the caller
        /// needs.
        /// </summary>
        public override QuestionCategory GetSingleQuestionCategory(Guid categoryId)
        {
            return this.GetQuestionCategory(categoryId, new SerializeOptions(false, 0));
        }

        /// <summary>
        /// Tries the base category parser, then the learning-target, topic and seminar parsers in
        /// that order, and returns the first result that does not throw. If all four fail it
        /// returns null; the reader is closed in finally in every case.
        /// </summary>
        public override QuestionCategory GetQuestionCategory(Guid categoryId, Veldabex.BizObjects.Tas.SerializeOptions options)
        {
            XmlTextReader reader = new XmlTextReader(this.XmlPath + DataLayerFs.PATH_QUESTION_CATEGORIES + categoryId.ToString() + ".xml");
            try
            {
                return Veldabex.BizObjects.Tas.Categories.QuestionCategory.NewFromXml(reader, options);
            }
            catch
            {
                try
                {
                    return Veldabex.BizObjects.Tas.Categories.QuestionCategoryLearningTarget.NewFromXml(reader, options);
                }
                catch
                {
                    try
                    {
                        return Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic.NewFromXml(reader, options);
                    }
                    catch
                    {
                        try
                        {
                            return Veldabex.BizObjects.Tas.Categories.QuestionCategorySeminar.NewFromXml(reader, options);
                        }
                        catch
                        {
                            return null;
                        }

                    }
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Writes "&lt;id&gt;.xml" under the writable QuestionCategories folder.
        /// </summary>
        public override void SaveQuestionCategory(QuestionCategory cat, SerializeOptions options, Int32? userId)
        {
            DataLayerFs.SaveObjectToXml(cat, this.WritingXmlPath(DataLayerFs.PATH_QUESTION_CATEGORIES) + cat.Id.ToString() + ".xml", options);
        }

        /// <summary>
        /// Deletes from the root's QuestionCategories folder; a missing file is not an error.
        /// </summary>
        public override void DeleteTasQuestionCategoryPhysical(Guid category_id, int currentUserId)
        {
            DataLayerFs.DeleteObject(this.XmlPath + DataLayerFs.PATH_QUESTION_CATEGORIES + category_id.ToString() + ".xml");
        }


        #endregion


        #region other stuff
        /// <summary>
        /// Reads QuestionCategoryTree.xml from the root with AllowEmptyName set, and returns null
        /// when the file is absent.
        /// </summary>
        private Veldabex.BizObjects.Tas.Categories.QuestionCategory LoadQuestionCategoryTree()
        {

            Veldabex.BizObjects.Tas.Categories.QuestionCategory tree = Veldabex.BizObjects.Tas.Categories.QuestionCategory.New();
            SerializeOptions options = new SerializeOptions();
            options.AllowEmptyName = true;

            if (GetObjectFromXml(tree, this.XmlPath + DataLayerFs.FILENAME_QUESTION_CATEGORY_TREE, options))
            {
                return tree;
            }
            else
                return null;

        }

        /// <summary>
        /// Writes the tree file to the writable root, which the CD case redirects to the temp
        /// folder.
        /// </summary>
        private void SaveQuestionCategoryTree(Veldabex.BizObjects.Tas.Categories.QuestionCategory questionCategory)
        {
            DataLayerFs.SaveObjectToXml(questionCategory, this.WritingXmlPath() + DataLayerFs.FILENAME_QUESTION_CATEGORY_TREE, new SerializeOptions());
        }

        /// <summary>
        /// Searches the cached category tree for the question, loading the tree on first use.
        /// Returns null when no tree file exists.
        /// </summary>
        public override Veldabex.BizObjects.Tas.Categories.QuestionCategory GetQuestionParentCategory(Guid question_id)
        {
            return this.QuestionCategoryTree != null ? this.QuestionCategoryTree.ContainsQuestionId(question_id, true) : null;
        }

        public override Guid GetSpecialQuestionCategoryId(Guid mandator_id, Veldabex.BizObjects.Tas.Categories.QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override Veldabex.BizObjects.Tas.Categories.QuestionCategory GetSpecialQuestionCategory(Guid mandator_id, Veldabex.BizObjects.Tas.Categories.QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override List<PermissionInfo> GetPermissions(Guid objectId)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override PermissionInfo GetPermission(Guid objectId, int userId)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void SavePermission(Guid objectId, int userId, bool permitted, bool permitted_at_children)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool DeleteTasPermissionPhysical(Guid objectId, int userId)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        #endregion


        #region other methods

        /// <summary>
        /// Writes the whole DataSet with its schema to
        /// "&lt;root&gt;Trainings\TrainingsDataset.xml", creating the folder when missing and
        /// replacing an earlier file.
        /// </summary>
        public void SaveOfflineTrainings(DataSet ds)
        {
            string path = this.XmlPath + DataLayerFs.PATH_TRAININGS;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string filename = this.XmlPath + DataLayerFs.PATH_TRAININGS + DataLayerFs.FILENAME_TRAINING_DATASET;
            ds.WriteXml(filename, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Returns null when no training file exists; otherwise the embedded schema restores the
        /// column types.
        /// </summary>
        public DataSet GetOfflineTrainings()
        {
            DataSet ds = new DataSet();
            string filename = this.XmlPath + DataLayerFs.PATH_TRAININGS + DataLayerFs.FILENAME_TRAINING_DATASET;
            if (File.Exists(filename))
            {
                ds.ReadXml(filename);
                return ds;
            }

            return null;
        }

        /// <summary>
        /// Parses the DataSet from an in-memory XML string. Parse errors are logged and give null
        /// instead of throwing.
        /// </summary>
        public DataSet GetOfflineTrainings(System.Text.StringBuilder datasetXML)
        {
            try
            {
                DataSet ds = new DataSet();
                using (System.Xml.XmlReader sr = System.Xml.XmlReader.Create((new System.IO.StringReader(datasetXML.ToString()))))
                { ds.ReadXml(sr, System.Data.XmlReadMode.Auto); }
                return ds;
            }
            catch (System.Exception ex)
            {
                log.Error(ex);
            }
            return null;
        }

        #endregion

        #region file methods

        /// <summary>
        /// Reads "&lt;root&gt;Files\&lt;id&gt;.dat" into filedata. Returns false for Guid.Empty, a
        /// missing folder, a missing file, or any I/O error, which is logged.
        /// </summary>
        public bool LoadFileFromLocalStore(out byte[] filedata, Guid fileId)
        {

            filedata = null;
            if (fileId == Guid.Empty)
            {
                return false;
            }

            string path = this.XmlPath + DataLayerFs.PATH_FILES;
            if (!Directory.Exists(path))
            {
                return false;
            }

            FileStream fs = null;

            try
            {
                string filename = path + fileId.ToString() + ".dat";
                if (!File.Exists(filename))
                {
                    return false;
                }

                fs = new FileStream(filename, FileMode.Open);
                filedata = new byte[fs.Length];
                // The whole file is read in one call, with its length converted to int for the
                // count.
                fs.Read(filedata, 0, Convert.ToInt32(fs.Length));
                fs.Flush();

                return true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Load file from local store failed!", ex); // Don't change this errormessage because app is using it!
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Refuses null data or Guid.Empty and returns false. An empty array still writes a
        /// zero-byte file. Creates the Files folder when needed and overwrites any file with the
        /// same id.
        /// </summary>
        public bool SaveFileToLocalStore(byte[] filedata, Guid fileId)
        {

            if (filedata == null || fileId == Guid.Empty)
            {
                return false;
            }

            FileStream fs = null;

            try
            {
                string path = this.XmlPath + DataLayerFs.PATH_FILES;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                fs = new FileStream(path + fileId.ToString() + ".dat", FileMode.Create);
                fs.Write(filedata, 0, filedata.Length);
                fs.Flush();

                return true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Save file to local store failed!", ex); // Don't change this errormessage because app is using it!
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Copies an existing file into the store as "&lt;id&gt;.dat", overwriting any earlier
        /// copy. A missing source or Guid.Empty returns false without copying.
        /// </summary>
        public bool SaveFileToLocalStore(string path, Guid fileId)
        {

            if (!File.Exists(path) || fileId == Guid.Empty)
            {
                return false;
            }

            try
            {
                string dir = this.XmlPath + DataLayerFs.PATH_FILES;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string filename = dir + fileId.ToString() + ".dat";

                File.Copy(path, filename, true);

                return true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Save file to local store failed!", ex); // Don't change this errormessage because app is using it!
            }

            return false;
        }


        /// <summary>
        /// Errors are logged and not rethrown, so callers get no sign of a failed delete.
        /// </summary>
        public void DeleteFileFromLocalStore(Guid fileId)
        {
            try
            {
                string filename = this.XmlPath + DataLayerFs.PATH_FILES + fileId.ToString() + ".dat";

                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Delete file from local store failed!", ex); // Don't change this errormessage because app is using it!
            }
        }

        #endregion

        #region cache

        /// <summary>
        /// Loads the cached test list and overwrites each row's testExecutionCount from the counter
        /// file. Rows whose id has no counter entry keep their cached value. Any failure is logged
        /// and yields null.
        /// </summary>
        private DataTableTests GetTestList()
        {
            try
            {
                DataTableTests dt = new DataTableTests();
                LoadDataTable(dt, DataLayerFs.TABLENAME_TEST_LIST);

                Dictionary<Guid, int> testCounter = GetTestCounter();
                foreach (DataRow row in dt.Table.Rows)
                {
                    Guid testId = new Guid(row["id"].ToString());
                    if (testCounter.ContainsKey(testId))
                        row["testExecutionCount"] = testCounter[testId];
                }

                return dt;

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return null;
        }


        /// <summary>
        /// Looks in the root's Cache folder first and then in the writable one, so a file shipped
        /// under the root takes precedence over one written at runtime. Returns true only when a
        /// file was actually read; errors are logged and give false.
        /// </summary>
        private bool LoadDataTable(IDataTable table, string tableName)
        {
            Stream strm = null;
            try
            {
                string path = this.XmlPath + DataLayerFs.PATH_CACHE;
                string filename = path + tableName + ".dat";
                if (!File.Exists(filename))
                {
                    path = this.WritableXmlPath + DataLayerFs.PATH_CACHE;
                    filename = path + tableName + ".dat";
                }

                if (File.Exists(filename))
                {
                    table.Table.TableName = tableName;
                    strm = File.Open(filename, FileMode.Open);
                    table.Table.ReadXml(strm);
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                if (strm != null)
                {
                    strm.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Truncates and rewrites "&lt;tableName&gt;.dat" under the writable Cache folder without a
        /// schema, relying on the table type to define its columns when read. Errors are logged,
        /// not thrown.
        /// </summary>
        private void SaveDataTable(IDataTable table, string tableName)
        {
            Stream strm = null;
            try
            {
                table.Table.TableName = tableName;
                strm = File.Open(this.WritingXmlPath(DataLayerFs.PATH_CACHE) + tableName + ".dat", FileMode.Create);
                table.Table.WriteXml(strm, XmlWriteMode.IgnoreSchema);
                strm.Flush();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                if (strm != null)
                {
                    strm.Close();
                }
            }

            return;
        }

        /// <summary>
        /// Restricts what the binary formatter may create when reading the counter file to the
        /// types that make up a Dictionary&lt;Guid, int&gt;.
        /// </summary>
        private sealed class TestCounterBinder : SerializationBinder
        {
            /// <summary>
            /// The default Guid comparer is listed because a Dictionary serializes its comparer
            /// alongside its entries.
            /// </summary>
            private static readonly Type[] AllowedTypes = new Type[]
            {
                typeof(Dictionary<Guid, int>),
                typeof(KeyValuePair<Guid, int>),
                typeof(Guid),
                typeof(int),
                EqualityComparer<Guid>.Default.GetType()
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing false makes an unresolvable name return null, which then fails the check
                // instead of throwing from Type.GetType. Array types are checked by their element
                // type, so KeyValuePair<Guid, int>[] passes while any array of an unlisted type is
                // rejected.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                Type checkedType = (type != null && type.IsArray) ? type.GetElementType() : type;
                if (checkedType == null || Array.IndexOf(AllowedTypes, checkedType) < 0)
                    throw new SerializationException("Unexpected type in test counter file: " + typeName);
                return type;
            }
        }

        #endregion
    }
}
