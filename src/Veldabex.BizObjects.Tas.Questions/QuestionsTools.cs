/*
 * Provides the editing operations of a question tree for one application user: deleting categories
 * and questions, soft-deleting to and purging from the trash, cut or copy pasting of categories
 * and questions, and locking. Every read and write goes through one DataLayerDb instance, and the
 * user's mandator and user id select the special categories, stamp saves and tag log entries.
 * Pasting depends on state set beforehand: ClipboardItemId names the source item and
 * ClipboardActionCopy chooses between cloning it or moving and locking it. The string overloads
 * wrap the Guid methods through String2Guid and Guid2String, so an empty or unparsable string is
 * treated as Guid.Empty and a Guid.Empty result comes back as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Permissions = Veldabex.BizObjects.Tas.Permissions.Permissions;

namespace Veldabex.BizObjects.Tas.Questions
{
    public class QuestionsTools
    {
        /// <summary>
        /// The user whose mandator, user id, language and resource strings are used by every
        /// operation and every log entry.
        /// </summary>
        private AppUser _appUser;
        /// <summary>
        /// Created together with the instance; all loads and saves of categories and questions in
        /// this class go through it.
        /// </summary>
        private readonly DataLayerDb _dataLayer = new DataLayerDb();

        /// <summary>
        /// Id of the cut or copied item; Guid.Empty means nothing is on the clipboard, and
        /// PasteQuestion then returns without changes.
        /// </summary>
        private Guid _clipboardItemId = Guid.Empty;
        /// <summary>
        /// True pastes a clone of the clipboard item, false moves the item itself (cut); a new
        /// instance starts in copy mode.
        /// </summary>
        private bool _clipboardActionCopy = true;

        //------------------------------------------------------------------
        // constructors
        public QuestionsTools(AppUser appUser)
        {
            _appUser = appUser;
        } 

        public AppUser AppUser
        {
            get { return _appUser; }
        }

        public Mandator Mandator
        {
            get { return _appUser.Mandator; }
        }

        public DataLayerDb DataLayer
        {
            get { return _dataLayer; }
        }

        public Guid ClipboardItemId
        {
            get { return _clipboardItemId; }
            set { _clipboardItemId = value; }
        }

        public bool ClipboardActionCopy
        {
            get { return _clipboardActionCopy; }
            set { _clipboardActionCopy = value; }
        }

        //------------------------------------------------------------------
        //Get the new parentId after delete a category 
        public Guid GetQuestionCategoryParentId(Guid id)
        {
            // GetSingleQuestionCategory yields null for an unknown id, which is reported as
            // Guid.Empty.
            QuestionCategory q = _dataLayer.GetSingleQuestionCategory(id);

            if (q != null)
            {
                return q.ParentId;
            }
            else
            {
                return Guid.Empty;
            }
        }

        public String GetQuestionCategoryParent(string field)
        {
            // Unparsable input is looked up as Guid.Empty, and an empty parent id is returned as
            // "" rather than the all-zero Guid text.
            return Guid2String(GetQuestionCategoryParentId(String2Guid(field)));
        }

        public Guid GetQuestionParentCategoryId(Guid id)
        {
            return _dataLayer.GetQuestionParentCategoryId(id);
        }

        public String GetQuestionParentCategory(string field)
        {
            return Guid2String(GetQuestionParentCategoryId(String2Guid(field)));
        }

        //------------------------------------------------------------------
        // delete a category
        public Guid DeleteQuestionCategory(Guid categoryId)
        {
            // get the id of the parent category
            Guid idOfParentCategory = _dataLayer.GetSpecialQuestionCategoryId(Mandator.Id, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, 
                                                                              AppUser.UserId);

            // if categoryId = Guid.Empty this is the id of the top special category => do nothing
            if (categoryId == Guid.Empty) { return idOfParentCategory; }

            // A category that doesn't exist is skipped, and the question-tree root id from above
            // is returned instead.
            QuestionCategory qc = _dataLayer.GetQuestionCategory(categoryId, new SerializeOptions());

            // if qc == null then this category doesn't exist
            if (qc != null)
            {
                // get the id of the parent category
                idOfParentCategory = qc.ParentId;
                
                // get special category for deleted questions
                QuestionCategory deletedQuestionsSpecialCategory = _dataLayer.GetSpecialQuestionCategory(Mandator.Id, 
                                                                                                         QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions, 
                                                                                                         AppUser.UserId);

                // delete all questions
                qc.DeleteAllQuestions(false, deletedQuestionsSpecialCategory, AppUser.UserId);

                // The category row is removed only after DeleteAllQuestions has handed its
                // questions to the deleted-questions category.
                _dataLayer.DeleteTasQuestionCategoryPhysical(categoryId, AppUser.UserId);
            }

            // Returns the deleted category's parent so the caller can select it, or the
            // question-tree root when the id was empty or not found.
            return idOfParentCategory;
        }

        public String DeleteQuestionCategory(string field)
        {
            return Guid2String(DeleteQuestionCategory(String2Guid(field)));
        }

        public Guid DeleteQuestion(Guid questionId)
        {
            // Default result, kept when the id is empty, the question doesn't exist, or no
            // containing category is found below.
            Guid parentId = _dataLayer.GetSpecialQuestionCategoryId(Mandator.Id, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree,
                                                                    AppUser.UserId);

            if (questionId == Guid.Empty) return parentId;

            // The question is loaded with SerializeOptions(false, 0), the same options the
            // permission loader uses for categories.
            Question q = _dataLayer.GetQuestion(questionId, new SerializeOptions(false, 0));

            // if q == null then this question doesn't exist
            if (q != null)
            {
                // to know the time the question been deleted permanently
                DateTime timer = DateTime.Now;
                // Stays true only if the question sits in neither the trash nor the import
                // category; only then is it soft-deleted into the trash instead of being removed
                // for good.
                bool bDeleted = true;

                //get special question categories for deleted questions and questions to import
                QuestionCategory specialCategoryDeletedQuestions = _dataLayer.GetSpecialQuestionCategory(Mandator.Id,
                    QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions,
                    AppUser.UserId);

                // Questions still waiting in the import category are deleted permanently, exactly
                // as those in the trash.
                QuestionCategory specialCategoryImportQuestions = _dataLayer.GetSpecialQuestionCategory(Mandator.Id,
                    QuestionCategory.QuestionCategorySpecialPurpose.ImportQuestions,
                    AppUser.UserId);


                //delete question from trashbin
                if (specialCategoryDeletedQuestions != null)
                {
                    //find the category containing the question
                    QuestionCategory tmp = specialCategoryDeletedQuestions.ContainsQuestionId(q.Id, searchRecursive: true);

                    // Found somewhere in the trash subtree: unlink it from its holding category,
                    // save that category, then delete the question row permanently.
                    if (tmp != null)
                    {
                        bDeleted = false;

                        //remove question
                        if (q.PollOnly)
                        {
                            // Poll-only questions are listed in PollIds, all others in
                            // RealQuestionIds, so the removal must pick the matching list.
                            tmp.PollIds.Remove(q.Id);
                        }
                        else
                        {
                            tmp.RealQuestionIds.Remove(q.Id);
                        }

                        //get the id of the parent
                        parentId = tmp.Id;

                        // The holding category is saved without the question before the question
                        // row itself is deleted.
                        _dataLayer.SaveQuestionCategory(tmp, new SerializeOptions(), AppUser.UserId);

                        //finally delete the question
                         _dataLayer.DeleteQuestion(q.Id);

                         // The logged duration is the milliseconds elapsed since the timer taken
                         // after loading the question.
                         AppUser.LogAction(EnumAction.ActDeleteQuestion,
                             String.Format("Question \"{0}\" was deleted from trashbin.",
                                 q.Name.GetText(AppUser.LanguageId)),
                             Convert.ToInt32(DateTime.Now.Subtract(timer).TotalMilliseconds), questionId);
                    }


                }

                //delete question from import
                if (specialCategoryImportQuestions != null)
                {
                    //find the category containing the question
                    QuestionCategory tmp = specialCategoryImportQuestions.ContainsQuestionId(q.Id, searchRecursive: true);

                    // Same permanent deletion as for the trash, for a question found anywhere
                    // below the import category.
                    if (tmp != null)
                    {
                        bDeleted = false;

                        //remove question
                        if (q.PollOnly)
                        {
                            tmp.PollIds.Remove(q.Id);
                        }
                        else
                        {
                            tmp.RealQuestionIds.Remove(q.Id);
                        }

                        //get the id of the parent
                        parentId = tmp.Id;

                        _dataLayer.SaveQuestionCategory(tmp, new SerializeOptions(), AppUser.UserId);

                        //finally delete the question
                        _dataLayer.DeleteQuestion(q.Id);

                        AppUser.LogAction(EnumAction.ActDeleteQuestion,
                            String.Format("Question \"{0}\" was deleted from import.",
                                q.Name.GetText(AppUser.LanguageId)),
                            Convert.ToInt32(DateTime.Now.Subtract(timer).TotalMilliseconds), questionId);
                    }
                   
                }

                //put the question in trashbin
                if (bDeleted && specialCategoryDeletedQuestions != null)
                {
                    
                    //remove question from all tests
                    _dataLayer.RemoveQuestionFromTests(q.Id, AppUser.UserId);

                    //first set the deleted date in question
                    q.Deleted = DataLayers.DataLayer.DatabaseTime;
                    // The question is first removed from all tests, then saved with Deleted set to
                    // the database time; RemoveDeletedQuestions later purges questions by this
                    // date.
                    _dataLayer.SaveQuestion(q, new SerializeOptions(), AppUser.UserId);

                    //remove the question from the category
                    QuestionCategory specialCategory = _dataLayer.GetSpecialQuestionCategory(Mandator.Id,
                        QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree,
                        AppUser.UserId);

                    // Unlinks the question from its category in the regular question tree; the
                    // returned id becomes that category so the caller selects it.
                    if (specialCategory != null)
                    {
                        //find the category containing the question
                        QuestionCategory tmp = specialCategory.ContainsQuestionId(q.Id, searchRecursive: true);

                        if (tmp != null)
                        {
                            if (q.PollOnly)
                            {
                                tmp.PollIds.Remove(q.Id);
                            }
                            else
                            {
                                tmp.RealQuestionIds.Remove(q.Id);
                            }

                            //get the id of the parent
                            parentId = tmp.Id;

                            _dataLayer.SaveQuestionCategory(tmp, new SerializeOptions(), AppUser.UserId);
                        }

                    }

                    //now add the question in special category deleted
                    specialCategoryDeletedQuestions.AddQuestion(q);
                    // Once in the trash, a second DeleteQuestion call on the same id finds it
                    // there and deletes it permanently: the first call soft-deletes, the second
                    // purges.
                    _dataLayer.SaveQuestionCategory(specialCategoryDeletedQuestions, new SerializeOptions(), AppUser.UserId);

                     AppUser.LogAction(EnumAction.ActDeleteQuestion,
                        String.Format("Question \"{0}\" was deleted to trashbin.",
                                q.Name.GetText(AppUser.LanguageId)),
                        Convert.ToInt32(DateTime.Now.Subtract(timer).TotalMilliseconds), questionId);

                }
            }
            // Either the category that held the question or the question-tree root id.
            return parentId;
        }

        public String DeleteQuestion(string field)
        {
            return Guid2String(DeleteQuestion(String2Guid(field)));
        }

        /// <summary>
        /// Purging is delegated to the data layer and limited to the current mandator.
        /// </summary>
        public void RemoveDeletedQuestions()
        {
            //remove all the questions deleted at least one day ago.
            _dataLayer.RemoveDeletedQuestions(Mandator.Id);
        }

        //--------------------------------------------------------------
        public Question SetQuestionLocked(Guid qid)
        {
            // Loads, sets Locked and saves; returns null without saving when the question doesn't
            // exist.
            Question q = _dataLayer.GetQuestion(qid, new SerializeOptions());

            if (q != null)
            {
                q.Locked = true;
                _dataLayer.SaveQuestion(q, new SerializeOptions(), AppUser.UserId);
            }

            return q;
        }

        public void SetContainedQuestionsLocked(QuestionCategory qc)
        {
            // Recursion ends at a null category; each question is loaded and saved individually,
            // then every child category is processed the same way.
            if (qc == null) return;

            // set the locked flag on all contained questions
            foreach (Guid iQ in qc.QuestionIds)
            {
                SetQuestionLocked(iQ);
            }

            // recursivly call the routine for all child categories
            foreach (QuestionCategory q in qc.Children)
            {
                SetContainedQuestionsLocked(q);
            }
        }

        //--------------------------------------------------------------
        public Guid PasteQuestionCategory(Guid id, Guid parentId)
        {
            // The returned id is what the caller should select; returning the input id unchanged
            // signals that nothing was pasted.
            if (id == Guid.Empty || parentId == Guid.Empty)
            {
                return id;
            }

            // get category to paste	
            QuestionCategory qc_clip = _dataLayer.GetQuestionCategory(_clipboardItemId, new SerializeOptions());

            // The clipboard item is loaded here; an empty or unknown clipboard id ends the paste.
            if (qc_clip == null)
            {
                return id;
            }

            // get parent category for paste	
            QuestionCategory qcNewParent = _dataLayer.GetQuestionCategory(parentId, new SerializeOptions());

            if (qcNewParent == null)
            {
                return id;
            }

            // Cut: the clipboard category itself is moved below the new parent.
            if (_clipboardActionCopy == false)
            {
                // don't move a category into itself or one of its descendants
                if (qc_clip.Id == qcNewParent.Id || ContainsCategory(qc_clip, qcNewParent.Id))
                {
                    return id;
                }

                // Moving is done by reassigning Parent and saving the moved category.
                qc_clip.Parent = qcNewParent;
                _dataLayer.SaveQuestionCategory(qc_clip, new SerializeOptions(), AppUser.UserId);

                AppUser.LogAction(EnumAction.ActEditQuestionCategory,
                                String.Format("Cut/paste \"{0}\" below \"{1}\"",
                                              qc_clip.Name.GetText(AppUser.LanguageId),
                                              qcNewParent.Name.GetText(AppUser.LanguageId)),
                                0,
                                id,
                                parentId);

                // set the Locked flag on all cut questions
                SetContainedQuestionsLocked(qc_clip);
                
                // After a cut the moved category is selected; it keeps its own id.
                id = qc_clip.Id;
            }
            else
            {
                // hand back the id for the selection and set the new category as selected
                // deep clone object
                QuestionCategory qcClone = (QuestionCategory)qc_clip.CloneWithQuestions(_dataLayer, AppUser.ResourceString("AdminQuestionInfo.Copy"));
                
                // The clone's id is returned so the caller selects the copy; its name gets the
                // localized copy prefix from CloneWithQuestions.
                id = qcClone.Id;

                qcClone.Created = DataLayers.DataLayer.DatabaseTime;
                qcClone.CreatedByUserId = AppUser.UserId;
                qcClone.MandatorId = Mandator.Id;

                // Stamps creation data on the whole cloned subtree and saves each contained
                // question; the cloned category itself is only saved below, after its parent is
                // set.
                UpdateCreateModifyData(qcClone, DataLayers.DataLayer.DatabaseTime, AppUser.UserId);

                qcClone.Parent = qcNewParent;
                
                // Saved only after Parent is assigned, so the clone is stored under the new
                // parent.
                _dataLayer.SaveQuestionCategory(qcClone, new SerializeOptions(), AppUser.UserId);

                AppUser.LogAction(EnumAction.ActEditQuestionCategory,
                                        String.Format("Copy/paste \"{0}\" below \"{1}\"",
                                                        qcClone.Name.GetText(AppUser.LanguageId),
                                                        qcNewParent.Name.GetText(AppUser.LanguageId)),
                                        0,
                                        id,
                                        parentId);
            }

            return id;
        }

        /// <summary>
        /// Walks the subtree recursively, setting creation user and time, the current mandator, and
        /// clearing the modification fields on each category and each of its questions; questions
        /// are saved here, categories are not.
        /// </summary>
        private void UpdateCreateModifyData(QuestionCategory qc, DateTime? created, int? createdByUserId)
        {
            // and for all questions
            qc.Created = created;
            qc.CreatedByUserId = createdByUserId;
            qc.MandatorId = Mandator.Id;
            qc.Modified = null;
            qc.ModifiedByUserId = null;

            foreach (Guid idQ in qc.QuestionIds)
            {
                Question q = _dataLayer.GetQuestion(idQ, new SerializeOptions());

                q.Created = created;
                q.CreatedByUserId = createdByUserId;
                q.MandatorId = Mandator.Id;
                q.Modified = null;
                q.ModifiedByUserId = null;

                _dataLayer.SaveQuestion(q, new SerializeOptions(), createdByUserId);
            }

            // recursivly call the routine for all child categories
            foreach (QuestionCategory q in qc.Children)
            {
                UpdateCreateModifyData(q, created, createdByUserId);
            }
        }


        /// <summary>
        /// Depth-first search of the descendants only; qc itself is not compared, so the caller
        /// checks qc_clip.Id separately. Example: for A→B→C, ContainsCategory(A, C.Id) is true via
        /// B, ContainsCategory(A, A.Id) is false.
        /// </summary>
        private static bool ContainsCategory(QuestionCategory qc, Guid id)
        {
            foreach (QuestionCategory child in qc.Children)
            {
                if (child.Id == id || ContainsCategory(child, id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unparsable ids become Guid.Empty, which makes the Guid overload return without pasting.
        /// </summary>
        public String PasteQuestionCategory(string field, string parent)
        {
            return Guid2String(PasteQuestionCategory(String2Guid(field), String2Guid(parent)));
        }

        public Guid PasteQuestion(Guid id, Guid parentId)
        {
            // Needs both a clipboard item and a target id; parentId is checked later through the
            // category lookup.
            if (_clipboardItemId == Guid.Empty || id == Guid.Empty)
            {
                   return id;
            }

            // get question to paste	
            Question q = _dataLayer.GetQuestion(_clipboardItemId, new SerializeOptions());

            if (q == null)
            {
                return id;	
            }

            // get parent for questions	
            QuestionCategory qcOldParent = null;

            // Guid.Empty here means the question sits in no regular category, so it is assumed to
            // be deleted and is taken from the trash, which makes a cut-paste also an undelete.
            Guid idOfParent = GetQuestionParentCategoryId(_clipboardItemId);

            if (idOfParent != Guid.Empty)
            {
                qcOldParent = _dataLayer.GetQuestionCategory(idOfParent, new SerializeOptions());
            }
            else
            {
                // if question isn't in a category this mean it's still deleted and is located in special category
                // this part helps if we want to undelete a question
                qcOldParent = _dataLayer.GetSpecialQuestionCategory(Mandator.Id, QuestionCategory.QuestionCategorySpecialPurpose.DeletedQuestions, AppUser.UserId); 
            }

            // get parent for paste	
            QuestionCategory qcNewParent = _dataLayer.GetQuestionCategory(parentId, new SerializeOptions());

            // An unknown target category ends the paste with the id unchanged.
            if (qcNewParent == null)
            {
                return id;
            }

            // Cut: unlink from the old category, lock, link into the new one, save both
            // categories, then clear any deleted date.
            if (_clipboardActionCopy == false)
            {
                if (qcOldParent != null)
                {
                    qcOldParent.RemoveQuestionId(_clipboardItemId);
                }

                // set the Locked flag on cut question (even if AlwaysReadOnly is set)
                Question qUpdated = SetQuestionLocked(_clipboardItemId);

                // qUpdated is the freshly reloaded and locked question, so the new category
                // receives the saved state.
                qcNewParent.AddQuestion(qUpdated);

                // write back the defaults, when a new subcategory is added
                if (!Mandator.TasDefaultQuestionLocked)
                {
                    // Net effect: the moved question ends up with Locked equal to the mandator
                    // default, locked when TasDefaultQuestionLocked is true and unlocked
                    // otherwise.
                    qUpdated.Locked = false;
                    _dataLayer.SaveQuestion(qUpdated, new SerializeOptions(), AppUser.UserId);
                }

                if (qcOldParent != null)
                {
                    _dataLayer.SaveQuestionCategory(qcOldParent, new SerializeOptions(), AppUser.UserId);
                }

                // The old category is saved first, then the new one.
                _dataLayer.SaveQuestionCategory(qcNewParent, new SerializeOptions(), AppUser.UserId);

                // remove the deleted date of the question to make it exist
                if (q.Deleted != null)
                {
                    // A question pasted out of the trash gets its deleted date cleared and is
                    // logged as an undelete; any other cut is logged as a cut/paste.
                    q.Deleted = null;
                    _dataLayer.SaveQuestion(q, new SerializeOptions(), AppUser.UserId);

                    AppUser.LogAction(EnumAction.ActEditQuestion,
                        String.Format("Undelete question \"{0}\" to \"{1}\"",
                            q.Name.GetText(AppUser.LanguageId),
                            qcNewParent.Name.GetText(AppUser.LanguageId)),
                        0,
                        q.Id,
                        qcNewParent.Id);
                }
                else
                {
                    AppUser.LogAction(EnumAction.ActEditQuestion,
                        String.Format("Cut/paste question \"{0}\" to \"{1}\"",
                            q.Name.GetText(AppUser.LanguageId),
                            qcNewParent.Name.GetText(AppUser.LanguageId)),
                        0,
                        q.Id,
                        qcNewParent.Id);
                }


                // After a cut the selection is the moved question itself.
                id = q.Id;
            }
            else
            {
                // deep clone object
                Question newQuestion = (Question)q.Clone();

                // get a new free NumberSuffix
                newQuestion.NumberSuffix = _dataLayer.GetNextFreeQuestionNumber(Mandator.Id);

                // write back the defaults, when a new subcategory is added
                newQuestion.Locked = Mandator.TasDefaultQuestionLocked;

                // The clone gets a fresh id, a new number suffix from the mandator's sequence and
                // the mandator's default lock state.
                newQuestion.Id = Guid.NewGuid();
                id = newQuestion.Id;

                newQuestion.Created = DataLayers.DataLayer.DatabaseTime;
                newQuestion.CreatedByUserId = AppUser.UserId;
                newQuestion.ModifiedByUserId = AppUser.UserId;
                newQuestion.MandatorId = Mandator.Id;
                newQuestion.Modified = null;

                // The languages are copied into a list first, so AddText runs outside the
                // enumeration of GetLanguages.
                List<int> langIds = new List<int>();
                foreach (int langId in newQuestion.Name.GetLanguages())
                {
                    langIds.Add(langId);
                }

                //für jede Sprache einzeln prüfen
                foreach (int langId in langIds)
                {
                    // Each language text gets the localized copy prefix in front of it: a name
                    // text T becomes prefix + T in every language the name has.
                    newQuestion.Name.AddText(AppUser.ResourceString("AdminQuestionInfo.Copy") + newQuestion.Name.GetText(langId), langId);
                }

                // hand back the id for the selection
                // and set the new category as selected
                _dataLayer.SaveQuestion(newQuestion, new SerializeOptions(), AppUser.UserId);

                // The question is saved before it is linked into the target category.
                qcNewParent.AddQuestion(newQuestion);
                _dataLayer.SaveQuestionCategory(qcNewParent, new SerializeOptions(), AppUser.UserId);

                // now add the copy to every other category, where the original is in
                // we need to add that to the parentCategory because of selected Questions etc
                // we also need to add the copy to the category without element selected
                QuestionCategory qcFlat =
                    _dataLayer.GetSpecialQuestionCategory(Mandator.Id,
                                                          QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory, AppUser.UserId);

                // Each child of the flat special category that directly holds the original also
                // receives the copy.
                foreach (QuestionCategory iQC in qcFlat.Children)
                {
                    // Passing false searches only the category's own lists, not its subcategories;
                    // a non-null result means the original is listed there.
                    if (iQC.ContainsQuestionId(q.Id, false) != null)
                    {
                        iQC.AddQuestion(newQuestion);
                        _dataLayer.SaveQuestionCategory(iQC, new SerializeOptions(), AppUser.UserId);
                    }
                }

                AppUser.LogAction(EnumAction.ActEditQuestion,
                    String.Format("Copy/paste question \"{0}\" to \"{1}\"",
                        newQuestion.Name.GetText(AppUser.LanguageId),
                        qcNewParent.Name.GetText(AppUser.LanguageId)),
                    0,
                    newQuestion.Id,
                    qcNewParent.Id);
            }
            
            // The pasted question's id, or the unchanged input id when nothing was pasted.
            return id;
        }

        public String PasteQuestion(string field, string parent)
        {
            return Guid2String(PasteQuestion(String2Guid(field), String2Guid(parent)));
        }

        /// <summary>
        /// Reads the first question element and its first layoutable element; both must exist and
        /// the latter must be a MultilingualText, otherwise the default culture is returned.
        /// </summary>
        public static CultureInfo GetQuestionTextSupportedCultureInfo(Question q, int nDefaultLangId, CultureInfo ciDefaultCulture)
        {

            CultureInfo res = null;

            if (q != null)
            {
                if (q.QuestionElements.Count > 0)
                {
                    // first QuestionElement is the question itself, others are comment only
                    QuestionElement qe = q.QuestionElements[0];

                    if (qe != null)
                    {
                        if (qe.LayoutableElements.Count > 0)
                        {
                            // first LayoutableElement is the question text itself, others are UsageExplanations
                            MultilingualText mt = qe.LayoutableElements[0] as MultilingualText;

                            if (mt != null)
                            {
                                foreach (int nLangId in mt.GetLanguages())
                                {
                                    // The default language wins whatever its position: for
                                    // languages [3, 5] with default 5, id 3 first yields a
                                    // culture, then 5 returns the default.
                                    if (nLangId == nDefaultLangId)
                                    {
                                        return ciDefaultCulture;
                                    }

                                    string s = LanguagePrefs.GetLanguageStringByLanguageId(nLangId);

                                    // Otherwise the first language with a known language string
                                    // decides the result.
                                    if (res == null && !String.IsNullOrEmpty(s))
                                    {
                                        res = CultureInfo.CreateSpecificCulture(s);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // With no usable language, or a null question, the default culture is returned.
            return res ?? ciDefaultCulture;
        }

        //--------------------------------------------------------------
        // helpers
        public static Guid String2Guid(String s)
        {
            // Null and empty strings map to Guid.Empty without trying to parse them.
            if (string.IsNullOrEmpty(s))
            {
                return Guid.Empty;
            }

            // Any parse failure, such as "not-a-guid", is swallowed and returns Guid.Empty.
            try
            {
                return new Guid(s);
            }
            catch
            {
                return Guid.Empty;
            }
        }

        public static String Guid2String(Guid id)
        {
            // Inverse of String2Guid: Guid.Empty becomes "", so
            // String2Guid(Guid2String(Guid.Empty)) gives Guid.Empty again.
            if (id != Guid.Empty)
            {
                return id.ToString();
            }

            return string.Empty;
        }
    }
}
