/*
 * Builds a printable sheet that describes one question category. RenderObjectToWriter parses the
 * id, loads the category and either renders it through RenderQuestionCategory or hands the id to
 * the base rendering. In both cases it then converts the page tree under Root to XML and writes
 * it. RenderQuestionCategory first collects labelled strings according to the category's runtime
 * subtype and walks up the parent chain to build a breadcrumb. It then emits a one-column table in
 * which optional rows appear only when their string was filled.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas
{
	public class PrintQuestionCategoryRendering:PrintRendering
	{
        
        
        public PrintQuestionCategoryRendering(DataLayer datalayer): base(datalayer)
        {
        }
        public PrintQuestionCategoryRendering(PrintQuestionTreeRendering parent) : base(parent)
        {
            
        }
        
        /// <summary>
        /// Options and LanguageId are stored before anything else because RenderQuestionCategory
        /// reads LanguageId for all localized text. new Guid throws on a null or malformed id
        /// before any lookup happens.
        /// </summary>
        public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback)
        {
            Options = options;
            LanguageId = languageId;

            
            Guid qcId = new Guid(id);

            QuestionCategory qc = _dataLayer.GetSingleQuestionCategory(qcId);

            if (qc != null)
            {
                RenderQuestionCategory(qc);
            }
            else
            {
                // If no category matches the id, the base rendering receives the same arguments
                // unchanged.
                base.RenderObjectToWriter(id, languageId, options, w, feedback);
            }
            
            // RenderToXML and RenderToWriter run on both branches, so whatever the chosen renderer
            // added under Root is written to w.
            RenderToXML(Root);
            
            RenderToWriter(w);
        }
        public void RenderQuestionCategory(QuestionCategory qc)
        {
            // Every field starts as an empty string because the table code below tests against
            // string.Empty to decide which optional rows to add. If qc is null, all fields stay
            // empty and the table is still built, with ": " as its title line.
            string qtType = string.Empty;
            string parentTopic = string.Empty;
            string qcName = string.Empty;
            string qcDescription = string.Empty;
            string qtLockedForTest = string.Empty;
            string qtTopicGroup = string.Empty;
            string qtLearningTargetName = string.Empty;
            string qtLearningTargetShortDescription = string.Empty;
            string qtLearningTargetWeighting = string.Empty;
            List <string> qtLearningRecomendations = new List<string>();

            if (qc != null)
            {
                // Only the first matching branch runs, so exactly one subtype's fields get filled.
                if (qc is QuestionCategorySeminar)
                {
                    qtType = AppUser.ResourceString("AdminQuestionCategory.SeminarName");

                    // Yields, for example, the locked label, ": " and then the localized yes text
                    // when LockedForTests is set.
                    string lockedForTest = ((QuestionCategorySeminar)qc).LockedForTests ? AppUser.ResourceString("txtJa") : AppUser.ResourceString("txtNein");
                    qtLockedForTest = AppUser.ResourceString("AdminQuestionCategory.LockedforTest") + ": " + lockedForTest;
                   
                }
                else if( qc is QuestionCategoryTopic )
                {
                    QuestionCategoryTopic qt = (QuestionCategoryTopic)qc;
                    qtType = AppUser.ResourceString("AdminQuestionCategory.TopicName");
                    string subjectGroup = qt.SubjectGroup == null ? AppUser.ResourceString("AdminQuestionInfo.NoTopicGroup") : qt.SubjectGroup.Name.GetText(LanguageId, true);
                    qtTopicGroup = AppUser.ResourceString("AdminQuestionCategory.TopicGroup") + ": " + subjectGroup;
                }
                else if (qc is QuestionCategoryLearningTarget)
                {
                    QuestionCategoryLearningTarget lt = (QuestionCategoryLearningTarget)qc;
                    qtType = AppUser.ResourceString("AdminQuestionCategory.LearningTargetName");
                    qtLearningTargetName = AppUser.ResourceString("AdminQuestionCategory.LearningTargetInternalName") + ": " + lt.InternalName;
                    qtLearningTargetShortDescription = AppUser.ResourceString("AdminQuestionCategory.LearningTargetShortDescription") + ": " + (lt.ShortDescription != null ? lt.ShortDescription.GetText(LanguageId, true) : "");
                    // A weighting of 25 becomes "25%". A null weighting falls back to the
                    // no-weighting resource text.
                    string ltWeighting = lt.Weighting != null ? lt.Weighting.ToString() + "%" : AppUser.ResourceString("AdminQuestionInfo.NoLTWeighting");
                    qtLearningTargetWeighting = AppUser.ResourceString("AdminQuestionCategory.LearningTargetWeighting") + ": " + ltWeighting;

                    // Only the ScoId of each recommendation is kept, in enumeration order, and
                    // each one becomes its own row further down.
                    foreach (LearningRecommendation lr in lt.LearningRecommendations)
                    {
                        qtLearningRecomendations.Add(lr.ScoId);
                    }
                }
                else
                {
                    qtType = AppUser.ResourceString("AdminCategoryOpen.Name");

                }
                    qcName = qc.Name != null ? qc.Name.GetText(LanguageId, true) : AppUser.ResourceString("AdminQuestionInfo.NoName");
                qcDescription = qc.Description != null ? qc.Description.GetText(LanguageId, true) : AppUser.ResourceString("AdminQuestionInfo.NoDescription");
                // The breadcrumb is built by prepending each ancestor's name, and the loop stops
                // at the question-tree root, whose name is never added. For the chain root, A, B,
                // qc, the first pass gives "B" and the second gives "A -> B". A category directly
                // under the root leaves parentTopic empty. Ancestor names use AppUser.LanguageId
                // rather than LanguageId.
                Guid qcId = qc.ParentId;

                // doesn't include the root node!!
                while (qcId != _dataLayer.GetSpecialQuestionCategoryId(AppUser.MandantId, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, AppUser.UserId))
                {
                    QuestionCategory qcTemp = _dataLayer.GetSingleQuestionCategory(qcId);
                    // This is true only on the first pass, when qcId is still the direct parent,
                    // so the nearest ancestor gets no separator.
                    if(qc.ParentId == qcId)
                    {
                        parentTopic = qcTemp.Name.GetText(AppUser.LanguageId ,true);
                    }
                    else
                    {
                        parentTopic = qcTemp.Name.GetText(AppUser.LanguageId ,true)+" -> "+parentTopic;
                    }
                    qcId = qcTemp.ParentId;
                }

                
            }

            // One page, one column, one paragraph and one table. Every row below is a single
            // left-aligned, top-aligned cell whose CSS class sets its style.
            var printQC = this.AddPage().AddColumn(1).AddParagraph("", null).AddTable(null, "0", "1px", "3px");

            var type = printQC.AddRow("top").AddColumn("left","");
            type.Attributes["valign"] = "top";
            type.CssClass = "CategoryTitle";
            type.AddParagraph("",qtType + ": " + qcName);

            var topicPath = printQC.AddRow("top").AddColumn("left","");
            topicPath.Attributes["valign"] = "top";
            topicPath.CssClass = "CategoryText";
            topicPath.AddParagraph("", parentTopic);
            
            // The rows with empty paragraphs act as vertical spacers between sections.
            var empty = printQC.AddRow("top").AddColumn("left","");
            empty.Attributes["valign"] = "top";
            empty.CssClass = "CategoryText";
            empty.AddParagraph("","");
            
            var description = printQC.AddRow("top").AddColumn("left","");
            description.Attributes["valign"] = "top"; 
            description.CssClass = "CategoryTextBold";
            description.AddParagraph("", this.AppUser.ResourceStringWithSeparator("AdminTool.General.Caption.Description")); 
            
            var qcD = printQC.AddRow("top").AddColumn("left","");
            qcD.Attributes["valign"] = "top";
            qcD.CssClass = "CategoryText";
            qcD.AddParagraph("", qcDescription);
            
            var empty1 = printQC.AddRow("top").AddColumn("left","");
            empty1.Attributes["valign"] = "top";
            empty1.CssClass = "CategoryText";
            empty1.AddParagraph("","");
            
            // Each of these rows appears only for the subtype that filled it: seminars get the
            // locked row, topics the topic group, and learning targets the name, short description
            // and weighting. The short description row always appears for a learning target
            // because its label is prefixed even when the text is empty.
            if(qtLockedForTest != string.Empty)
            {
                var locked = printQC.AddRow("top").AddColumn("left","");
                locked.Attributes["valign"] = "top";
                locked.CssClass = "CategoryText";
                locked.AddParagraph("",qtLockedForTest);
            }
            
            if (qtTopicGroup != string.Empty)
            {
                var topicGroup = printQC.AddRow("top").AddColumn("left", "");
                topicGroup.Attributes["valign"] = "top";
                topicGroup.CssClass = "CategoryText";
                topicGroup.AddParagraph("", qtTopicGroup);
            }
            
            if (qtLearningTargetName != string.Empty)
            {
                var ltName = printQC.AddRow("top").AddColumn("left", "");
                ltName.Attributes["valign"] = "top";
                ltName.CssClass = "CategoryText";
                ltName.AddParagraph("", qtLearningTargetName);


            }
            
            if (qtLearningTargetShortDescription != string.Empty)
            {
                var ltDescription = printQC.AddRow("top").AddColumn("left", "");
                ltDescription.Attributes["valign"] = "top";
                ltDescription.CssClass = "CategoryText";
                ltDescription.AddParagraph("", qtLearningTargetShortDescription);
                
            }
            
            if (qtLearningTargetWeighting != string.Empty)
            {
                var ltWeighting = printQC.AddRow("top").AddColumn("left", "");
                ltWeighting.Attributes["valign"] = "top";
                ltWeighting.CssClass = "CategoryText";
                ltWeighting.AddParagraph("", qtLearningTargetWeighting);
            }
            
            var empty3 = printQC.AddRow("top").AddColumn("left","");
            empty3.Attributes["valign"] = "top";
            empty3.CssClass = "CategoryText";
            empty3.AddParagraph("","");
            
            // The heading is added only when at least one recommendation exists. The loop after it
            // adds one row per ScoId.
            if (qtLearningRecomendations.Count > 0)
            {
                var learningRecomendation = printQC.AddRow("top").AddColumn("left", "");
                learningRecomendation.Attributes["valign"] = "top";
                learningRecomendation.CssClass = "CategoryTextBold";
                learningRecomendation.AddParagraph("", AppUser.ResourceStringWithSeparator("PrintQuestionCategoryRendering.LearningRecommendation"));
            }

            foreach (string recommendation in qtLearningRecomendations)
            {
                var qtRecommendation = printQC.AddRow("top").AddColumn("left", "");
                qtRecommendation.Attributes["valign"] = "top";
                qtRecommendation.CssClass = "CategoryText";
                qtRecommendation.AddParagraph("", recommendation);
            }
        }
    }
}
