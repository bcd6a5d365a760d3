/*
 * Writes a chosen set of question categories and questions, identified by IdPair lists, as an XML
 * export package to a file or a stream. Each export first loads the mandator's question tree and
 * flat category list for the user, then prunes the tree so it keeps only exported categories and
 * the branches leading to exported questions; pruning can add child categories of exported parents
 * to ExportCategoryIds. The document then gets a tasks section, a data section and a structure
 * section, in that order. Writing the question tasks also collects the flat categories holding
 * those questions, which the data section needs afterwards. Failures inside the write are stored
 * in _errorMsg and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using ABCpdf;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;


namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable]
    public  class QuestionsExport : QuestionsImportExportBase
    {
        private QuestionCategory _questionTree;
        private QuestionCategory _flatCategories;

        /// <summary>
        /// Static comparison target for Searched, shared by every instance; it is set just before
        /// each List.Find call.
        /// </summary>
        private static IdPair s_searchingPair;

        private List<IdPair> _exportCategoryIds = new List<IdPair>();
        public List<IdPair> ExportCategoryIds
        {
            get { return _exportCategoryIds; }
            set { _exportCategoryIds = value; }
        }

        private List<IdPair> _exportQuestionIds = new List<IdPair>();
        public List<IdPair> ExportQuestionIds
        {
            get { return _exportQuestionIds; }
            set { _exportQuestionIds = value; }
        }

        /// <summary>
        /// Filled while question tasks are written and never cleared, so it carries over to later
        /// exports made with this instance; duplicates are kept out by Searched.
        /// </summary>
        private List<IdPair> _exportFlatCategoryIds = new List<IdPair>();
 
        public QuestionsExport(Guid mandatorId, Int32 userId, string userName) : 
            base (mandatorId, userId, userName)
        {
        }

        /// <summary>
        /// Both lists must be non-empty; categories alone or questions alone count as nothing to
        /// export.
        /// </summary>
        public bool HasDataToExport()
        {
            if ((_exportCategoryIds.Count > 0) && (_exportQuestionIds.Count > 0))
            {
                return true;
            }
            return false;
        }

        public bool ExportToFile(DataLayerDb dataLayer, string filePath)
        {
            // Runs outside the try block, so database errors while loading or pruning the tree
            // propagate instead of landing in _errorMsg.
            LoadExportedQuestionTree(dataLayer);

            XmlWriter writer = null;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = ("\t");
                settings.OmitXmlDeclaration = false;
                settings.ConformanceLevel = System.Xml.ConformanceLevel.Auto;

                writer = XmlWriter.Create(filePath, settings);
                WriteXML(dataLayer, writer);
                return true;
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                return false;
            }
            finally
            {
                if (writer != null)
                {
                    // Closing in finally releases the file handle even when writing fails partway.
                    writer.Close();
                }
            }
        }

        public bool ExportToStream(DataLayerDb dataLayer, StreamWriter stream)
        {
            LoadExportedQuestionTree(dataLayer);

            XmlWriter writer = null;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = ("\t");
                settings.OmitXmlDeclaration = false;
                settings.ConformanceLevel = System.Xml.ConformanceLevel.Auto;

                writer = XmlWriter.Create(stream, settings);
                WriteXML(dataLayer, writer);
                return true;
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                return false;
            }
            finally
            {
                if (writer != null)
                {
                    // Closing the XmlWriter may also close the underlying StreamWriter, so callers
                    // should not expect to write to it afterwards.
                    writer.Close();
                }
            }
        }

        private void WriteXML(DataLayerDb dataLayer, XmlWriter writer)
        {
            //--------------------------- start vmgx ---------------------------
            //
            writer.WriteStartDocument();
            writer.WriteStartElement(XMLELEM_VELDABEX_NAME);
            writer.WriteAttributeString("xsi", XMLATTR_SCHEMALOC_NAME, XMLATTR_XMLNS_VALUE, XMLATTR_SCHEMALOC_VALUE);
            writer.WriteAttributeString(Veldabex.Export.XmlImportExportBase.XMLAppVersionName, XMLATTR_VELDABEX_APPVERSION_VALUE);
            // File format version 2, written with the serialize culture.
            writer.WriteAttributeString(XMLATTR_VELDABEX_FILEVERSION_NAME, 2.ToString(SerializeOptions.s_SerializeCulture));
            //
            //========================== start sync =============================
            //
            writer.WriteStartElement(XMLELEM_SYNC_NAME);
            //
            //------------------------- start package --------------------------
            //
            writer.WriteStartElement(XMLELEM_PACKAGE_NAME);
            writer.WriteAttributeString("id", Guid.NewGuid().ToString());
            writer.WriteAttributeString(XMLATTR_PACKAGE_CREATIONDATE_NAME, DataLayer.DatabaseTime.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XMLATTR_PACKAGE_USER_NAME, _userName);
            // The package name is German text that says whether the export is for synchronisation
            // (Replace) or a copy.
            writer.WriteAttributeString(XMLATTR_PACKAGE_NAME_NAME, "Exportierter Fragenbaum für " + (_transferType == ETransferType.Replace ? "Synchronisierung" : "Kopie"));
            //
            //----------------------- start tasks ------------------------------
            //
            writer.WriteStartElement(XMLELEM_TASKS_NAME);
            //
            WriteTasksQuestionCategory(dataLayer, writer);
            // Must run before the data section, because it fills _exportFlatCategoryIds, which
            // WriteFlatCategories reads.
            WriteTasksQuestion(dataLayer, writer);
            //
            writer.WriteEndElement();
            //
            //------------------- end tasks ------------------------------------
            //----------------------- start data -------------------------------
            //
            writer.WriteStartElement(XMLELEM_DATA_NAME);
            //
            if (_exportCategoryIds.Count > 0)
            {
                writer.WriteStartElement(XMLELEM_QUESTIONCATEGORIES_NAME);
                WriteCategories(dataLayer, writer);
                writer.WriteEndElement();
            }

            if (_exportQuestionIds.Count > 0)
            {
                writer.WriteStartElement(XMLELEM_QUESTIONS_NAME);
                WriteQuestions(dataLayer, writer);
                writer.WriteEndElement();
            }

            // Non-empty only when flat categories were loaded and at least one of them contains an
            // exported question.
            if (_exportFlatCategoryIds.Count > 0)
            {
                writer.WriteStartElement(XMLELEM_FLATCATEGORIES_NAME);
                WriteFlatCategories(dataLayer, writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            //
            //------------------------- end data -------------------------------
            //------------------ start structure -----------------------------
            writer.WriteStartElement(XMLELEM_STRUCTURE_NAME);
            WriteQuestionTree(dataLayer, writer);
            writer.WriteEndElement();
            //
            //---------------------- end structure -----------------------------
            //
            writer.WriteEndElement();
            //
            //--------------------------- end package --------------------------
            //
            writer.WriteEndElement();
            //
            //------------------------------- end sync -------------------------
            //
            writer.WriteEndElement();
            //
            //------------------------ end vmgx --------------------------------
            //
            writer.WriteEndDocument();
            writer.Flush();
        }

        private void WriteTasksQuestionCategory(DataLayerDb dataLayer, XmlWriter writer)
        {
            foreach (IdPair pair in _exportCategoryIds)
            {
                writer.WriteStartElement(XMLELEM_TASK_QUESTIONCATEGORY_NAME);
                writer.WriteAttributeString("id", pair.Id.ToString());
                writer.WriteAttributeString(XMLATTR_TASK_CREATIONID_NAME, pair.CreationId.ToString());
                writer.WriteAttributeString(XMLATTR_TASK_SYNCTYPE_NAME, pair.SyncType.ToString());
                writer.WriteEndElement();
            }
        }
        /// <summary>
        /// Predicate for List.Find: matches when Id, CreationId and SyncType all equal
        /// s_searchingPair; with no search pair set it matches nothing.
        /// </summary>
        private static bool Searched(IdPair x)
        {
            if (s_searchingPair != null && x.Id == s_searchingPair.Id &&
                x.CreationId == s_searchingPair.CreationId && x.SyncType == s_searchingPair.SyncType)
            {
                return true;
            }
            return false;
        }
        private void WriteTasksQuestion(DataLayerDb dataLayer, XmlWriter writer)
        {
            foreach (IdPair pair in _exportQuestionIds)
            {
                writer.WriteStartElement(XMLELEM_TASK_QUESTION_NAME);
                writer.WriteAttributeString("id", pair.Id.ToString());
                writer.WriteAttributeString(XMLATTR_TASK_CREATIONID_NAME, pair.CreationId.ToString());
                writer.WriteAttributeString(XMLATTR_TASK_SYNCTYPE_NAME, pair.SyncType.ToString());

                if (null != _flatCategories)
                {
                    foreach (QuestionCategory cat in _flatCategories.Children)
                    {
                        if (cat.QuestionIds.Contains(pair.Id))
                        {
                            // Each flat category containing the question is recorded once, tagged
                            // with the current transfer type rather than the question's own sync
                            // type.
                            s_searchingPair = new IdPair(cat.Id, cat.CreationId, _transferType);
                            if (_exportFlatCategoryIds.Find(Searched) == null)
                            {
                                _exportFlatCategoryIds.Add(s_searchingPair);
                            }
                        }
                    }
                }
                writer.WriteEndElement();
            }
        }
        private void WriteCategories(DataLayerDb dataLayer, XmlWriter writer)
        {
            foreach (IdPair pair in _exportCategoryIds)
            {
                QuestionCategory qc = dataLayer.GetSingleQuestionCategory(pair.Id);
                if (qc != null)
                {
                    // Learning-target categories are reloaded from the database and written
                    // without their learning recommendations; if the reload returns null, the
                    // category is skipped.
                    if (qc is QuestionCategoryLearningTarget)
                    {
                        qc = dataLayer.GetQuestionCategoryFromDatabase(qc.Id, new SerializeOptions(false, 0));
                        if (null == qc) continue;
                        ((QuestionCategoryLearningTarget)qc).LearningRecommendations.Clear();
                    }
                    qc.ToXml(writer, new SerializeOptions(false, 0));
                    ReduceServerLoad();
                }
            }
        }
        private void WriteQuestions(DataLayer dataLayer, XmlWriter writer)
        {
            foreach (IdPair pair in _exportQuestionIds)
            {
                // Questions the data layer cannot return are skipped, so the tasks section may
                // list more questions than the data section holds.
                Question q = dataLayer.GetQuestion(pair.Id, new SerializeOptions());
                if (q != null)
                {
                    q.ToXml(writer, new SerializeOptions());
                    ReduceServerLoad();
                }
            }
        }
        private void WriteFlatCategories(DataLayerDb dataLayer, XmlWriter writer)
        {
            foreach (IdPair pair in _exportFlatCategoryIds)
            {
                QuestionCategory qc = dataLayer.GetSingleQuestionCategory(pair.Id);
                if (qc != null)
                {
                    qc.ToXml(writer, new SerializeOptions(false, 0));
                    ReduceServerLoad();
                }
            }
        }
        private void WriteQuestionTree(DataLayerDb dataLayer, XmlWriter writer)
        {
            SerializeOptions options = new SerializeOptions();
            // WithoutContent writes only the tree shape; the category and question content is
            // already in the data section.
            options.WithoutContent = true ;
            _questionTree.ToXml(writer, options);
            ReduceServerLoad();
        }
        private void LoadExportedQuestionTree(DataLayerDb dataLayer)
        {
            _questionTree = dataLayer.GetSpecialQuestionCategory(
                this._mandatorId, 
                QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree,
                _userId);

            _flatCategories = dataLayer.GetSpecialQuestionCategory(
                this._mandatorId,
                QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory,
                _userId);

            RemoveNotExportedChildren(_questionTree);
        }

        /// <summary>
        /// Works bottom-up: children are handled first, so a parent sees its children after they
        /// are pruned and after ExportCategoryIds has grown.
        /// </summary>
        private void RemoveNotExportedChildren(QuestionCategory qc)
        {
            // Counting down lets a child remove itself from Children without shifting the siblings
            // still to be visited.
            for (int i = qc.Children.Count - 1; 0 <= i; --i)
            {
                RemoveNotExportedChildren(qc.Children[i]);
            }

            // A learning target holding any exported question is kept as is and returns early, so
            // it is not added to ExportCategoryIds even when its parent is exported.
            if (qc is QuestionCategoryLearningTarget)
            {
                QuestionCategoryLearningTarget qclt = (QuestionCategoryLearningTarget)qc;
                foreach (Guid id in qclt.QuestionIds)
                {
                    if (IdPair.FindById(ExportQuestionIds, id) != null)
                    {
                        return;
                    }
                }
            }

            // Example: parent P is exported and child C is not; C is added here with P's sync
            // type, and because C is now in the list it is not removed below.
            IdPair parentPair = IdPair.FindById(ExportCategoryIds, qc.ParentId);
            if (parentPair != null)
            {
                if (IdPair.FindById(ExportCategoryIds, qc.Id) == null)
                {
                    // -- add category whose parent is exported
                    ExportCategoryIds.Add(new IdPair(qc.Id, qc.CreationId, parentPair.SyncType));
                }
            }

            // A category that still has children after pruning is kept for its descendants, even
            // if it is not exported itself.
            if (qc.Children.Count > 0)
            {
                // -- in case a category of next level was added recursive, parent category won't get removed here
                return;
            }

            // Example: leaf D under an unexported Q, with no exported questions, is removed here;
            // Q, now childless and not exported, is then removed on its own pass.
            if (IdPair.FindById(ExportCategoryIds, qc.Id) == null)
            {
                // -- remove category from its parent
                qc.Parent.Children.Remove(qc);
            }
        }
    } // -- end class QuestionExport
} // -- end namespace
