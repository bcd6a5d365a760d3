/*
 * Exports chosen tests to an XML document and imports such documents into the current mandator. On
 * export, WriteXML loads each requested test and writes the ones the user may read. It then
 * gathers the question categories, questions, subject groups and certificates those tests
 * reference, and appends lists that pair each source id with its creation id. On import,
 * ImportFromXml reads the tests and these id lists in one forward pass. It resolves every creation
 * id to the destination mandator's id through the data layer, rewrites the references inside each
 * test (pruning pools, blocks and parts that end up empty), and saves a clone stamped for the
 * importing user. Creation ids are the shared key that lets references survive the move between
 * mandators. Fields such as _mandatorId, _user, _errorMsg and Eoln come from the base class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Xml;
using WELRODOR.Utils;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.Core.Enums;
using Veldabex.Core.LanguageResource;
using Veldabex.Export;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// Import and export engine for tests, built on XmlImportExportBase, which calls the two
    /// overrides and supplies the progress and error plumbing.
    /// </summary>
    [Serializable]
    public class TestImportExport : XmlImportExportBase
    {
        #region Private

        /// <summary>
        /// One logger shared by all instances; parsing and import failures are logged here and
        /// mostly swallowed rather than rethrown.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestImportExport));

        #endregion

        #region Constants

        /// <summary>
        /// Root element: WriteXML opens the document with it, and ImportFromXml reads nothing
        /// unless the first element carries this name.
        /// </summary>
        protected const string XML_TESTS_ELEMENT = "TasTests";
        protected const string XML_TEST_ELEMENT = "Test";

        /// <summary>
        /// Each ...Ids list element holds empty child elements whose id and creation_id attributes
        /// pair a source id with its creation id.
        /// </summary>
        protected const string XML_QUESTION_CATEGORY_IDS_ELEMENT = "QuestionCategoryIds";
        protected const string XML_QUESTION_CATEGORY_ELEMENT = "QuestionCategory";

        protected const string XML_QUESTION_IDS_ELEMENT = "QuestionIds";
        protected const string XML_QUESTION_ELEMENT = "Question";

        protected const string XML_SUBJECT_GROUP_IDS_ELEMENT = "SubjectGroupIds";
        protected const string XML_SUBJECT_GROUP_ELEMENT = "SubjectGroup";

        protected const string XML_CERTIFICATE_IDS_ELEMENT = "CertificateIds";
        protected const string XML_CERTIFICATE_ELEMENT = "Certificate";

        /// <summary>
        /// XML_ATT_ID also serves as the column name when reading a certificate's id from a
        /// DataRow, in both directions.
        /// </summary>
        protected const string XML_ATT_ID = "id";
        protected const string XML_ATT_CREATIONID = "creation_id";

        #endregion

        #region Public Constructors

        public TestImportExport(Guid mandatorId, AppUser user)
            : base(mandatorId, user)
        { }

        /// <summary>
        /// Same as the other constructor, but also hands the progress writer to the base class for
        /// WriteProgress messages.
        /// </summary>
        public TestImportExport(Guid mandatorId, AppUser user, TextWriter progressLogger)
            : base(mandatorId, user, progressLogger)
        { }

        #endregion

        #region ImportFromXml

        /// <summary>
        /// Returns false only when mapping or saving one test throws; tests handled before that
        /// point are already saved. In every other case it returns true with a summary in
        /// logDescription, even when reading failed and nothing was imported; action is always
        /// ActImportTest.
        /// </summary>
        protected override bool ImportFromXml(XmlReader reader, out string logDescription, out EnumAction action)
        {
            #region init

            // Each dictionary maps an id from the exporting mandator to that item's creation id,
            // filled from the matching id list in the file.
            List<Test> testList = new List<Test>();
            Dictionary<Guid, Guid> questionCategoryCreationIdsBySourceIds = new Dictionary<Guid, Guid>();
            Dictionary<Guid, Guid> questionCreationIdsBySourceIds = new Dictionary<Guid, Guid>();
            Dictionary<Guid, Guid> subjectGroupCreationIdsBySourceIds = new Dictionary<Guid, Guid>();
            Dictionary<Guid, Guid> certificateCreationIdsBySourceIds = new Dictionary<Guid, Guid>();
            DataLayerDb dbDataLayer = new DataLayerDb();
            action = EnumAction.ActImportTest;

            #endregion

            #region read tests

            // The first Read lands on the declaration when there is one, so a second Read is
            // needed to reach the root element.
            reader.Read(); // search node <xml>

            // skip xml declaration
            if (reader.NodeType == XmlNodeType.XmlDeclaration)
            {
                reader.Read();
            }

            // find tests node
            if (reader.Name == XML_TESTS_ELEMENT && reader.IsStartElement())
            {
                // Stored in _ApplicationVersion, which XmlApplicationVersion later exposes to
                // callers.
                _ApplicationVersion = ReadApplicationVersion(reader);

                // One forward pass over the whole document. The five element checks are plain
                // sequential ifs, so a check after a handler sees whatever node that handler left
                // the reader on.
                while (reader.Read())
                {
                    // Empty Test elements are ignored. If a test fails to parse, it is logged and
                    // skipped while the rest continue, so testList holds only the tests that
                    // parsed.
                    if (reader.Name == XML_TEST_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                    {
                        try
                        {
                            Test importTest = Test.NewFromXml(reader, new SerializeOptions());
                            testList.Add(importTest);
                        }
                        catch (Exception ex)
                        {
                            _errorMsg = "Failed to read test!";
                            log.Error(_errorMsg, ex);
                        }
                    }

                    // Reads into the list and loops while the current node is a QuestionCategory
                    // element, moving one node per entry; the loop ends at the first node with
                    // another name, normally the list's end tag.
                    if (reader.Name == XML_QUESTION_CATEGORY_IDS_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                    {
                        try
                        {
                            reader.Read();
                            while (reader.Name == XML_QUESTION_CATEGORY_ELEMENT)
                            {
                                // A missing attribute, or text that is not a GUID, leaves
                                // Guid.Empty here; the pair is then skipped by the check below,
                                // with invalid text logged.
                                Guid sourceId = Guid.Empty;
                                Guid creationId = Guid.Empty;

                                string guidString = reader.GetAttribute(XML_ATT_ID);
                                if (guidString != null)
                                {
                                    try
                                    {
                                        sourceId = new Guid(guidString);
                                    }
                                    catch (Exception ex)
                                    {
                                        _errorMsg = "QuestionCategory.Id: Invalid GUID (" + guidString + ")";
                                        log.Error(_errorMsg, ex);
                                    }
                                }

                                guidString = reader.GetAttribute(XML_ATT_CREATIONID);
                                if (guidString != null)
                                {
                                    try
                                    {
                                        creationId = new Guid(guidString);
                                    }
                                    catch (Exception ex)
                                    {
                                        _errorMsg = "QuestionCategory.CreationId: Invalid GUID (" + guidString + ")";
                                        log.Error(_errorMsg, ex);
                                    }
                                }

                                if (sourceId != Guid.Empty && creationId != Guid.Empty)
                                {
                                    // Dictionary.Add throws on a repeated source id, and the catch
                                    // below then ends reading of this whole list, so later entries
                                    // are lost.
                                    questionCategoryCreationIdsBySourceIds.Add(sourceId, creationId);
                                }

                                reader.Read();
                            }
                        }
                        catch (Exception ex)
                        {
                            _errorMsg = "Failed to read question category ids!";
                            log.Error(_errorMsg, ex);
                        }
                    }

                    // Question list, read the same way as the category list.
                    if (reader.Name == XML_QUESTION_IDS_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                    {
                        try
                        {
                            reader.Read();
                            while (reader.Name == XML_QUESTION_ELEMENT)
                            {
                                Guid sourceId = Guid.Empty;
                                Guid creationId = Guid.Empty;

                                string guidString = reader.GetAttribute(XML_ATT_ID);
                                if (guidString != null)
                                {
                                    try
                                    {
                                        sourceId = new Guid(guidString);
                                    }
                                    catch (Exception ex)
                                    {
                                        _errorMsg = "Question.Id: Invalid GUID (" + guidString + ")";
                                        log.Error(_errorMsg, ex);
                                    }
                                }

                                guidString = reader.GetAttribute(XML_ATT_CREATIONID);
                                if (guidString != null)
                                {
                                    try
                                    {
                                        creationId = new Guid(guidString);
                                    }
                                    catch (Exception ex)
                                    {
                                        _errorMsg = "Question.CreationId: Invalid GUID (" + guidString + ")";
                                        log.Error(_errorMsg, ex);
                                    }
                                }

                                if (sourceId != Guid.Empty && creationId != Guid.Empty)
                                {
                                    questionCreationIdsBySourceIds.Add(sourceId, creationId);
                                }

                                reader.Read();
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Failed to read question ids!", ex);
                            log.Error(_errorMsg, ex);
                        }
                    }

                    // Subject group list, read the same way.
                    if (reader.Name == XML_SUBJECT_GROUP_IDS_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                    {
                        try
                        {
                            reader.Read();
                            while (reader.Name == XML_SUBJECT_GROUP_ELEMENT)
                            {
                                Guid sourceId = Guid.Empty;
                                Guid creationId = Guid.Empty;

                                string guidString = reader.GetAttribute(XML_ATT_ID);
                                if (guidString != null)
                                {
                                    try
                                    {
                                        sourceId = new Guid(guidString);
                                    }
                                    catch (Exception ex)
                                    {
                                        _errorMsg = "SubjectGroup.Id: Invalid GUID (" + guidString + ")";
                                        log.Error(_errorMsg, ex);
                                    }
                                }

                                guidString = reader.GetAttribute(XML_ATT_CREATIONID);
                                if (guidString != null)
                                {
                                    try
                                    {
                                        creationId = new Guid(guidString);
                                    }
                                    catch (Exception ex)
                                    {
                                        _errorMsg = "SubjectGroup.CreationId: Invalid GUID (" + guidString + ")";
                                        log.Error(_errorMsg, ex);
                                    }
                                }

                                if (sourceId != Guid.Empty && creationId != Guid.Empty)
                                {
                                    subjectGroupCreationIdsBySourceIds.Add(sourceId, creationId);
                                }

                                reader.Read();
                            }
                        }
                        catch (Exception ex)
                        {
                            _errorMsg = "Failed to read subject group ids!";
                            log.Error(_errorMsg, ex);
                        }
                    }

                    // Certificate list, read the same way.
                    if (reader.Name == XML_CERTIFICATE_IDS_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                    {
                        try
                        {
                            reader.Read();
                            while (reader.Name == XML_CERTIFICATE_ELEMENT)
                            {
                                Guid sourceId = Guid.Empty;
                                Guid creationId = Guid.Empty;

                                string guidString = reader.GetAttribute(XML_ATT_ID);
                                if (guidString != null)
                                {
                                    try
                                    {
                                        sourceId = new Guid(guidString);
                                    }
                                    catch (Exception ex)
                                    {
                                        _errorMsg = "CertificateId: Invalid GUID (" + guidString + ")";
                                        log.Error(_errorMsg, ex);
                                    }
                                }

                                guidString = reader.GetAttribute(XML_ATT_CREATIONID);
                                if (guidString != null)
                                {
                                    try
                                    {
                                        creationId = new Guid(guidString);
                                    }
                                    catch (Exception ex)
                                    {
                                        _errorMsg = "Certificate CreationId: Invalid GUID (" + guidString + ")";
                                        log.Error(_errorMsg, ex);
                                    }
                                }

                                if (sourceId != Guid.Empty && creationId != Guid.Empty)
                                {
                                    certificateCreationIdsBySourceIds.Add(sourceId, creationId);
                                }

                                reader.Read();
                            }
                        }
                        catch (Exception ex)
                        {
                            _errorMsg = "Failed to read certificate ids!";
                            log.Error(_errorMsg, ex);
                        }
                    }
                }
            }
            else
            {
                // The root element was not found, so every list stays empty.
                _errorMsg = "Content not found!";
            }
            #endregion

            #region save tests

            // Mapping waits until here because the id lists follow the tests in the file, and all
            // of them must be read before any test reference can be rewritten. The missing lists
            // collect source ids with no destination match and are only logged at the end.
            List<string> missingQuestionCategoriesIds = new List<string>();
            List<string> missingQuestionIds = new List<string>();
            List<string> missingSubjectGroupIds = new List<string>();
            List<string> missingCertificateIds = new List<string>();
            Dictionary<Guid, Guid> categories = new Dictionary<Guid, Guid>();
            foreach (Guid sourceId in questionCategoryCreationIdsBySourceIds.Keys)
            {
                // Resolves the creation id inside _mandatorId. A null or empty result counts as
                // missing. Example: source A with creation id C, found as D in this mandator,
                // gives categories[A] = D.
                Guid? destinationId = dbDataLayer.GetQuestionCategoryIdByCreationId(_mandatorId, questionCategoryCreationIdsBySourceIds[sourceId]);
                if (!destinationId.HasValue || (destinationId.Value == Guid.Empty))
                {
                    missingQuestionCategoriesIds.Add(sourceId.ToString());
                    continue;
                }
                categories.Add(sourceId, destinationId.Value);
            }

            Dictionary<Guid, Guid> questions = new Dictionary<Guid, Guid>();
            foreach (Guid sourceId in questionCreationIdsBySourceIds.Keys)
            {
                Guid? destinationId = dbDataLayer.GetQuestionIdByCreationId(_mandatorId, questionCreationIdsBySourceIds[sourceId]);
                if (!destinationId.HasValue || (destinationId.Value == Guid.Empty))
                {
                    missingQuestionIds.Add(sourceId.ToString());
                    continue;
                }
                questions.Add(sourceId, destinationId.Value);
            }

            Dictionary<Guid, Guid> subjectGroups = new Dictionary<Guid, Guid>();
            foreach (Guid sourceId in subjectGroupCreationIdsBySourceIds.Keys)
            {
                // Subject groups are resolved with the same category lookup that question
                // categories use.
                Guid? destinationId = dbDataLayer.GetQuestionCategoryIdByCreationId(_mandatorId, subjectGroupCreationIdsBySourceIds[sourceId]);
                if (!destinationId.HasValue || (destinationId.Value == Guid.Empty))
                {
                    missingSubjectGroupIds.Add(sourceId.ToString());
                    continue;
                }
                subjectGroups.Add(sourceId, destinationId.Value);
            }

            Dictionary<Guid, Guid> certificates = new Dictionary<Guid, Guid>();
            foreach (Guid sourceId in certificateCreationIdsBySourceIds.Keys)
            {
                // Looks first for a certificate with the same creation id in this mandator. If
                // none is found and the mandator's TrainingsMultiMandator flag is set, it falls
                // back to the certificate with the original source id, which counts only when its
                // isGlobal column reads as true.
                DataRow row = BOCertificates.Select(_mandatorId, certificateCreationIdsBySourceIds[sourceId]);
                if (row == null && _user.Mandator.TrainingsMultiMandator)
                {
                    row = BOCertificates.Select(sourceId);
                    if (row != null && !CommonHelper.GetBool(row["isGlobal"], false))
                    {
                        row = null;
                    }
                }
                if (row != null)
                {
                    // The destination id is taken from the found row's id column, whichever of the
                    // two lookups produced it.
                    certificates.Add(sourceId, CommonHelper.GetGuid(row[XML_ATT_ID].ToString()));
                }
                else
                {
                    missingCertificateIds.Add(sourceId.ToString());
                }
            }

            // Tests that were saved but lost some references, each with a comma-joined list of
            // reasons, keyed by the parsed Test instance.
            Dictionary<Test, string> importErrors = new Dictionary<Test, string>();
            WriteProgress(string.Format("Parse xml file, found {0} test(s).", testList.Count));
            foreach (Test t in testList)
            {
                List<string> errorMessageExtensions = new List<string>();
                try
                {
                    // change topic ids
                    for (int i = t.TestParts.Count - 1; i >= 0; i--)
                    {
                        TestPart part = t.TestParts[i];
                        for (int j = part.QuestionBlocks.Count - 1; j >= 0; j--)
                        {
                            // A topic that has a mapping gets its destination id. An unmapped
                            // topic is reported, but the block keeps its source topic id.
                            if (part.QuestionBlocks[j].TopicId != Guid.Empty)
                            {
                                if (categories.ContainsKey(part.QuestionBlocks[j].TopicId))
                                {
                                    part.QuestionBlocks[j].TopicId = categories[part.QuestionBlocks[j].TopicId];
                                }
                                else
                                {
                                    errorMessageExtensions.Add(string.Format("Missing topic id={0}", part.QuestionBlocks[j].TopicId));
                                }
                            }

                            if (part.QuestionBlocks[j].BasePool != null)
                            {
                                // Rewrites the pool tree in place, pruning branches whose category
                                // is unmapped, and returns messages for questions it could not
                                // map.
                                errorMessageExtensions.AddRange(ChangeQuestionCategoryIds(part.QuestionBlocks[j].BasePool, categories, questions));
                            }

                            // This check runs after the pool rewrite, so a block whose pool lost
                            // every sub-pool there is removed as empty too.
                            if (part.QuestionBlocks[j].BasePool == null || part.QuestionBlocks[j].BasePool.QuestionPools.Count == 0)
                            {
                                errorMessageExtensions.Add(string.Format("Empty question block id={0}", part.QuestionBlocks[j].Id));
                                part.QuestionBlocks.RemoveAt(j);
                            }
                        }

                        // An emptied part is removed only while the test still has more than one
                        // part. Example: two empty parts; at i=1 the count is 2, so that part
                        // goes; at i=0 the count is 1, so the last part stays.
                        if (t.TestParts.Count > 1 && part.QuestionBlocks.Count == 0)
                        {
                            errorMessageExtensions.Add(string.Format("Empty test part id={0}", t.TestParts[i].Id));
                            t.TestParts.RemoveAt(i);
                        }
                    }

                    // All the mapping above changed the parsed test t. The clone is what gets
                    // stamped with mandator, users, time and authorization and then saved, while t
                    // stays unchanged as the key for importErrors and the summary titles.
                    Test clonedT = (Test)t.CloneSynchronized();
                    clonedT.MandatorId = _mandatorId;
                    clonedT.CreatedByUserId = _user.UserId;
                    clonedT.ModifiedByUserId = _user.UserId;
                    clonedT.Modified = DataLayer.DatabaseTime;
                    Authorization.Authorization.SetInitialAuthorizationValues(clonedT, _user);
                    clonedT.Authorization.NewOwnerId = _user.UserId;

                    // If this mandator already has a test with the same creation id, the clone
                    // takes that test's Id. Otherwise the tag is checked, and a tag already in use
                    // is cleared so the test imports without it.
                    Guid? oldTestId = dbDataLayer.GetTestIdByCreationId(_mandatorId, t.CreationId);
                    if (oldTestId.HasValue)
                    {
                        clonedT.Id = oldTestId.Value;
                        clonedT.Modified = DataLayer.DatabaseTime;
                    }
                    else
                    {
                        Guid? existingTestWithTagId = dbDataLayer.GetTestIdByTag(_mandatorId, t.Tag);
                        if (existingTestWithTagId.HasValue)
                        {
                            clonedT.Tag = null;
                            WriteProgress(String.Format("Test with tag \"{0}\" already exists. (test \"{1}\" imported without tag)", t.Tag, clonedT.Title ?? clonedT.Id.ToString()));
                        }
                    }

                    // fix that tests are imported with wrong ItemType
                    if (clonedT.Mode == Test.TestMode.Poll && clonedT.ItemType != ItemType.Poll)
                    {
                        clonedT.ItemType = ItemType.Poll;
                    }
                    if (clonedT.Mode == Test.TestMode.Feedback && clonedT.ItemType != ItemType.Feedback)
                    {
                        clonedT.ItemType = ItemType.Feedback;
                    }

                    // A mapped certificate is replaced by its destination id. If it is unmapped,
                    // an existing test keeps the certificate it has now, loaded with
                    // QuickTestInfo, and a new test gets no certificate.
                    if (clonedT.CertificateId.HasValue && (clonedT.CertificateId.Value != Guid.Empty))
                    {
                        if (certificates.ContainsKey(clonedT.CertificateId.Value))
                        {
                            clonedT.CertificateId = certificates[clonedT.CertificateId.Value];
                        }
                        else
                        {
                            errorMessageExtensions.Add(string.Format("Missing certificate id={0}", clonedT.CertificateId));
                            if (oldTestId.HasValue)
                            {
                                Test testOld = dbDataLayer.GetTestByUser(oldTestId.Value, SerializeOptions.QuickTestInfo, _user);
                                clonedT.CertificateId = testOld.CertificateId;
                            }
                            else
                            {
                                clonedT.CertificateId = null;
                            }
                        }
                    }

                    // map question, subject group and topic ids of the frozen session
                    if (clonedT.FrozenTestSession != null)
                    {
                        foreach (TestSessionPart part in clonedT.FrozenTestSession.Parts)
                        {
                            foreach (TestSessionQuestion question in part.SessionQuestions)
                            {
                                if (question.Question != null && questions.ContainsKey(question.Question.Id))
                                {
                                    question.Question = dbDataLayer.GetQuestion(questions[question.Question.Id], SerializeOptions.Default);
                                }
                                if (question.SubjectGroupId != Guid.Empty && subjectGroups.ContainsKey(question.SubjectGroupId))
                                {
                                    question.SubjectGroupId = subjectGroups[question.SubjectGroupId];
                                }
                                if (question.TopicId != Guid.Empty && categories.ContainsKey(question.TopicId))
                                {
                                    question.TopicId = categories[question.TopicId];
                                }
                            }
                        }
                    }

                    // check mail templates
                    if (clonedT.FirstReminderVariantTemplateId.HasValue && (BOMailTemplates.GetTemplate(clonedT.FirstReminderVariantTemplateId.Value) == null))
                    {
                        clonedT.FirstReminderVariantTemplateId = null;
                    }
                    if (clonedT.SecondReminderVariantTemplateId.HasValue && (BOMailTemplates.GetTemplate(clonedT.SecondReminderVariantTemplateId.Value) == null))
                    {
                        clonedT.SecondReminderVariantTemplateId = null;
                    }
                    if (clonedT.ExpirationReminderVariantTemplateId.HasValue && (BOMailTemplates.GetTemplate(clonedT.ExpirationReminderVariantTemplateId.Value) == null))
                    {
                        clonedT.ExpirationReminderVariantTemplateId = null;
                    }
                    if (clonedT.BeginReminderVariantTemplateId.HasValue && (BOMailTemplates.GetTemplate(clonedT.BeginReminderVariantTemplateId.Value) == null))
                    {
                        clonedT.BeginReminderVariantTemplateId = null;
                    }

                    // save test
                    SerializeOptions serializeOptions = SerializeOptions.Default;
                    // The test is saved with WithoutCache set on these options.
                    serializeOptions.WithoutCache = true;
                    clonedT.Save(serializeOptions, _user);
                    WriteProgress(String.Format("Import test \"{0}\"", clonedT.Title ?? clonedT.Id.ToString()));
                }
                catch (Exception ex)
                {
                    logDescription = string.Format("Failed to import test \"{0}\".", t.Title ?? t.Id.ToString());
                    log.Error(logDescription, ex);
                    return false;
                }
                // The ContainsKey guard keeps each test instance listed once, with its reasons
                // joined by commas.
                if (errorMessageExtensions.Count > 0 && !importErrors.ContainsKey(t))
                {
                    importErrors.Add(t, string.Join(",", errorMessageExtensions));
                }
            }

            // The success count is the number of parsed tests with no recorded errors. Example:
            // three tests, one with errors, gives "2 Test(s) Successfully imported: (A, B)."
            // followed by "1 Test(s) not fully imported: (C (Missing topic id=...))."; with zero
            // successes the text ends in "." plus Eoln and has no title list.
            logDescription = string.Format("{0} Test(s) Successfully imported{1}", testList.Count - importErrors.Count, testList.Count - importErrors.Count == 0 ? "." + Eoln : ": ");
            string errorCaption = "";
            // Despite its name, errorCaption collects the titles of the tests that imported
            // without errors at this point.
            foreach (Test test in testList)
            {
                if (!importErrors.ContainsKey(test))
                {
                    errorCaption = errorCaption + (errorCaption == "" ? "" : ", ") + test.Title;
                }
            }
            logDescription = logDescription + (errorCaption == "" ? "" : string.Format("({0}).{1}", errorCaption, Eoln));

            // Appends each partly imported test's title with its reasons in parentheses.
            if (importErrors.Count > 0)
            {
                logDescription = logDescription + string.Format("{0} Test(s) not fully imported: ", importErrors.Count);
                errorCaption = "";
                foreach (Test t in importErrors.Keys)
                {
                    errorCaption = errorCaption + (errorCaption == "" ? "" : ", ") + t.Title + string.Format(" ({0})", importErrors[t]);
                }
                logDescription = logDescription + (errorCaption == "" ? "" : string.Format("({0}).{1}", errorCaption, Eoln));
            }

            // Dropped ids go only to the info log and never into logDescription. The suffix picks
            // the singular or plural form, as in "category" or "categories".
            if (missingQuestionIds.Count > 0)
            {
                log.Info(string.Format("Dropped question{1} ({0}). (not exists in destination mandator){2}", string.Join(",", missingQuestionIds.ToArray()), missingQuestionIds.Count == 1 ? "" : "s", Eoln));
            }
            if (missingQuestionCategoriesIds.Count > 0)
            {
                log.Info(string.Format("Dropped categor{1} ({0}). (not exists in destination mandator){2}", string.Join(",", missingQuestionCategoriesIds.ToArray()), missingQuestionCategoriesIds.Count == 1 ? "y" : "ies", Eoln));
            }
            if (missingSubjectGroupIds.Count > 0)
            {
                log.Info(string.Format("Dropped subject group{1} ({0}). (not exists in destination mandator){2}", string.Join(",", missingSubjectGroupIds.ToArray()), missingSubjectGroupIds.Count == 1 ? "" : "s", Eoln));
            }
            if (missingCertificateIds.Count > 0)
            {
                log.Info(string.Format("Dropped certificate{1} ({0}). (not exists in destination mandator){2}", string.Join(",", missingCertificateIds.ToArray()), missingCertificateIds.Count == 1 ? "" : "s", Eoln));
            }

            return true;
            #endregion
        }

        #endregion

        #region ExportXml

        /// <summary>
        /// Appends a test's references to the shared lists and creates the first three lists when
        /// they are null. The lists may gain duplicates, which WriteXML removes when it builds its
        /// dictionaries.
        /// </summary>
        private void GetReferencedItems(Test t, ref List<Guid> categories, ref List<Guid> questions, ref List<Guid> subjectGroups, ref List<Guid> certificates, DataLayer dl)
        {
            if (t == null)
            {
                return;
            }

            if (categories == null)
            {
                categories = new List<Guid>();
            }
            if (questions == null)
            {
                questions = new List<Guid>();
            }
            if (subjectGroups == null)
            {
                subjectGroups = new List<Guid>();
            }

            // collect referenced question category ids
            categories.AddRange(t.GetQuestionCategoryIds(false));

            // collect question ids
            questions.AddRange(t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Deleted));
            // Questions are collected from all four assignment modes, Deleted included.
            questions.AddRange(t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly));
            questions.AddRange(t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Locked));
            questions.AddRange(t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Randomly));

            // collect subject group ids
            foreach (TestPart part in t.TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    if (block.TopicId != Guid.Empty && !categories.Contains(block.TopicId))
                    {
                        categories.Add(block.TopicId);
                        Categories.QuestionCategoryTopic qct = (dl.GetSingleQuestionCategory(block.TopicId) as Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic);
                        if ((qct != null) && (qct.SubjectGroup != null) && (!subjectGroups.Contains(qct.SubjectGroup.Id)))
                        {
                            subjectGroups.Add(qct.SubjectGroup.Id);
                        }
                    }
                }
            }

            // collect test certificate ids
            if (t.CertificateId.HasValue && t.CertificateId.Value != Guid.Empty && !certificates.Contains(t.CertificateId.Value))
            {
                certificates.Add(t.CertificateId.Value);
            }
        }

        /// <summary>
        /// True when the user's right on the test's authorization is read or higher.
        /// </summary>
        public bool CanExport(AppUser currentUser, Test t)
        {
            return (ItemOuAuthorizationChecker.GetUserRight(currentUser, t.Authorization) >= Right.read);
        }

        /// <summary>
        /// Each itemsToExport entry must be GUID text, because new Guid throws on anything else and
        /// aborts the export. Tests not found are skipped, and a repeated id is exported once.
        /// </summary>
        protected override void WriteXML(XmlWriter writer, string[] itemsToExport)
        {
            DataLayerDb dl = new DataLayerDb();

            // xml doc start
            writer.WriteStartDocument();
            // test export start
            writer.WriteStartElement(XML_TESTS_ELEMENT);
            // The version attribute that ReadApplicationVersion reads back on import.
            writer.WriteAttributeString(XMLAppVersionName, XmlImportExportBase.ApplicationVersion);

            // collect dependents
            List<Guid> referencedQuestionCategoryIds = new List<Guid>();
            List<Guid> referencedQuestionIds = new List<Guid>();
            List<Guid> referencedSubjectGroupIds = new List<Guid>();
            List<Guid> referencedCertificateIds = new List<Guid>();
            Dictionary<Guid, Test> testsById = new Dictionary<Guid, Test>();
            foreach (string itemId in itemsToExport)
            {
                Guid testId = new Guid(itemId);
                Test t = dl.GetTestByUser(testId, new SerializeOptions(), _user);
                if (t != null)
                {
                    if (!testsById.ContainsKey(t.Id.Value))
                    {
                        testsById.Add(t.Id.Value, t);
                    }
                }
            }

            // write tests
            foreach (Test t in testsById.Values)
            {
                if (t != null)
                {
                    // A test is written only when the user can read it or is an admin or platform
                    // admin, and only written tests contribute referenced items.
                    if (CanExport(_user, t) || BORole.IsAdminOrPlattformAdmin(_user.UserId, _user.MandantId))
                    {
                        t.ToXml(writer, new SerializeOptions());
                        GetReferencedItems(t, ref referencedQuestionCategoryIds, ref referencedQuestionIds, ref referencedSubjectGroupIds, ref referencedCertificateIds, dl);
                    }
                }
            }

            // list referenced question categories
            Dictionary<Guid, Guid> questionCategoryCreationIdBySourceIds = new Dictionary<Guid, Guid>();
            Dictionary<Guid, Guid> questionCreationIdBySourceIds = new Dictionary<Guid, Guid>();
            Dictionary<Guid, Guid> subjectGroupCreationIdBySourceIds = new Dictionary<Guid, Guid>();
            Dictionary<Guid, Guid> certificateCreationIdBySourceIds = new Dictionary<Guid, Guid>();
            // Minimal options, since only each question's Id and CreationId are needed from this
            // load.
            SerializeOptions so = new SerializeOptions();
            so.AnswerOnly = true;
            so.CorrectnessInformation = false;
            so.Depth = 0;
            so.Recursive = false;
            so.WithoutContent = true;
            // The dictionaries remove duplicate ids. Categories and subject groups the data layer
            // cannot find are left out of the lists.
            foreach (Guid categoryId in referencedQuestionCategoryIds)
            {
                if (!questionCategoryCreationIdBySourceIds.ContainsKey(categoryId))
                {
                    Categories.QuestionCategory qc = dl.GetSingleQuestionCategory(categoryId);
                    if (qc != null)
                    {
                        questionCategoryCreationIdBySourceIds.Add(qc.Id, qc.CreationId);
                    }
                }
            }
            foreach (Guid questionId in referencedQuestionIds)
            {
                if (!questionCreationIdBySourceIds.ContainsKey(questionId))
                {
                    Questions.Question q = dl.GetQuestion(questionId, so);
                    questionCreationIdBySourceIds.Add(q.Id, q.CreationId);
                }
            }
            foreach (Guid subjectGroupId in referencedSubjectGroupIds)
            {
                if (!subjectGroupCreationIdBySourceIds.ContainsKey(subjectGroupId))
                {
                    Categories.QuestionCategory qc = dl.GetSingleQuestionCategory(subjectGroupId);
                    if (qc != null)
                    {
                        subjectGroupCreationIdBySourceIds.Add(qc.Id, qc.CreationId);
                    }
                }
            }
            foreach (Guid certificateId in referencedCertificateIds)
            {
                if (!certificateCreationIdBySourceIds.ContainsKey(certificateId))
                {
                    // A certificate row is used only when its table has a creation_id column. Both
                    // ids come from the row, keyed by the row's own id column.
                    DataRow row = BOCertificates.Select(certificateId);
                    if ((row != null) && (row.Table.Columns.Contains(XML_ATT_CREATIONID)))
                    {
                        certificateCreationIdBySourceIds.Add(CommonHelper.GetGuid(row[XML_ATT_ID].ToString()), CommonHelper.GetGuid(row[XML_ATT_CREATIONID].ToString()));
                    }
                }
            }

            // write referenced question category ids
            writer.WriteStartElement(XML_QUESTION_CATEGORY_IDS_ELEMENT);
            foreach (Guid sourceId in questionCategoryCreationIdBySourceIds.Keys)
            {
                writer.WriteStartElement(XML_QUESTION_CATEGORY_ELEMENT);
                writer.WriteAttributeString(XML_ATT_ID, sourceId.ToString());
                writer.WriteAttributeString(XML_ATT_CREATIONID, questionCategoryCreationIdBySourceIds[sourceId].ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            // write referenced question ids
            writer.WriteStartElement(XML_QUESTION_IDS_ELEMENT);
            foreach (Guid sourceId in questionCreationIdBySourceIds.Keys)
            {
                writer.WriteStartElement(XML_QUESTION_ELEMENT);
                writer.WriteAttributeString(XML_ATT_ID, sourceId.ToString());
                writer.WriteAttributeString(XML_ATT_CREATIONID, questionCreationIdBySourceIds[sourceId].ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            // write referenced subject group ids
            writer.WriteStartElement(XML_SUBJECT_GROUP_IDS_ELEMENT);
            foreach (Guid sourceId in subjectGroupCreationIdBySourceIds.Keys)
            {
                writer.WriteStartElement(XML_SUBJECT_GROUP_ELEMENT);
                writer.WriteAttributeString(XML_ATT_ID, sourceId.ToString());
                writer.WriteAttributeString(XML_ATT_CREATIONID, subjectGroupCreationIdBySourceIds[sourceId].ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            // write referenced certificate ids
            writer.WriteStartElement(XML_CERTIFICATE_IDS_ELEMENT);
            foreach (Guid sourceId in certificateCreationIdBySourceIds.Keys)
            {
                writer.WriteStartElement(XML_CERTIFICATE_ELEMENT);
                writer.WriteAttributeString(XML_ATT_ID, sourceId.ToString());
                writer.WriteAttributeString(XML_ATT_CREATIONID, certificateCreationIdBySourceIds[sourceId].ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            // test export end
            writer.WriteEndElement();

            // xml doc end
            writer.WriteEndDocument();

        }

        /// <summary>
        /// Rewrites a pool subtree from the top down. A pool with a mapped category gets the
        /// destination id. A pool whose category is unmapped is removed from its parent's
        /// QuestionPools and returns at once, without visiting its children or questions. A pool
        /// whose category id is empty keeps its subtree.
        /// </summary>
        private List<string> ChangeQuestionCategoryIds(QuestionPool qp, Dictionary<Guid, Guid> mappingCategoryIds, Dictionary<Guid, Guid> mappingQuestionIds)
        {
            List<string> questionIdsNotFound = new List<string>();

            if (!(qp.QuestionCategoryId == Guid.Empty))
            {
                if (mappingCategoryIds.ContainsKey(qp.QuestionCategoryId))
                {
                    qp.QuestionCategoryId = mappingCategoryIds[qp.QuestionCategoryId];
                }
                else
                {
                    // remove branch in case down level has been deleted
                    qp.Parent.QuestionPools.Remove(qp);
                    return questionIdsNotFound;
                }
            }

            // Children are walked backwards because the recursive call may remove a child from
            // this same list.
            for (int i = qp.QuestionPools.Count - 1; i >= 0; i--)
            {
                questionIdsNotFound.AddRange(ChangeQuestionCategoryIds(qp.QuestionPools[i], mappingCategoryIds, mappingQuestionIds));
            }

            // After the children are handled, this pool's own question ids are mapped, and the
            // messages for questions that were not found are added.
            questionIdsNotFound.AddRange(qp.MapQuestionIdsToDbIds(mappingQuestionIds));

            return questionIdsNotFound;
        }
        #endregion

        /// <summary>
        /// After an import, this is the version read from the file's root element; before any
        /// import, it is the running application's version.
        /// </summary>
        public string XmlApplicationVersion { get { return _ApplicationVersion; } }

        private string _ApplicationVersion = XmlImportExportBase.ApplicationVersion;
    }
}
