/*
 * Exports target-group assignment rules to XML and imports them back. On export, each rule is
 * loaded as a DataSet and written with its inline schema inside a Rule element under a Rules root.
 * CheckExistingDataForUpdate reads a stored upload, unzipping it if needed, collects the rule ids
 * found in it and asks the business layer whether any of them already exist. ImportFromXml turns
 * each Rule into an AssignmentRuleModel and validates its field types and then its query. It then
 * either updates the stored rule with the same id or saves a clone, and records failed rules in
 * the log text while it goes on to the next one.
 */
using System;
using System.IO;
using System.Xml;
using System.Net.Mime;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Data;

using WELRODOR.Utils;

using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;

namespace Veldabex.Export.Rules
{
    public class AssignmentRuleImportExport : XmlImportExportBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AssignmentRuleImportExport));

        protected const string XML_RULES_ELEMENT = "Rules";
        protected const string XML_RULE_ELEMENT = "Rule";

        public AssignmentRuleImportExport(Guid mandatorId, AppUser user)
            : base(mandatorId, user)
        { }

        /// <summary>
        /// Each entry of itemsToExport must be a Guid string, because new Guid throws
        /// FormatException otherwise.
        /// </summary>
        protected override void WriteXML(XmlWriter writer, string[] itemsToExport)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement(XML_RULES_ELEMENT);

            foreach (string itemIdStr in itemsToExport)
            {
                Guid itemId = new Guid(itemIdStr);
                DataSet ds = BOTargetGroup.GetTargetGroupAssignmentRule(itemId);
                writer.WriteStartElement(XML_RULE_ELEMENT);
                // Writing the schema with the data lets DataSet.ReadXml on import rebuild the
                // tables and column types without a separate schema.
                ds.WriteXml(writer, XmlWriteMode.WriteSchema);
                writer.WriteEndElement(); // rule
            }
            writer.WriteEndElement(); // rules
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Returns the business-layer answer for the rule ids collected from the file. Rules whose
        /// model has no Id are left out, so a file with no ids checks an empty list.
        /// </summary>
        public override bool CheckExistingDataForUpdate(Guid fileId)
        { 
            XmlReaderSettings settings = new XmlReaderSettings();

            settings.ConformanceLevel = ConformanceLevel.Auto;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            DataRow fileRow = BOFiles.SelectFile(fileId);

            MemoryStream ms = new MemoryStream((byte[])fileRow["filedata"]);
            XmlTextReader xtr;

            ContentType contType = new ContentType(fileRow["mimeType"].ToString());
            // Uploads whose MIME type matches the exporter's zip content type are decompressed
            // before parsing, and all others are read as plain XML.
            if (contType.Equals(Exporter.GetZipContentType))
                xtr = new XmlTextReader(Compression.UnZipFile(ms));
            else
                xtr = new XmlTextReader(ms);
            // With no resolver, external entities and DTDs referenced by the uploaded document are
            // not fetched.
            xtr.XmlResolver = null;

            XmlReader reader = XmlReader.Create(xtr, settings);

            List<Guid> targetGroupAssignmentRuleids = new List<Guid>();

            while (reader.Read())
            {
                // Empty Rule elements are skipped because they hold no DataSet to read.
                if (reader.Name == XML_RULE_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    // Moves past the Rule start tag onto its first child, so ReadXml begins at the
                    // embedded schema and data.
                    reader.Read();
                    DataSet ds = new DataSet();
                    ds.ReadXml(reader);
                    
                    AssignmentRuleModel existingModel = new AssignmentRuleModel();

                    existingModel.LoadRuleFromDataSet(ds, null);

                    if (existingModel.Id.HasValue)
                        targetGroupAssignmentRuleids.Add(existingModel.Id.Value);
                }
            }

            return (BOTargetGroup.IsExistingAnyOfTargetGroupAssignmentRules(targetGroupAssignmentRuleids));
        }

        /// <summary>
        /// Only rules that pass validation are saved and counted. A failed rule sets the result to
        /// false, but the loop still imports the rules after it.
        /// </summary>
        protected override bool ImportFromXml(XmlReader reader, out string logDescription, out EnumAction action)
        {
            int count = 0;
            logDescription = string.Empty;

            bool importResult = true;
            while (reader.Read())
            {
                if (reader.Name == XML_RULE_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    reader.Read();
                    DataSet ds = new DataSet();
                    ds.ReadXml(reader);

                    AssignmentRuleModel contentModel = new AssignmentRuleModel();
                    contentModel.LoadRuleFromDataSet(ds, null);

                    string errorMsg;
                    // The data-type check runs first, and the query check runs only if it passed,
                    // so each rule reports at most one error.
                    errorMsg = ValidateQueryDataTypes(contentModel.RootQuery);

                    if (string.IsNullOrEmpty(errorMsg))
                        errorMsg = ValidateQuery(contentModel);

                    if (errorMsg == string.Empty)
                    {
                        AssignmentRuleModel existingModel = null;
                        // In update mode a rule with an Id is looked up by that Id. If the stored
                        // rule is found, the imported values are applied to it through Update.
                        if (UpdateExistingEntries)
                        {
                            if (contentModel.Id.HasValue == true)
                            {
                                existingModel = new AssignmentRuleModel();
                                DataSet dsExisting = BOTargetGroup.GetTargetGroupAssignmentRule(contentModel.Id.Value);
                                existingModel.LoadRuleFromDataSet(dsExisting, null);

                                if (existingModel.Id.HasValue)
                                    existingModel.Update(contentModel);
                            }
                        }

                        // With no update mode, no imported Id or no stored match, a clone of the
                        // imported model is what gets saved.
                        if ((existingModel == null) || (!existingModel.Id.HasValue))
                            existingModel = contentModel.Clone() as AssignmentRuleModel;

                        existingModel.ChangeDetected();
                        existingModel.Save(_user);

                        count++;
                    }
                    else
                    {
                        importResult = false;
                        // The error text is used as a format string with the rule title as its
                        // first argument, one line per failed rule.
                        logDescription += string.Format(errorMsg, contentModel.Title) + Eoln;
                    }
                }
            }

            action = EnumAction.ActImportTargetGroupAssignmentRule;
            // The localized summary with the success count is appended after any error lines.
            logDescription = logDescription + string.Format(_user.ResourceString("AdminTargetGroupAssignmentRule.ImportInformation.RulesImported"), count);
            return importResult;
        }

        /// <summary>
        /// Walks the query tree depth-first, checking this node's conditions before its children,
        /// and returns the first error found. A null tree or a valid one yields string.Empty.
        /// </summary>
        private string ValidateQueryDataTypes(QueryTree query)
        {
            if (query != null)
            {
                foreach (UserCondition condition in query.Conditions)
                {
                    // The field's expected type is looked up for the user's mandator, so the same
                    // field name can be valid for one mandator and unknown for another.
                    FieldType type = AssignmentRuleModel.GetFieldType(_user.Mandator, condition.FieldName);

                    if (type == FieldType.Unknown)
                        return _user.ResourceString("AdminTargetGroupAssignmentRule.ImportError.UnknownAttribute");

                    if (condition.FieldType != type)
                        return _user.ResourceString("AdminTargetGroupAssignmentRule.ImportError.WrongType");
                }

                foreach (QueryTree child in query.Children)
                {
                    string errorMsg = ValidateQueryDataTypes(child);

                    // A non-empty message from any child stops the walk and is passed up
                    // unchanged.
                    if (errorMsg != string.Empty)
                        return errorMsg;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A null rule passes. Otherwise the query must pass CheckQuery for the user's mandant, and
        /// then the target group must be valid, whose message includes the rule title.
        /// </summary>
        private string ValidateQuery(AssignmentRuleModel rule)
        {
            if (rule != null)
            {
                if (!rule.CheckQuery(_user.MandantId))
                    return _user.ResourceString("AdminTargetGroupAssignmentRule.ImportError.QueryError");

                if (!rule.IsTargetGroupValid())
                    return _user.ResourceStringFormat("AdminTargetGroupAssignmentPreview.TargetGroupError", rule.Title);
            }
            return string.Empty;
        }
    }
}
