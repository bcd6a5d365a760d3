/*
 * Serializes reports, report parameters and parameter types from the business layer into one XML
 * document, and imports such a document back into the database. Export starts from the ids of one
 * entity kind. Every entity it writes can add referenced entities to per-kind pending sets, and
 * WriteXML keeps draining those sets until nothing new turns up, so the document carries the whole
 * dependency graph. Import reads the three top-level sections in the order parameter types,
 * parameters, reports, and makes up to three full passes while any element fails. When a
 * referenced entity is missing from the database, the import helpers fetch it by id from the same
 * document, so they can call each other recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using log4net;
using Veldabex.BizObjects;

namespace Veldabex.Export.Reports
{
    public class ReportImportExport : XmlImportExportBase
    {
        /// <summary>
        /// One logger shared by all instances; import progress, deletions and per-element failures
        /// are written here.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ReportImportExport));

        /// <summary>
        /// Chooses which entity kind the ids passed to WriteXML name; the numeric values only
        /// matter where the enum is cast or stored.
        /// </summary>
        public enum ExportMode { Reports = 0, Parameters = 1, ParameterTypes = 2 };

        #region root
        /// <summary>
        /// Element names for the document layout: ReportsExport at the root, holding up to three
        /// sections (ParameterTypes, Parameters, Reports), each holding its item elements.
        /// </summary>
        public const string XML_ELEMENT_REPORT_MAIN = "ReportsExport";
        public const string XML_ELEMENT_PARAMETER_TYPES = "ParameterTypes";
        public const string XML_ELEMENT_PARAMETER_TYPE = "ParameterType";
        public const string XML_ELEMENT_PARAMETERS = "Parameters";
        public const string XML_ELEMENT_PARAMETER = "Parameter";
        public const string XML_ELEMENT_REPORTS = "Reports";
        public const string XML_ELEMENT_REPORT = "Report";
        public const string XML_ELEMENT_ROLES = "Roles";
        public const string XML_ELEMENT_ROLE = "Role";
        public const string XML_ELEMENT_MANDATORS = "Mandators";
        public const string XML_ELEMENT_MANDATOR = "Mandator";
        public const string XML_ELEMENT_RESULT_FORMATS = "ResultFormats";
        public const string XML_ELEMENT_RESULT_FORMAT = "ResultFormat";
        public const string XML_ELEMENT_METADATA = "MetaData";
        public const string XML_ELEMENT_EXECUTION_DETAILS = "ExecutionDetails";
        #endregion


        #region attributes
        /// <summary>
        /// Attribute names. Several of them, such as codekey, name, description and the
        /// created/modified ones, also serve as column names when WriteReportsXML reads the report
        /// DataRow, so renaming one changes both the XML and the column it reads.
        /// </summary>
        public const string XML_ATT_ID = "id";
        public const string XML_ATT_DELETE = "delete";
        public const string XML_ATT_MANDATOR_ID = "mandator_id";
        public const string XML_ATT_MANDATOR_MODE = "mandatorMode";
        public const string XML_ATT_MANDATOR_NAME = "mandatorName";
        public const string XML_ATT_CODEKEY = "codekey";
        public const string XML_ATT_CATEGORY_CODEKEY = "categoryCodekey";
        public const string XML_ATT_IS_STANDARD = "isStandard";
        public const string XML_ATT_IS_USED_BY_MENU = "isUsedByMenu";
        public const string XML_ATT_NAME = "name";
        public const string XML_ATT_NAME_CONTEXT = "contextName";
        public const string XML_ATT_DESCRIPTION = "description";
        public const string XML_ELEMENT_COMMAND = "command";
        public const string XML_ATT_EXPORT_HANDLER = "exportHandler";
        public const string XML_ATT_ADMIN_CONTROL = "adminControl";
        public const string XML_ATT_FORMAT = "format";
        public const string XML_ATT_COMMAND_TYPE = "commandType";
        public const string XML_ATT_EXTRA_PARAMS = "extraParams";
        public const string XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS = "exportMultipleTablesToSheets";
        public const string XML_ATT_EXPORT_DATES_WITH_TIME = "datesWithTime";
        public const string XML_ATT_CREATED_DATE = "created";
        public const string XML_ATT_CREATED_BY = "createdBy";
        public const string XML_ATT_CREATED_BY_USER_ID = "createdBy_user_id";
        public const string XML_ATT_LASTMODIFIED_DATE = "modified";
        public const string XML_ATT_LASTMODIFIED_BY = "modifiedBy";
        public const string XML_ATT_LASTMODIFIED_BY_USER_ID = "modifiedBy_user_id";
        public const string XML_ATT_IS_SYSTEM = "isSystem";
        public const string XML_ATT_DATATYPE = "datatype";
        public const string XML_ELEMENT_QUERY = "query";
        public const string XML_ATT_REPORT_ID = "report_id";
        public const string XML_ATT_DATA_VALUE_FIELD = "dataValueField";
        public const string XML_ATT_DATA_TEXT_FIELD = "dataTextField";
        public const string XML_ATT_IS_REQUIRED = "isRequired";
        public const string XML_ATT_ALLOW_MULTISELECT = "allowMultiSelect";
        public const string XML_ATT_DEFAULT_VALUE = "defaultValue";
        public const string XML_ATT_WIDTH_PIXELS = "widthPixels";
        public const string XML_ATT_RENDER_HINT = "renderHint";
        public const string XML_ATT_DISABLE_PARAMETER = "disableParameter";
        public const string XML_ATT_QUERY_PARAMETER_NAME = "queryParameterName";
        public const string XML_ATT_PARAMETER_TYPE_ID = "reportParameterType_id";
        #endregion

        /// <summary>
        /// Only set by the three-argument constructor; otherwise it keeps the default Reports (0),
        /// so WriteXML exports reports.
        /// </summary>
        private ExportMode _exportMode;

        /// <summary>
        /// When true, GetValidatedMandatorID replaces every mandator id found in the imported XML
        /// with the mandator this instance was created for, even if the original mandator exists.
        /// </summary>
        public bool RewriteMandatorToCurrent
        {
            get { return _rewriteMandatorToCurrent; }
            set { _rewriteMandatorToCurrent = value; }
        }
        /// <summary>
        /// Defaults to false, so imported mandator ids are kept whenever BOMandator can find them.
        /// </summary>
        private bool _rewriteMandatorToCurrent = false; // rewrite mandator to current mandator on import

        /// <summary>
        /// Pending ids found as dependencies during export; WriteXML drains and clears these sets
        /// until all three are empty.
        /// </summary>
        HashSet<Guid> dependentReports = new HashSet<Guid>();
        HashSet<Guid> dependentParameters = new HashSet<Guid>();
        HashSet<Guid> dependentParameterTypes = new HashSet<Guid>();
        /// <summary>
        /// Ids already written during this export; a dependency is only queued when its id is not
        /// in the matching completed set, which is what ends the WriteXML loop on cyclic
        /// references.
        /// </summary>
        HashSet<Guid> dependentReportsCompleted = new HashSet<Guid>();
        HashSet<Guid> dependentParametersCompleted = new HashSet<Guid>();
        HashSet<Guid> dependentParameterTypesCompleted = new HashSet<Guid>();

        //--- root ---
        XmlElement rootReports = null;
        /// <summary>
        /// Section containers, created lazily by the Get...RootElement helpers so each section
        /// appears at most once and only if something is written into it.
        /// </summary>
        XmlElement rootParameters = null;
        XmlElement rootParameterTypes = null;

        //--- dates ---
        protected const string DATE_FORMAT_DATE = "yyyy-MM-dd";
        /// <summary>
        /// Import first tries the long format and falls back to this one, so hand-edited dates with
        /// only minute precision still parse.
        /// </summary>
        protected const string DATE_FORMAT_DATETIME_SHORT = "yyyy-MM-ddTHH:mm";    // with minutes precision
        /// <summary>
        /// Export always writes full timestamps in this format unless onlyDate is requested; there
        /// is no time-zone designator.
        /// </summary>
        protected const string DATE_FORMAT_DATETIME_LONG = "yyyy-MM-ddTHH:mm:ss";   // with seconds precision

        /// <summary>
        /// Leaves _exportMode at its default, which is Reports.
        /// </summary>
        public ReportImportExport(Guid mandatorId, AppUser user)
            : base(mandatorId, user)
        {
        }

        /// <summary>
        /// Chains to the two-argument constructor first, so the base is set up before the mode is
        /// stored.
        /// </summary>
        public ReportImportExport(Guid mandatorId, AppUser user, ExportMode exportMode)
            : this(mandatorId, user)
        {
            this._exportMode = exportMode;
        }

        #region more attribute and element write featured below

        /// <summary>
        /// Convenience overload that writes DateTime values with their time part.
        /// </summary>
        protected void WriteOptionalAttribute(XmlElement elem, string attributeName, object value)
        {
            WriteOptionalAttribute(elem, attributeName, value, false);
        }

        /// <summary>
        /// Skips both null and DBNull, so an absent value yields no attribute rather than an empty
        /// one; a Nullable without a value boxes to null and is also skipped. DateTimes use the
        /// invariant-style patterns above. Everything else goes through ToString, so bools become
        /// "True"/"False", which Convert.ToBoolean reads back on import, and enums become their
        /// names.
        /// </summary>
        protected void WriteOptionalAttribute(XmlElement elem, string attributeName, object value, bool onlyDate)
        {
            if (value != null)
            {
                if (value == DBNull.Value)
                    return; // do nothing

                if (value is DateTime)
                    elem.SetAttribute(attributeName, ((DateTime)value).ToString(onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME_LONG));
                else
                    elem.SetAttribute(attributeName, value.ToString());
            }
        }
        #endregion

        #region export & helpers

        /// <summary>
        /// Builds the whole document in memory, then streams it to the writer. Each id string must
        /// be a valid Guid, or new Guid throws a FormatException before anything is written.
        /// </summary>
        protected override void WriteXML(XmlWriter writer, string[] itemsToExport)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmlDecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            // DocumentElement is still null here, so InsertBefore appends the declaration; the
            // root added next therefore follows it.
            doc.InsertBefore(xmlDecl, doc.DocumentElement);
            XmlElement root = doc.CreateElement(XML_ELEMENT_REPORT_MAIN);
            doc.AppendChild(root);

            List<Guid> itemIds = new List<Guid>();
            foreach (string itemId in itemsToExport)
                itemIds.Add(new Guid(itemId));

            // Writes the requested items first. An unknown mode writes only the empty root, though
            // the dependency loop still runs.
            switch (_exportMode)
            {
                case ExportMode.ParameterTypes:
                    WriteParameterTypesXML(doc, root, itemIds);
                    break;

                case ExportMode.Parameters:
                    WriteParametersXML(doc, root, itemIds);
                    break;

                case ExportMode.Reports:
                    WriteReportsXML(doc, root, itemIds);
                    break;

                default:
                    break;
            }

            // now save all dependent entities as well recursieve !
            while ((dependentParameterTypes.Count > 0) || (dependentReports.Count > 0) || (dependentParameters.Count > 0))
            {
                // Each round handles types, then reports, then parameters. Writing one kind can
                // queue another, for example report parameters queue their parameters, and those
                // queue their types. So the loop repeats until a round queues nothing new. A copy
                // of the set is passed because the writers add to the pending sets while the loop
                // is still using them.
                if (dependentParameterTypes.Count > 0)
                {
                    WriteParameterTypesXML(doc, root, new List<Guid>(dependentParameterTypes));
                    dependentParameterTypes.Clear();
                }
                if (dependentReports.Count > 0)
                {
                    WriteReportsXML(doc, root, new List<Guid>(dependentReports));
                    dependentReports.Clear();
                }
                if (dependentParameters.Count > 0)
                {
                    WriteParametersXML(doc, root, new List<Guid>(dependentParameters));
                    dependentParameters.Clear();
                }
            }

            // done with all export
            var encoding = writer.Settings.Encoding;
            // Writes the declaration and root through the caller's writer, which uses its own
            // settings, such as the encoding and indentation.
            doc.WriteContentTo(writer);
        }

        /// <summary>
        /// Creates the ParameterTypes section on first use and returns the same element on later
        /// calls, so items from several dependency rounds end up in one section.
        /// </summary>
        private XmlElement GetParameterTypesRootElement(XmlDocument doc, XmlElement reportMain)
        {
            if (rootParameterTypes == null)
            {
                rootParameterTypes = doc.CreateElement(XML_ELEMENT_PARAMETER_TYPES);
                reportMain.AppendChild(rootParameterTypes);
            }

            return rootParameterTypes;
        }
        private XmlElement GetParametersRootElement(XmlDocument doc, XmlElement reportMain)
        {
            if (rootParameters == null)
            {
                rootParameters = doc.CreateElement(XML_ELEMENT_PARAMETERS);
                reportMain.AppendChild(rootParameters);
            }

            return rootParameters;
        }

        private XmlElement GetReportsRootElement(XmlDocument doc, XmlElement reportMain)
        {
            if (rootReports == null)
            {
                rootReports = doc.CreateElement(XML_ELEMENT_REPORTS);
                reportMain.AppendChild(rootReports);
            }

            return rootReports;
        }

        /// <summary>
        /// Writes one ParameterType element per id, with its nested context parameters. It queues
        /// the report that runs its query, if that report has not been written yet. Each id is
        /// marked completed only after its element is fully built.
        /// </summary>
        private void WriteParameterTypesXML(XmlDocument doc, XmlElement parent, List<Guid> itemIDs)
        {
            XmlElement parameterTypesRoot = GetParameterTypesRootElement(doc, parent);

            foreach (Guid id in itemIDs)
            {
                ReportParameterType parameterType = ReportParameter.GetParameterType(id);

                XmlElement parameterTypeElem = doc.CreateElement(XML_ELEMENT_PARAMETER_TYPE);
                parameterTypesRoot.AppendChild(parameterTypeElem);

                WriteOptionalAttribute(parameterTypeElem, XML_ATT_ID, parameterType.Id);
                WriteOptionalAttribute(parameterTypeElem, XML_ATT_MANDATOR_ID, parameterType.MandatorId);
                WriteOptionalAttribute(parameterTypeElem, XML_ATT_IS_SYSTEM, parameterType.IsSystemParameterType);
                WriteOptionalAttribute(parameterTypeElem, XML_ATT_NAME, parameterType.Name);
                WriteOptionalAttribute(parameterTypeElem, XML_ATT_DATATYPE, parameterType.Type);

                // The query is stored as element text, not as an attribute; CreateTextNode escapes
                // markup characters, and InnerText on import returns the original string.
                if (!string.IsNullOrEmpty(parameterType.Query))
                {
                    XmlElement xmlQuery = doc.CreateElement(XML_ELEMENT_QUERY);
                    parameterTypeElem.AppendChild(xmlQuery);

                    XmlText cdata = doc.CreateTextNode(parameterType.Query);
                    xmlQuery.AppendChild(cdata);
                }

                // ReportId is nullable; without a value the attribute is omitted and no report
                // dependency is queued.
                WriteOptionalAttribute(parameterTypeElem, XML_ATT_REPORT_ID, parameterType.ReportId);
                if (parameterType.ReportId.HasValue)
                {
                    if (!dependentReportsCompleted.Contains(parameterType.ReportId.Value))
                        dependentReports.Add(parameterType.ReportId.Value);
                }

                WriteOptionalAttribute(parameterTypeElem, XML_ATT_DATA_VALUE_FIELD, parameterType.DataValueField);
                WriteOptionalAttribute(parameterTypeElem, XML_ATT_DATA_TEXT_FIELD, parameterType.DataTextField);

                // Parameters here carry only the settings for their use under this type; their
                // standalone definitions come from the Parameters section through the queue.
                if ((parameterType.Parameters != null) && (parameterType.Parameters.Count > 0))
                {
                    AddParameters(doc, parameterTypeElem, parameterType.Parameters);
                }

                dependentParameterTypesCompleted.Add(id);
            }
        }

        /// <summary>
        /// Writes a Parameters child under a type or report element, holding per-use settings:
        /// required, multiselect, context name, default, width, render hint, disable setting. Each
        /// parameter id is queued for full export, so import can create the parameter before
        /// linking it. parameter.Id must have a value, or .Value throws.
        /// </summary>
        private void AddParameters(XmlDocument doc, XmlElement parameterTypeElement, IList<ReportParameter> parameters)
        {
            XmlElement parameterRootElem = doc.CreateElement(XML_ELEMENT_PARAMETERS);
            parameterTypeElement.AppendChild(parameterRootElem);

            // parameters for this parameter type
            foreach (ReportParameter parameter in parameters)
            {
                XmlElement parameterElem = doc.CreateElement(XML_ELEMENT_PARAMETER);
                parameterRootElem.AppendChild(parameterElem);

                WriteOptionalAttribute(parameterElem, XML_ATT_ID, parameter.Id);
                WriteOptionalAttribute(parameterElem, XML_ATT_IS_REQUIRED, parameter.IsRequired);
                WriteOptionalAttribute(parameterElem, XML_ATT_ALLOW_MULTISELECT, parameter.AllowMultiSelect);
                WriteOptionalAttribute(parameterElem, XML_ATT_NAME, parameter.ParameterName);
                WriteOptionalAttribute(parameterElem, XML_ATT_NAME_CONTEXT, parameter.Name);
                WriteOptionalAttribute(parameterElem, XML_ATT_DEFAULT_VALUE, parameter.DefaultValue);
                WriteOptionalAttribute(parameterElem, XML_ATT_WIDTH_PIXELS, parameter.WidthPixels);
                WriteOptionalAttribute(parameterElem, XML_ATT_RENDER_HINT, parameter.RenderHint);
                WriteOptionalAttribute(parameterElem, XML_ATT_DISABLE_PARAMETER, parameter.DisableParameter);

                if (!dependentParametersCompleted.Contains(parameter.Id.Value))
                    dependentParameters.Add(parameter.Id.Value);
            }
        }

        /// <summary>
        /// Writes the standalone definition of each parameter: mandator, system flag, name and
        /// query parameter name. It also records the id of its parameter type and queues that type.
        /// parameter.Type and its Id must both be set.
        /// </summary>
        private void WriteParametersXML(XmlDocument doc, XmlElement parent, List<Guid> itemIDs)
        {
            XmlElement parametersRoot = GetParametersRootElement(doc, parent);

            foreach (Guid id in itemIDs)
            {
                ReportParameter parameter = ReportParameter.GetParameter(id);

                XmlElement parameterElem = doc.CreateElement(XML_ELEMENT_PARAMETER);
                parametersRoot.AppendChild(parameterElem);

                WriteOptionalAttribute(parameterElem, XML_ATT_ID, parameter.Id);
                WriteOptionalAttribute(parameterElem, XML_ATT_MANDATOR_ID, parameter.MandatorId);
                WriteOptionalAttribute(parameterElem, XML_ATT_IS_SYSTEM, parameter.IsSystemParameter);
                WriteOptionalAttribute(parameterElem, XML_ATT_NAME, parameter.Name);
                WriteOptionalAttribute(parameterElem, XML_ATT_PARAMETER_TYPE_ID, parameter.Type.Id);
                WriteOptionalAttribute(parameterElem, XML_ATT_QUERY_PARAMETER_NAME, parameter.QueryParameterName);

                if (!dependentParameterTypesCompleted.Contains(parameter.Type.Id.Value))
                    dependentParameterTypes.Add(parameter.Type.Id.Value);

                dependentParametersCompleted.Add(id);
            }
        }

        /// <summary>
        /// Writes one Report element per id from the DataRow returned by BOReports.SelectReport.
        /// Identity attributes go on the element itself; audit fields go in MetaData and execution
        /// settings in ExecutionDetails. Mandators, nested parameters, roles, result formats and
        /// the command text follow. Report parameters are queued through AddParameters.
        /// </summary>
        private void WriteReportsXML(XmlDocument doc, XmlElement parent, List<Guid> itemIDs)
        {
            XmlElement reportsRoot = GetReportsRootElement(doc, parent);

            foreach (Guid id in itemIDs)
            {
                DataRow reportDetails = BOReports.SelectReport(id);

                XmlElement reportElem = doc.CreateElement(XML_ELEMENT_REPORT);
                reportsRoot.AppendChild(reportElem);

                WriteOptionalAttribute(reportElem, XML_ATT_ID, id);
                WriteOptionalAttribute(reportElem, XML_ATT_CODEKEY, reportDetails[XML_ATT_CODEKEY]);
                WriteOptionalAttribute(reportElem, XML_ATT_CATEGORY_CODEKEY, reportDetails[XML_ATT_CATEGORY_CODEKEY]);
                WriteOptionalAttribute(reportElem, XML_ATT_NAME, reportDetails[XML_ATT_NAME]);
                WriteOptionalAttribute(reportElem, XML_ATT_DESCRIPTION, reportDetails[XML_ATT_DESCRIPTION]);

                // meta data
                XmlElement metaDataElem = doc.CreateElement(XML_ELEMENT_METADATA);
                // Created/modified values are passed through as stored; DateTime columns get the
                // long timestamp format.
                reportElem.AppendChild(metaDataElem);

                WriteOptionalAttribute(metaDataElem, XML_ATT_CREATED_DATE, reportDetails[XML_ATT_CREATED_DATE]);
                WriteOptionalAttribute(metaDataElem, XML_ATT_CREATED_BY, reportDetails[XML_ATT_CREATED_BY]);
                WriteOptionalAttribute(metaDataElem, XML_ATT_CREATED_BY_USER_ID, reportDetails[XML_ATT_CREATED_BY_USER_ID]);
                WriteOptionalAttribute(metaDataElem, XML_ATT_LASTMODIFIED_DATE, reportDetails[XML_ATT_LASTMODIFIED_DATE]);
                WriteOptionalAttribute(metaDataElem, XML_ATT_LASTMODIFIED_BY, reportDetails[XML_ATT_LASTMODIFIED_BY]);
                WriteOptionalAttribute(metaDataElem, XML_ATT_LASTMODIFIED_BY_USER_ID, reportDetails[XML_ATT_LASTMODIFIED_BY_USER_ID]);

                // the rest of data
                XmlElement executionDetailsElem = doc.CreateElement(XML_ELEMENT_EXECUTION_DETAILS);
                reportElem.AppendChild(executionDetailsElem);

                // format_id is cast to the ResultFormat enum, so the attribute holds the enum
                // name, which ParseResultFormat reads back.
                WriteOptionalAttribute(executionDetailsElem, XML_ATT_FORMAT, (BOReports.ResultFormat)reportDetails["format_id"]);

                // A NULL command type is exported as SqlCommandOrQuery, so every exported report
                // carries an explicit command type.
                if (reportDetails.IsNull("commandType_id"))
                    WriteOptionalAttribute(executionDetailsElem, XML_ATT_COMMAND_TYPE, BOReports.CommandType.SqlCommandOrQuery);
                else
                    WriteOptionalAttribute(executionDetailsElem, XML_ATT_COMMAND_TYPE, (BOReports.CommandType)reportDetails["commandType_id"]);

                WriteOptionalAttribute(executionDetailsElem, XML_ATT_EXPORT_HANDLER, reportDetails[XML_ATT_EXPORT_HANDLER]);
                WriteOptionalAttribute(executionDetailsElem, XML_ATT_ADMIN_CONTROL, reportDetails[XML_ATT_ADMIN_CONTROL]);

                // The two flags are normalized differently: a stored 2 gives
                // exportMultipleTablesToSheets False, because it tests == 1, but datesWithTime
                // True, because it tests != 0.
                WriteOptionalAttribute(executionDetailsElem, XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS, Convert.ToInt32(reportDetails[XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS]) == 1);
                WriteOptionalAttribute(executionDetailsElem, XML_ATT_EXPORT_DATES_WITH_TIME, Convert.ToInt32(reportDetails[XML_ATT_EXPORT_DATES_WITH_TIME]) != 0);
                WriteOptionalAttribute(executionDetailsElem, XML_ATT_EXTRA_PARAMS, reportDetails[XML_ATT_EXTRA_PARAMS]);

                // mandators
                XmlElement mandatorsRootElem = doc.CreateElement(XML_ELEMENT_MANDATORS);

                // The mode is written as its enum name; id and name identify the primary mandator.
                // The `as int? == 1` tests give False whenever the column is not a boxed int equal
                // to 1, including DBNull.
                WriteOptionalAttribute(mandatorsRootElem, XML_ATT_MANDATOR_MODE, ((BOReports.MandatorMode)reportDetails[XML_ATT_MANDATOR_MODE]).ToString());
                WriteOptionalAttribute(mandatorsRootElem, XML_ATT_MANDATOR_ID, reportDetails[XML_ATT_MANDATOR_ID]);
                WriteOptionalAttribute(mandatorsRootElem, XML_ATT_MANDATOR_NAME, reportDetails[XML_ATT_MANDATOR_NAME]);
                WriteOptionalAttribute(mandatorsRootElem, XML_ATT_IS_STANDARD, reportDetails[XML_ATT_IS_STANDARD] as int? == 1);
                WriteOptionalAttribute(mandatorsRootElem, XML_ATT_IS_USED_BY_MENU, reportDetails[XML_ATT_IS_USED_BY_MENU] as int? == 1);
                reportElem.AppendChild(mandatorsRootElem);

                // Rows from GetReportMandators become child Mandator elements identified only by
                // name; import reapplies them by name with ApplyMandatorToReport.
                DataTable dtReportMandators = BOReports.GetReportMandators(id);
                foreach (DataRow row in dtReportMandators.Rows)  // additional mandators
                {
                    XmlElement mandatorElem = doc.CreateElement(XML_ELEMENT_MANDATOR);
                    mandatorsRootElem.AppendChild(mandatorElem);

                    WriteOptionalAttribute(mandatorElem, XML_ATT_MANDATOR_NAME, row[XML_ATT_MANDATOR_NAME]);
                }

                // parameters
                IList<ReportParameter> parameters = ReportParameter.GetParameters(id);

                // The Parameters child is omitted when the report has none; import then just
                // clears the report's parameters.
                if (parameters.Count > 0)
                {
                    AddParameters(doc, reportElem, parameters);
                }

                // roles
                XmlElement rolesRootElem = doc.CreateElement(XML_ELEMENT_ROLES);
                // The Roles element is always written, even when empty, so an import of this
                // report always resets its role assignments.
                reportElem.AppendChild(rolesRootElem);

                List<int> roles = BOReports.GetRolesForReport(id);  // need assigned roles
                foreach (int roleId in roles)
                {
                    XmlElement roleElem = doc.CreateElement(XML_ELEMENT_ROLE);
                    rolesRootElem.AppendChild(roleElem);

                    WriteOptionalAttribute(roleElem, XML_ATT_ID, roleId);
                }

                // result formats
                List<ReportResultFormat> resultFormats = BOReports.GetReportFormatList(id);
                // ResultFormats is written only when the list is non-empty; each entry is written
                // through ToString.
                if (resultFormats.Count > 0)
                {
                    XmlElement resultFormatsElem = doc.CreateElement(XML_ELEMENT_RESULT_FORMATS);
                    reportElem.AppendChild(resultFormatsElem);

                    foreach (var format in resultFormats)
                    {
                        XmlElement resultFormatElem = doc.CreateElement(XML_ELEMENT_RESULT_FORMAT);
                        resultFormatsElem.AppendChild(resultFormatElem);

                        WriteOptionalAttribute(resultFormatElem, XML_ATT_FORMAT, format);
                    }
                }

                // Both checks are needed: IsNull guards the string cast, and the empty-string test
                // keeps an empty command from producing an empty element.
                if (!reportDetails.IsNull(XML_ELEMENT_COMMAND) && !string.IsNullOrEmpty((string)reportDetails[XML_ELEMENT_COMMAND]))
                {
                    XmlElement xmlCommand = doc.CreateElement(XML_ELEMENT_COMMAND);
                    reportElem.AppendChild(xmlCommand);

                    XmlText cdata = doc.CreateTextNode(reportDetails[XML_ELEMENT_COMMAND].ToString());
                    xmlCommand.AppendChild(cdata);
                }

                // Marking the report completed here stops a parameter type written later from
                // queuing it again.
                dependentReportsCompleted.Add(id);
            }
        }
        #endregion

        #region import & helpers

        /// <summary>
        /// Count physical deletions during one import pass; ImportFromXml resets them at the start
        /// of each pass, so the log reflects the last pass.
        /// </summary>
        int deletedReportsCounter;
        int deletedParametersCounter;
        int deletedParameterTypesCounter;

        /// <summary>
        /// Loads the whole document and selects the three top-level sections by absolute XPath.
        /// Parameter elements nested under reports or types do not match
        /// /ReportsExport/Parameters/Parameter, so they are only handled as per-use settings. It
        /// then runs up to three full import passes. A later pass can succeed where an earlier one
        /// failed, once the rows it depended on exist. If the third pass still fails, the last
        /// recorded exception is rethrown.
        /// </summary>
        protected override bool ImportFromXml(XmlReader reader, out string logDescription, out BizObjects.EnumAction action)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);

            //Select the nodes for reports, parameters and parameter types.
            //-------------------------------------------------
            //------- REPORTS ---------------------------------
            //-------------------------------------------------
            XmlNodeList reports = doc.SelectNodes(string.Format("/{0}/{1}/{2}", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_REPORTS, XML_ELEMENT_REPORT));

            //-------------------------------------------------
            //------- PARAMETERS -------
            //-------------------------------------------------
            XmlNodeList parameters = doc.SelectNodes(string.Format("/{0}/{1}/{2}", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_PARAMETERS, XML_ELEMENT_PARAMETER));

            //-------------------------------------------------
            //------- PARAMETER TYPES -------
            //-------------------------------------------------
            XmlNodeList parameterTypes = doc.SelectNodes(string.Format("/{0}/{1}/{2}", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_PARAMETER_TYPES, XML_ELEMENT_PARAMETER_TYPE));

            // The imported counts are element counts taken before import, so they include elements
            // that were flagged for deletion or that failed in earlier passes.
            int importedReportsCounter = reports.Count;
            int importedParametersCounter = parameters.Count;
            int importedParameterTypesCounter = parameterTypes.Count;

            bool hasError = true;
            lastException = null;
            // hasError is true on entry, so &= simply takes each pass's result; the loop stops
            // after the first pass with no failures, or after three passes.
            for (int run = 0; run < 3 && hasError; run++)
            {
                deletedReportsCounter = 0;
                deletedParametersCounter = 0;
                deletedParameterTypesCounter = 0;

                hasError &= ImportAllReportStuff(doc, reports, parameters, parameterTypes);
            }

            if (hasError)
                throw lastException;

            // Reached only after an error-free pass; the base class receives this action and the
            // summary text as out parameters.
            action = EnumAction.ActImportReports;
            logDescription = string.Format(
                "{0} reports imported, {1} parameters imported, {2} parameter types imported" + Eoln +
                "{3} reports deleted, {4} parameters deleted, {5} parameter types deleted" + Eoln,
                importedReportsCounter, importedParametersCounter, importedParameterTypesCounter,
                deletedReportsCounter, deletedParametersCounter, deletedParameterTypesCounter);

            return true;
        }

        /// <summary>
        /// Last exception caught by ImportAllReportStuff in any pass; it is thrown only when all
        /// three passes fail.
        /// </summary>
        System.Exception lastException;

        /// <summary>
        /// Imports parameter types, then parameters, then reports, so most references already exist
        /// when needed. Each element has its own try/catch, so one failing element does not stop
        /// the others, and the pass reports true if any element failed. The log keeps every
        /// failure; lastException keeps only the latest.
        /// </summary>
        private bool ImportAllReportStuff(XmlDocument doc, XmlNodeList reports, XmlNodeList parameters, XmlNodeList parameterTypes)
        {
            bool hasError = false;

            //---- Parameter types possible required for later....lets insert them first
            //import parameter types
            log.InfoFormat("Importing {0} parameter types", parameterTypes.Count);
            foreach (XmlElement parameterType in parameterTypes)
            {
                try
                {
                    ImportParameterType(doc, parameterType);
                }
                catch (Exception ex)
                {
                    hasError = true;
                    lastException = ex;
                    log.Error("Exception while importing parameter types", ex);
                }
            }

            //import parameters
            log.InfoFormat("Importing {0} parameters", parameters.Count);
            foreach (XmlElement parameterElem in parameters)
            {
                try
                {
                    ImportParameter(doc, parameterElem);
                }
                catch (Exception ex)
                {
                    hasError = true;
                    lastException = ex;
                    log.Error("Exception while importing parameters", ex);
                }
            }

            //import reports
            log.InfoFormat("Importing {0} reports", reports.Count);
            foreach (XmlElement reportElement in reports)
            {
                try
                {
                    ImportReport(doc, reportElement);
                }
                catch (Exception ex)
                {
                    hasError = true;
                    lastException = ex;
                    log.Error("Exception while importing reports", ex);
                }
            }

            return hasError;
        }

        /// <summary>
        /// A delete attribute equal to "true", in any case, physically deletes the type and returns
        /// before any other attribute is read. Otherwise id, isSystem and datatype are required,
        /// since .Value on a missing attribute throws. The type row is updated, its parameter links
        /// are removed, and the nested Parameter elements are relinked with their per-use settings.
        /// </summary>
        private void ImportParameterType(XmlDocument doc, XmlElement parameterType)
        {
            Guid parameterTypeId = new Guid(parameterType.Attributes[XML_ATT_ID].Value);
            if ((parameterType.Attributes[XML_ATT_DELETE] != null) && (parameterType.Attributes[XML_ATT_DELETE].Value.ToLower().Equals("true")))
            {
                //physically delete this parameter type
                BOReports.DeleteReportParameterTypePhysical(parameterTypeId);
                log.WarnFormat("Deleted report parameter type {0} during import", parameterTypeId);
                deletedParameterTypesCounter++;
                return;
            }

            // A missing mandator_id stays null through validation; an unknown one becomes the
            // current mandator.
            Guid? mandatorId = GetOptionalAttributeGuid(parameterType, XML_ATT_MANDATOR_ID);
            mandatorId = GetValidatedMandatorID(mandatorId);
            bool isSystemParameterType = Convert.ToBoolean(parameterType.Attributes[XML_ATT_IS_SYSTEM].Value);
            string name = GetOptionalAttribute(parameterType, XML_ATT_NAME);

            BOReports.ParameterType type = BOReports.ParseParameterType(parameterType.Attributes[XML_ATT_DATATYPE].Value);
            string query = null;
            XmlNode xmlQuery = parameterType.SelectSingleNode(string.Format("{0}", XML_ELEMENT_QUERY));
            if (xmlQuery != null)
                query = xmlQuery.InnerText;

            Guid? reportId = GetOptionalAttributeGuid(parameterType, XML_ATT_REPORT_ID);

            //ensure dependency if report used to execute this query
            if (reportId.HasValue && BOReports.SelectReport(reportId.Value) == null)
            {
                // Guid formatting in string.Format yields the same lowercase hyphenated form that
                // export wrote, so the id predicate matches; the report must be present in this
                // document's Reports section.
                string reportXpath = string.Format("/{0}/{1}/{2}[@id='{3}']", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_REPORTS, XML_ELEMENT_REPORT, reportId);
                ImportReport(doc, (XmlElement)doc.SelectSingleNode(reportXpath));
            }

            string dataValueField = GetOptionalAttribute(parameterType, XML_ATT_DATA_VALUE_FIELD);
            string dataTextField = GetOptionalAttribute(parameterType, XML_ATT_DATA_TEXT_FIELD);

            log.InfoFormat("  Importing parameter type: {0} ({1}) for mandator: {2}", name, parameterTypeId, mandatorId);

            BOReports.UpdateReportParameterType(parameterTypeId, mandatorId, isSystemParameterType, name, type, query, reportId, dataValueField, dataTextField);

            // if references, remove link to parameter type only, not delete parameters, can be used again!
            BOReports.RemoveParametersFromType(parameterTypeId);
            // Relative path, so only Parameters/Parameter under this type element are selected,
            // not the top-level section.
            XmlNodeList xmlParameters = parameterType.SelectNodes(string.Format("{0}/{1}", XML_ELEMENT_PARAMETERS, XML_ELEMENT_PARAMETER));
            foreach (XmlElement parameter in xmlParameters)
            {
                ImportParameterContextDetails(doc, null, parameterTypeId, parameter);
            }
        }

        /// <summary>
        /// Deletes when flagged, as ImportParameterType does. Otherwise it upserts the parameter
        /// definition and then links it to its type. When the type is not yet in the database, it
        /// is imported first from the ParameterTypes section of the same document. This makes the
        /// type's own nested parameters import in turn.
        /// </summary>
        private void ImportParameter(XmlDocument doc, XmlElement parameter)
        {
            Guid paramId = new Guid(parameter.Attributes[XML_ATT_ID].Value);
            if ((parameter.Attributes[XML_ATT_DELETE] != null) && (parameter.Attributes[XML_ATT_DELETE].Value.ToLower().Equals("true")))
            {
                //physically delete this report parameter
                BOReports.DeleteReportParameterPhysical(paramId);
                log.WarnFormat("Deleted report parameter {0} during import", paramId);
                deletedParametersCounter++;
                return;
            }

            Guid? mandatorId = GetOptionalAttributeGuid(parameter, XML_ATT_MANDATOR_ID);
            mandatorId = GetValidatedMandatorID(mandatorId);

            bool isSystemParameter = Convert.ToBoolean(parameter.Attributes[XML_ATT_IS_SYSTEM].Value);
            string name = GetOptionalAttribute(parameter, XML_ATT_NAME);
            string queryParameterName = GetOptionalAttribute(parameter, XML_ATT_QUERY_PARAMETER_NAME);

            log.InfoFormat("  Importing parameter: {0} ({1}) for mandator: {2}", name, paramId, mandatorId);

            BOReports.UpdateReportParameter(paramId, mandatorId, isSystemParameter, name, queryParameterName);

            //set assignment to parameter type
            Guid paramTypeId = new Guid(parameter.Attributes[XML_ATT_PARAMETER_TYPE_ID].Value);
            // The reportParameterType_id attribute is required; it is parsed before this check, so
            // a missing or malformed value throws and the element counts as failed for this pass.
            if (ReportParameter.GetParameterType(paramTypeId) == null)
            {
                string typeXpath = string.Format("/{0}/{1}/{2}[@id='{3}']", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_PARAMETER_TYPES, XML_ELEMENT_PARAMETER_TYPE, paramTypeId);
                ImportParameterType(doc, (XmlElement)doc.SelectSingleNode(typeXpath));
            }

            BOReports.SetParameterTypeToParameter(paramId, paramTypeId);
        }

        /// <summary>
        /// Applies one nested Parameter element as per-use settings, either under a parameter type
        /// (parameterTypeID set) or under a report (reportID set); if both are null only the
        /// lookups run. If GetParameter throws, the parameter is treated as missing: it is imported
        /// from the top-level Parameters section and fetched again.
        /// </summary>
        private void ImportParameterContextDetails(XmlDocument doc, Guid? reportID, Guid? parameterTypeID, XmlElement parameter)
        {
            Guid paramId = new Guid(parameter.Attributes[XML_ATT_ID].Value);

            ReportParameter param = null;
            //ensure parameter exists
            try
            {
                param = ReportParameter.GetParameter(paramId);
            }
            catch
            {
                string parameterXpath = string.Format("/{0}/{1}/{2}[@id='{3}']", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_PARAMETERS, XML_ELEMENT_PARAMETER, paramId);
                ImportParameter(doc, (XmlElement)doc.SelectSingleNode(parameterXpath));

                param = ReportParameter.GetParameter(paramId);
            }

            // isRequired and renderHint are required attributes; allowMultiSelect falls back to
            // false when it is missing or not a valid boolean.
            bool isRequired = Convert.ToBoolean(parameter.Attributes[XML_ATT_IS_REQUIRED].Value);

            bool allowMultiSelect = false;
            try
            {
                allowMultiSelect = Convert.ToBoolean(parameter.Attributes[XML_ATT_ALLOW_MULTISELECT].Value);
            }
            catch { } // ignore error reading 
            string name = GetOptionalAttribute(parameter, XML_ATT_NAME_CONTEXT);
            string defaultValue = GetOptionalAttribute(parameter, XML_ATT_DEFAULT_VALUE);
            int? widthPixels = GetOptionalAttributeInt(parameter, XML_ATT_WIDTH_PIXELS);
            ReportParameter.RenderHints renderHint = ReportParameter.ParseRenderHints(parameter.Attributes[XML_ATT_RENDER_HINT].Value);

            // The type branch wins when both ids are given. Only this branch applies
            // disableParameter: an absent attribute passes null, while a present one is parsed.
            // The definition fields (mandator, system flag, names) come from the stored parameter,
            // not from this element.
            if (parameterTypeID.HasValue)
            {
                BOReports.AssignParameterToParameterType(parameterTypeID.Value, param, null, isRequired);

                string disableParameterValue = GetOptionalAttribute(parameter, XML_ATT_DISABLE_PARAMETER);
                ReportParameter.DisableParameterSetting? disableParameter = disableParameterValue != null ? ReportParameter.ParseDisableParameterSetting(disableParameterValue) : null;
                BOReports.UpdateReportParameterForParameterType(paramId, param.MandatorId, param.IsSystemParameter, param.ParameterName, param.QueryParameterName, parameterTypeID.Value, isRequired, name, defaultValue, widthPixels, renderHint, disableParameter, allowMultiSelect);
            }
            else if (reportID.HasValue)
            {
                BOReports.AssignParameter(reportID.Value, param, null, isRequired);
                BOReports.UpdateReportParameterForReport(paramId, param.MandatorId, param.IsSystemParameter, param.ParameterName, param.QueryParameterName, reportID.Value, isRequired, name, defaultValue, widthPixels, renderHint, allowMultiSelect);
            }
        }

        /// <summary>
        /// Deletes when flagged; otherwise it resolves the mandator and gathers fields, accepting
        /// attributes in several places of the layout. It then creates or updates the report row
        /// and rebuilds the report's parameter links, roles and additional mandators from the XML.
        /// Existing parameter, role and mandator assignments are removed first, so the XML replaces
        /// them entirely.
        /// </summary>
        private void ImportReport(XmlDocument doc, XmlElement reportElement)
        {
            //basic report details
            Guid reportId = new Guid(reportElement.Attributes[XML_ATT_ID].Value);

            if ((reportElement.Attributes[XML_ATT_DELETE] != null) && (reportElement.Attributes[XML_ATT_DELETE].Value.ToLower().Equals("true")))
            {
                //physically delete this report
                BOReports.DeleteReportPhysical(reportId);
                log.WarnFormat("Deleted report {0} during import", reportId);
                deletedReportsCounter++;
                return;
            }

            //xml elements separated by required attributes for clarity and maintainability, access by Xpath
            XmlElement xMandators = (XmlElement)reportElement.SelectSingleNode(string.Format("{0}", XML_ELEMENT_MANDATORS));
            XmlElement xMetadata = (XmlElement)reportElement.SelectSingleNode(string.Format("{0}", XML_ELEMENT_METADATA));
            XmlElement xExecutiondetails = (XmlElement)reportElement.SelectSingleNode(string.Format("{0}", XML_ELEMENT_EXECUTION_DETAILS));

            string xMandatorName = GetOptionalAttribute(xMandators, XML_ATT_MANDATOR_NAME);
            // An id on the report element itself, if present, overrides the one inside Mandators.
            Guid? mandatorId = GetOptionalAttributeGuid(xMandators, XML_ATT_MANDATOR_ID);
            mandatorId = GetOptionalAttributeGuid(reportElement, XML_ATT_MANDATOR_ID, mandatorId);

            // Whether an id was found is captured before name lookup and fallbacks change
            // mandatorIdToSave, so a report exported without an id still gets ExcludeMandators
            // below.
            bool assignAllMandators = !mandatorId.HasValue;
            Guid mandatorIdToSave = Guid.Empty;
            if (mandatorId.HasValue)
                mandatorIdToSave = mandatorId.Value;

            // A mandator name, when it resolves, takes precedence over the exported id; a failed
            // lookup is ignored and the id is kept.
            if (!string.IsNullOrEmpty(xMandatorName))
            {
                try
                {
                    mandatorIdToSave = BOMandator.MandantId(xMandatorName);
                }
                catch { }
            }
            // When neither id nor name yields a mandator, a fixed mandator name is looked up
            // instead.
            if (mandatorIdToSave.Equals(Guid.Empty))
            {
                mandatorIdToSave = BOMandator.MandantId("WELRODOR");
            }

            // Validation can only swap the id for the current mandator; it returns non-null for a
            // non-null input, so .Value is safe here.
            Guid mandatorIdCheckedForValidity = GetValidatedMandatorID(mandatorIdToSave).Value;
            mandatorIdToSave = mandatorIdCheckedForValidity;

            BOReports.MandatorMode mandatorMode = BOReports.ParseMandatorMode(GetOptionalAttribute(xMandators, XML_ATT_MANDATOR_MODE));

            if (assignAllMandators)
                mandatorMode = BOReports.MandatorMode.ExcludeMandators; // no mandatorid is allowed only with ALL ACCESS (EXCLUDES)

            // Missing flags default to false; present values must be valid booleans or
            // Convert.ToBoolean throws.
            bool isStandard = GetOptionalAttributeBool(xMandators, XML_ATT_IS_STANDARD, false);
            bool isUsedByMenu = GetOptionalAttributeBool(xMandators, XML_ATT_IS_USED_BY_MENU, false);

            string codekey = GetOptionalAttribute(reportElement, XML_ATT_CODEKEY);
            string categoryCodekey = GetOptionalAttribute(reportElement, XML_ATT_CATEGORY_CODEKEY);
            string name = GetOptionalAttribute(reportElement, XML_ATT_NAME);

            // The name attribute must be present, because StartsWith on a null name throws.
            string description = GetOptionalAttribute(reportElement, XML_ATT_DESCRIPTION);

            // backward compatibility with report templates previously named with [S] inside of name
            if (name.StartsWith("[S]"))
            {
                // Replace removes the prefix with its trailing space, so "[S] Sales" becomes
                // "Sales"; a name without that space after the marker keeps the marker.
                isStandard = true;
                name = name.Replace("[S] ", "");
            }
            if (name.StartsWith("[T]"))
            {
                categoryCodekey = "Testing";
                name = name.Replace("[T] ", "");
            }

            // Each value is read from ExecutionDetails, then MetaData, then the report element,
            // and a later location wins when it has the attribute. For example, commandType
            // present only in ExecutionDetails survives both fallbacks; if the report element also
            // has it, that value is used.
            string commandType = GetOptionalAttribute(xExecutiondetails, XML_ATT_COMMAND_TYPE);
            commandType = GetOptionalAttribute(xMetadata, XML_ATT_COMMAND_TYPE, commandType);
            commandType = GetOptionalAttribute(reportElement, XML_ATT_COMMAND_TYPE, commandType);
            BOReports.CommandType commandTypeValue = BOReports.ParseCommandType(commandType);

            string command = null;
            XmlNode xmlCommand = reportElement.SelectSingleNode(string.Format("{0}", XML_ELEMENT_COMMAND));
            if (xmlCommand != null)
                command = xmlCommand.InnerText;
            // A missing or empty command element is normalized to an empty string, never null.
            if (string.IsNullOrEmpty(command))
                command = string.Empty;

            string exportHandler = GetOptionalAttribute(xExecutiondetails, XML_ATT_EXPORT_HANDLER);
            exportHandler = GetOptionalAttribute(xMetadata, XML_ATT_EXPORT_HANDLER, exportHandler);
            exportHandler = GetOptionalAttribute(reportElement, XML_ATT_EXPORT_HANDLER, exportHandler);

            string adminControl = GetOptionalAttribute(xExecutiondetails, XML_ATT_ADMIN_CONTROL);
            adminControl = GetOptionalAttribute(xMetadata, XML_ATT_ADMIN_CONTROL, adminControl);
            adminControl = GetOptionalAttribute(reportElement, XML_ATT_ADMIN_CONTROL, adminControl);


            string extraParams = GetOptionalAttribute(xExecutiondetails, XML_ATT_EXTRA_PARAMS);
            extraParams = GetOptionalAttribute(xMetadata, XML_ATT_EXTRA_PARAMS, extraParams);
            extraParams = GetOptionalAttribute(reportElement, XML_ATT_EXTRA_PARAMS, extraParams);

            bool exportMultipleTablesToSheets = GetOptionalAttributeBool(xExecutiondetails, XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS, false);
            exportMultipleTablesToSheets = GetOptionalAttributeBool(xMetadata, XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS, exportMultipleTablesToSheets);
            exportMultipleTablesToSheets = GetOptionalAttributeBool(reportElement, XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS, exportMultipleTablesToSheets);

            // Unlike the other settings, datesWithTime is read only from ExecutionDetails.
            bool exportDatesWithTime = GetOptionalAttributeBool(xExecutiondetails, XML_ATT_EXPORT_DATES_WITH_TIME, false);

            string format = GetOptionalAttribute(xExecutiondetails, XML_ATT_FORMAT);
            format = GetOptionalAttribute(xMetadata, XML_ATT_FORMAT, format);
            format = GetOptionalAttribute(reportElement, XML_ATT_FORMAT, format);
            BOReports.ResultFormat formatValue = BOReports.ParseResultFormat(format);

            // The report-element fallbacks for the modified fields use the literal names
            // lastmodifiedBy, createdDate and lastmodifiedDate, not the constants export writes.
            string xMembercreatedBy = GetOptionalAttribute(xMetadata, XML_ATT_CREATED_BY);
            xMembercreatedBy = GetOptionalAttribute(reportElement, XML_ATT_CREATED_BY, xMembercreatedBy);
            string xMemberchangedBy = GetOptionalAttribute(xMetadata, XML_ATT_LASTMODIFIED_BY);
            xMemberchangedBy = GetOptionalAttribute(reportElement, "lastmodifiedBy", xMemberchangedBy);

            // Dates are parsed with the long format first, then the short one; a value matching
            // neither throws and fails this report for the pass.
            DateTime? xMembercreatedDate = GetOptionalAttributeDate(xMetadata, XML_ATT_CREATED_DATE, false);
            if (!xMembercreatedDate.HasValue)
                xMembercreatedDate = GetOptionalAttributeDate(reportElement, "createdDate", false);
            DateTime? xMemberchangedDate = GetOptionalAttributeDate(xMetadata, XML_ATT_LASTMODIFIED_DATE, false);
            if (!xMemberchangedDate.HasValue)
                xMemberchangedDate = GetOptionalAttributeDate(reportElement, "lastmodifiedDate", false);


            // Any exception from SelectReport is swallowed, leaving null, which is treated as
            // "report does not exist" and leads to a create.
            DataRow originalReport = null;
            try
            {
                originalReport = BOReports.SelectReport(reportId);
            }
            catch { }

            // nice dirty hack to get the filename for the reports within our format
            if (filename.Contains("\\"))
                filename = filename.Substring(filename.LastIndexOf("\\") + 1);

            //import main report details
            if (originalReport == null)
            {
                // Only new reports are created; the file name passed is the inherited filename
                // with everything up to the last backslash removed.
                log.InfoFormat("  Creating report: {0} ({1}) for mandator: {2}", name, reportId, mandatorIdToSave);

                BOReports.ImportReportCreate(
                    reportId,
                    mandatorIdToSave,
                    mandatorMode,
                    xMandatorName,
                    codekey,
                    name,
                    description,
                    null, //export file binary data is read bv name
                    commandTypeValue,
                    command,
                    exportHandler,
                    adminControl,
                    extraParams,
                    formatValue,
                    exportMultipleTablesToSheets,
                    exportDatesWithTime,
                    _user.UserId,
                    xMembercreatedBy,
                    xMembercreatedDate,
                    categoryCodekey,
                    isUsedByMenu,
                    isStandard,
                    true, // always import active
                    filename
                    );
            }

            // Outcomes: an existing report is always changed; a new report with a modified date is
            // created and then changed in the same call; a new report without one is only created.
            if ((originalReport != null) || xMemberchangedDate.HasValue)
            {
                // only overwrite if the report is either new or there is a change date available within the report
                // if change date not available, always overwrite reports per default
                if (originalReport != null)
                    log.InfoFormat("  Updating existing report: {0} ({1}) for mandator: {2}", name, reportId, mandatorIdToSave);

                BOReports.ImportReportChange(
                    reportId,
                    mandatorIdToSave,
                    mandatorMode,
                    xMandatorName,
                    codekey,
                    name,
                    description,
                    null, //export file binary data is read bv name
                    commandTypeValue,
                    command,
                    exportHandler,
                    adminControl,
                    extraParams,
                    formatValue,
                    exportMultipleTablesToSheets,
                    exportDatesWithTime,
                    _user.UserId,
                    xMemberchangedBy,
                    xMemberchangedDate,
                    categoryCodekey,
                    isUsedByMenu,
                    isStandard,
                    true, // always import active
                    filename
                    );
            }

            // add parameters
            BOReports.RemoveParameters(reportId);
            // All parameter links of the report are removed before the nested elements are
            // reapplied, so parameters absent from the XML are unlinked, though not deleted.
            XmlNodeList xmlParameters = reportElement.SelectNodes(string.Format("{0}/{1}", XML_ELEMENT_PARAMETERS, XML_ELEMENT_PARAMETER));
            foreach (XmlElement parameter in xmlParameters)
            {
                ImportParameterContextDetails(doc, reportId, null, parameter);
            }

            // import result formats
            XmlNodeList xmlFormats = reportElement.SelectNodes(string.Format("{0}/{1}", XML_ELEMENT_RESULT_FORMATS, XML_ELEMENT_RESULT_FORMAT));
            foreach (XmlElement xmlFormat in xmlFormats)
            {
                // obsolete
            }

            // add roles
            //first remove all roles
            BOReports.RemoveReportToRole(reportId, null);
            //readd all required roles
            XmlNodeList xmlRoles = reportElement.SelectNodes(string.Format("{0}/{1}", XML_ELEMENT_ROLES, XML_ELEMENT_ROLE));
            // Each Role element needs an integer id, or .Value on the null result throws.
            foreach (XmlElement xmlRole in xmlRoles)
            {
                BOReports.AssignReportToRole(reportId, GetOptionalAttributeInt(xmlRole, XML_ATT_ID).Value);
            }

            // add mandators
            //first remove all mandators
            BOReports.RemoveMandatorFromReport(reportId, null);
            //readd all required mandators
            XmlNodeList xmlMandators = reportElement.SelectNodes(string.Format("{0}/{1}", XML_ELEMENT_MANDATORS, XML_ELEMENT_MANDATOR));
            // Additional mandators are applied by name only, matching how export writes them.
            foreach (XmlElement xmlMandator in xmlMandators)
            {
                BOReports.ApplyMandatorToReport(reportId, GetOptionalAttribute(xmlMandator, XML_ATT_MANDATOR_NAME));
            }
        }

        /// <summary>
        /// Leaves null untouched. When RewriteMandatorToCurrent is set, any id becomes _mandatorId.
        /// Otherwise an id whose GetMandator lookup throws or returns null is replaced with
        /// _mandatorId. For example, an id from another installation that is unknown here is
        /// rewritten to the importing mandator.
        /// </summary>
        private Guid? GetValidatedMandatorID(Guid? mandatorID)
        {
            //--- if mandator to import doesn't exist, then assign to current client
            if (mandatorID.HasValue)
            {
                if (RewriteMandatorToCurrent)
                {
                    mandatorID = _mandatorId;
                }
                else
                {
                    Mandator mandator = null;
                    try
                    {
                        // check for existing mandatorid (if mandatorid to import is not found, assign it to the current mandator)
                        mandator = BOMandator.GetMandator(mandatorID.Value);
                    }
                    catch
                    {
                    }
                    if (mandator == null)
                    {
                        mandatorID = _mandatorId;
                    }
                }
            }

            return mandatorID;
        }

        #region get optional attribute helpers

        /// <summary>
        /// Falls back to defaultValue only when the attribute is absent; an empty attribute value
        /// is returned as an empty string.
        /// </summary>
        public static string GetOptionalAttribute(XmlElement element, string attributeName, string defaultValue)
        {
            return GetOptionalAttribute(element, attributeName) ?? defaultValue;
        }

        /// <summary>
        /// Tolerates a null element, so callers can pass optional child elements without checking
        /// them first.
        /// </summary>
        public static string GetOptionalAttribute(XmlElement element, string attributeName)
        {
            if (element != null)
            {
                if (element.Attributes[attributeName] != null)
                    return element.Attributes[attributeName].Value;
            }

            return null;
        }

        /// <summary>
        /// Convert.ToBoolean accepts "True"/"False" in any case and throws FormatException on
        /// anything else, including an empty value.
        /// </summary>
        public static bool GetOptionalAttributeBool(XmlElement element, string attributeName, bool defaultValue)
        {
            string valString = GetOptionalAttribute(element, attributeName);
            if (valString != null)
                return Convert.ToBoolean(valString);
            else
                return defaultValue;
        }

        /// <summary>
        /// Absent gives null; a present but non-numeric value makes int.Parse throw rather than
        /// return null.
        /// </summary>
        public static int? GetOptionalAttributeInt(XmlElement element, string attributeName)
        {
            string valString = GetOptionalAttribute(element, attributeName);
            if (valString != null)
                return int.Parse(valString);

            return null;
        }

        /// <summary>
        /// The default is used only when the attribute is absent; a malformed Guid still throws.
        /// </summary>
        public static Guid? GetOptionalAttributeGuid(XmlElement element, string attributeName, Guid? defaultValue)
        {
            Guid? val = GetOptionalAttributeGuid(element, attributeName);

            if (!val.HasValue)
                val = defaultValue;

            return val;
        }

        public static Guid? GetOptionalAttributeGuid(XmlElement element, string attributeName)
        {
            string valString = GetOptionalAttribute(element, attributeName);
            if (valString != null)
                return new Guid(valString);

            return null;
        }

        /// <summary>
        /// The short format is tried only after the long one throws. When onlyDate is true, both
        /// attempts use the same date-only pattern, so the fallback cannot succeed where the first
        /// attempt failed.
        /// </summary>
        public static DateTime? GetOptionalAttributeDate(XmlElement element, string attributeName, bool onlyDate)
        {
            string datestring = GetOptionalAttribute(element, attributeName);
            if (datestring == null)
                return null;

            // Example: a value in yyyy-MM-ddTHH:mm form fails the long pattern because it has no
            // seconds, then parses with the short pattern with seconds set to zero.
            try
            {
                // try to parse long date first
                return DateTime.ParseExact(datestring, onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME_LONG, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                // then short date
                return DateTime.ParseExact(datestring, onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME_SHORT, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        #endregion

        #endregion

    }
}
