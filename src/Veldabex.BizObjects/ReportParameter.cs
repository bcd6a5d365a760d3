using System;
using System.Data;
using System.Collections.Generic;
using Microsoft.ApplicationBlocks.Data;

using log4net;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Beschreibung für Parameter.
    /// </summary>
    [Serializable, System.Runtime.InteropServices.ComVisible(true)]
    public class ReportParameter
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ReportParameter));

        #region Enums

        /// <summary>
        /// GetParameters casts the stored renderHint integer straight to this enum, so these
        /// numbers are what the database holds. Renumbering changes the meaning of existing rows,
        /// and integers with no member here are kept as they are.
        /// </summary>
        public enum RenderHints
        {
            Undefined = 0,
            DropDownList = 1,
            RadioButtonList = 2,
            TextBoxList = 3,
            VeldabexDateField = 4,
            AJAXDateField = 5
        }

        /// <summary>
        /// Also cast straight from the stored integer. GetDependencyList marks DisableWhenSet as
        /// "(-)" and DisableUntilSet as "(+)"; DontDisable adds no marker.
        /// </summary>
        public enum DisableParameterSetting
        {
            DontDisable = 0,
            DisableWhenSet = -1,
            DisableUntilSet = 1
        }

        #endregion

        #region constructors

        public ReportParameter()
        {
        }

        /// <summary>
        /// typeAsString is turned into a parameter type by BOReports.ParseParameterType before any
        /// property is set.
        /// </summary>
        public ReportParameter(string name, string description, string typeAsString)
            : this(name, description, BOReports.ParseParameterType(typeAsString))
        {
        }

        /// <summary>
        /// name becomes QueryParameterName and must start with "@" or the setter throws;
        /// description becomes Name. The new ReportParameterType carries only the data type, so its
        /// Id, Name and Parameters stay null.
        /// </summary>
        public ReportParameter(string name, string description, BOReports.ParameterType type)
        {
            QueryParameterName = name;
            Name = description;
            ReportParameterType parameterType = new ReportParameterType();
            parameterType.Type = type;
            Type = parameterType;
        }

        #endregion

        #region properties

        private Guid? _id = null;
        /// <summary>
        /// Unique identifier of the report parameter row
        /// The id is basically a combination of the parameter name and the id of the parent report or the parameter type
        /// </summary>
        /// <value></value>
        public Guid? Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private Guid? _mappingId = null;
        /// <summary>
        /// Unique identifier of the mapping that links the parameter to the report or parameter type
        /// </summary>
        /// <value></value>
        public Guid? MappingId
        {
            get { return _mappingId; }
            set { _mappingId = value; }
        }

        private Guid? _mandatorId = null;
        /// <summary>
        /// mandator id to which the parameter belongs to
        /// </summary>
        /// <value></value>
        public Guid? MandatorId
        {
            get { return _mandatorId; }
            set { _mandatorId = value; }
        }

        private bool _isSystemParameter = false;
        /// <summary>
        /// if true the content of the paramter is hard coded in the .net code
        /// </summary>
        /// <value></value>
        public bool IsSystemParameter
        {
            get { return _isSystemParameter; }
            set { _isSystemParameter = value; }
        }



        private ReportParameterType _type;
        /// <summary>
        /// report parameter type (if not set by constructor)
        /// </summary>
        public ReportParameterType Type
        {
            get { return _type; }
            set { _type = value; }
        }


        private bool _allowMultiSelect = false;
        /// <summary>
        /// if true (and the parameter is referenced by a dropdownlist) the end user is allowed to select multiple items
        /// </summary>
        public bool AllowMultiSelect
        {
            get { return _allowMultiSelect; }
            set { _allowMultiSelect = value; }
        }


        private string _name;
        /// <summary>
        /// descriptive name for the parameter
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _parameterName;
        /// <summary>
        /// the parameterName is a string that points to a message in the resource files of the application (English and French)
        /// the parameterName can be used as replacement for an explicit label text if there are some default keywords used
        /// </summary>
        /// <value></value>
        public string ParameterName
        {
            get { return _parameterName; }
            set { _parameterName = value; }
        }

        private string _queryParameterName;
        /// <summary>
        /// technical name of the parameter: how it is named in the send to the query
        /// </summary>
        public string QueryParameterName
        {
            get { return _queryParameterName; }
            // null is accepted. Any other value, the empty string included, must begin with "@".
            // The loader passes DBNull columns through ToString, so a row with no query parameter
            // name is rejected here.
            set
            {
                if (value != null)
                {
                    if (!value.StartsWith("@"))
                    {
                        throw new ArgumentException(string.Format("Parameter _name must start with @! '{0}'", value));
                    }
                }
                _queryParameterName = value;
            }
        }

        public string QueryParameterNameRangeStart
        {
            get
            {
                string queryParam = string.Format("{0}_start", QueryParameterName);
                return queryParam;
            }
        }

        public string QueryParameterNameRangeEnd
        {
            get
            {
                string queryParam = string.Format("{0}_end", QueryParameterName);
                return queryParam;
            }
        }

        private string _defaultValue;
        /// <summary>
        /// optional default value (as string)
        /// </summary>
        public string DefaultValue
        {
            get { return _defaultValue; }
            set { _defaultValue = value; }
        }

        private bool _isRequired = true;
        /// <summary>
        /// is the parameter required or may it remain empty?
        /// </summary>
        public bool IsRequired
        {
            get { return _isRequired; }
            set { _isRequired = value; }
        }

        private bool _isVisible = true;
        /// <summary>
        /// is the parameter visible in the GUI?
        /// </summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set { _isVisible = value; }
        }

        private int _sortOrder;
        /// <summary>
        /// defines, in which order the parameters will be rendered in the GUI
        /// </summary>
        public int SortOrder
        {
            get { return _sortOrder; }
            set { _sortOrder = value; }
        }

        private DisableParameterSetting _disableParameter = DisableParameterSetting.DontDisable;
        /// <summary>
        /// Defines of Parameter has an effect on the availability of the parameter using javascript
        /// </summary>
        public DisableParameterSetting DisableParameter
        {
            get { return _disableParameter; }
            set { _disableParameter = value; }
        }

        private int? _widthPixels;
        /// <summary>
        /// maximum width of the parameter on the GUI. meaning depends on render hint
        /// </summary>
        public int? WidthPixels
        {
            get { return _widthPixels; }
            set { _widthPixels = value; }
        }

        /// <summary>
        /// converts an enum literal into a report parameter enum type instance
        /// </summary>
        /// <param name="renderHintsString"></param>
        /// <returns></returns>
        public static ReportParameter.RenderHints ParseRenderHints(string renderHintsString)
        {
            // Enum.IsDefined with a string matches declared member names only, and
            // case-sensitively. "DropDownList" passes, while "dropdownlist" or "1" are rejected
            // even though Enum.Parse alone would accept the numeric text. A null argument throws
            // from IsDefined.
            if (!Enum.IsDefined(typeof(ReportParameter.RenderHints), renderHintsString))
            {
                throw new ArgumentOutOfRangeException(String.Format("{0} is not a valid RenderHints", renderHintsString));
            }

            return (ReportParameter.RenderHints)Enum.Parse(typeof(ReportParameter.RenderHints), renderHintsString);
        }

        /// <summary>
        /// converts an enum literal into a report parameter enum type instance
        /// </summary>
        /// <param name="disableParameterSettingString"></param>
        /// <returns></returns>
        public static ReportParameter.DisableParameterSetting ParseDisableParameterSetting(string disableParameterSettingString)
        {
            // Same name-only, case-sensitive check: "DisableWhenSet" is accepted, "-1" is not.
            if (!Enum.IsDefined(typeof(ReportParameter.DisableParameterSetting), disableParameterSettingString))
            {
                throw new ArgumentOutOfRangeException(String.Format("{0} is not a valid DisableParameterSetting", disableParameterSettingString));
            }

            return (ReportParameter.DisableParameterSetting)Enum.Parse(typeof(ReportParameter.DisableParameterSetting), disableParameterSettingString);
        }

        private RenderHints _renderHint = RenderHints.Undefined;
        /// <summary>
        /// instruction to the gui generation handler, which html input type is required to graphically represent this parameter
        /// rendering on the gui may change, depeding who the report is being rendered
        /// differences in mobile devices and desktop devices need to be taken into consideration
        /// Rendering also depends on whether there are additional hidden fields that are associated with this parameter to provide more detailed information about the parameter
        /// </summary>
        public RenderHints RenderHint
        {
            get { return _renderHint; }
            set { _renderHint = value; }
        }

        private string _value;
        /// <summary>
        /// actual parameter value as string
        /// </summary>
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        private List<string> _values;
        /// <summary>
        /// in case for multi-value parameters (like multiselect) a list of values can be stored.
        /// </summary>
        public List<string> Values
        {
            get { return _values; }
            set { _values = value; }
        }

        /// <summary>
        /// retuns a list of Guids to be used as actual parameter values if the values were not set explicity
        /// </summary>
        public List<Guid> ValuesGuid
        {
            // A new list is built on every read, so changes to it never reach Values. Null Values
            // gives an empty list. Any entry that is not Guid text makes the whole read throw.
            get
            {
                List<Guid> valuesGuid = new List<Guid>();
                if (_values != null)
                {
                    foreach (string value in _values)
                    {
                        valuesGuid.Add(new Guid(value));
                    }
                }

                return valuesGuid;
            }
        }

        /// <summary>
        /// retuns a list of integers to be used as actual parameter values if the values were not set explicity
        /// </summary>
        public List<int> ValuesInt
        {
            // Built fresh on every read. int.Parse uses the current culture. Text that is not an
            // integer or lies outside the Int32 range throws, and no partial list is returned.
            get
            {
                List<int> valuesInt = new List<int>();
                if (_values != null)
                {
                    foreach (string value in _values)
                    {
                        valuesInt.Add(int.Parse(value));
                    }
                }
                return valuesInt;
            }
        }

        private string _text = string.Empty;
        /// <summary>
        /// an textural description of the actual value (as requried for rendering dropdown lists)
        /// </summary>
        public string Text
        {
            get { return _text; }
            // Keeps Text non-null: null is stored as the empty string.
            set
            {
                if (value != null)
                {
                    _text = value;
                }
                else
                {
                    _text = string.Empty;
                }
            }
        }

        private int _usedByCount = 0;
        /// <summary>
        /// statistical information: how many report definitions does use this parameter
        /// </summary>
        public int UsedByCount
        {
            get { return _usedByCount; }
            set { _usedByCount = value; }
        }
        #endregion


        #region factory methods

        /// <summary>
        /// A non-null "parameters" column is parsed as an inline list. Only when it is null are the
        /// definitions loaded from the database by the row's "id", which must then hold a Guid.
        /// </summary>
        public static IList<ReportParameter> GetParameters(DataRow commandRow)
        {
            if (commandRow.IsNull("parameters"))
            {
                return GetParameters((System.Guid)commandRow["id"]);
            }
            else
            {
                return GetParameters(commandRow["parameters"].ToString());
            }
        }

        /// <summary>
        /// report designer "debug-mode" returns all parameter definitions of this mandator
        /// </summary>
        /// <param name="mandatorId"></param>
        /// <returns></returns>
        public static IList<ReportParameter> GetAllParameters(Guid mandatorId)
        {
            return GetAllParameters(mandatorId, null);
        }

        /// <summary>
        /// reports designer "debug-mode" returns a single parameter (might not be referenced by a report, or something)
        /// </summary>
        /// <param name="mandatorId"></param>
        /// <param name="parameterID"></param>
        /// <returns></returns>
        public static IList<ReportParameter> GetAllParameters(Guid mandatorId, Guid? parameterID)
        {
            // Both maps are new per call and shared by the whole recursive load, so each parameter
            // type is built once and reused by every parameter that points to it.
            Dictionary<Guid, ReportParameter> parameters = new Dictionary<Guid, ReportParameter>();
            Dictionary<Guid, ReportParameterType> parameterTypes = new Dictionary<Guid, ReportParameterType>();

            return GetParameters(null, null, mandatorId, parameterID, parameters, parameterTypes);
        }

        /// <summary>
        /// returns the definition of the requested report parameter
        /// </summary>
        /// <param name="parameterID"></param>
        /// <returns></returns>
        public static ReportParameter GetParameter(Guid parameterID)
        {
            Dictionary<Guid, ReportParameter> parameters = new Dictionary<Guid, ReportParameter>();
            Dictionary<Guid, ReportParameterType> parameterTypes = new Dictionary<Guid, ReportParameterType>();
            try
            {
                // An empty result makes the list indexer throw ArgumentOutOfRangeException. It is
                // logged with the id and thrown again, so callers never get null for an unknown
                // id.
                return GetParameters(null, null, null, parameterID, parameters, parameterTypes)[0];
            }
            catch (ArgumentOutOfRangeException e)
            {
                log.ErrorFormat("Could not retrieve parameter {0}", parameterID);
                throw e;
            }
        }

        public static IList<ReportParameter> GetParameters(Guid reportId)
        {
            return GetParameters(reportId, null);
        }

        public static IList<ReportParameter> GetParameters(Guid reportId, Guid? parameterID)
        {
            Dictionary<Guid, ReportParameter> parameters = new Dictionary<Guid, ReportParameter>();
            Dictionary<Guid, ReportParameterType> parameterTypes = new Dictionary<Guid, ReportParameterType>();

            return GetParameters(reportId, null, null, parameterID, parameters, parameterTypes);
        }

        /// <summary>
        /// returns a parameter definition but in context of a parameter type definition (used from the report designer)
        /// </summary>
        /// <param name="reportParameterTypeId"></param>
        /// <param name="parameterID"></param>
        /// <returns></returns>
        public static IList<ReportParameter> GetParameterInTypeContext(Guid reportParameterTypeId, Guid parameterID)
        {
            Dictionary<Guid, ReportParameter> parameters = new Dictionary<Guid, ReportParameter>();
            Dictionary<Guid, ReportParameterType> parameterTypes = new Dictionary<Guid, ReportParameterType>();

            return GetParameters(null, reportParameterTypeId, null, parameterID, parameters, parameterTypes);
        }

        public static IList<ReportParameter> GetParametersForType(Guid reportParameterTypeId)
        {
            Dictionary<Guid, ReportParameter> parameters = new Dictionary<Guid, ReportParameter>();
            Dictionary<Guid, ReportParameterType> parameterTypes = new Dictionary<Guid, ReportParameterType>();

            return GetParameters(null, reportParameterTypeId, null, null, parameters, parameterTypes);
        }

        /// <summary>
        /// The row returned for the type must carry the columns the parameter loader reads, such as
        /// reportParameterType_id, parameterTypeName and parameterCount.
        /// </summary>
        public static ReportParameterType GetParameterType(Guid reportParameterTypeId)
        {
            DataRow reportParameterType = BOReports.SelectReportParameterType(reportParameterTypeId);
            Dictionary<Guid, ReportParameter> parameters = new Dictionary<Guid, ReportParameter>();
            Dictionary<Guid, ReportParameterType> parameterTypes = new Dictionary<Guid, ReportParameterType>();

            return GetParameterType(reportParameterType, parameters, parameterTypes);
        }

        /// <summary>
        /// Exactly one source is used, in this priority: reportId, then reportParameterTypeId, then
        /// mandatorID, then parameterID alone. Together with one of the first three, parameterID
        /// only narrows the selection.
        /// </summary>
        private static IList<ReportParameter> GetParameters(Guid? reportId, Guid? reportParameterTypeId, Guid? mandatorID, Guid? parameterID, Dictionary<Guid, ReportParameter> parameters, Dictionary<Guid, ReportParameterType> parameterTypes)
        {
            IList<ReportParameter> returnedParameters = new List<ReportParameter>();

            DataTable parameterTable = null;

            if (reportId.HasValue)
            {
                parameterTable = BOReports.SelectReportParameters(reportId.Value, parameterID);
            }
            else if (reportParameterTypeId.HasValue)
            {
                parameterTable = BOReports.SelectReportParameterTypeParameters(reportParameterTypeId.Value, parameterID);
            }
            else if (mandatorID.HasValue)
            {
                parameterTable = BOReports.SelectAllReportParameters(mandatorID.Value, parameterID);
            }
            else if (parameterID.HasValue)
            {
                parameterTable = BOReports.SelectReportParameter(parameterID.Value);
            }
            else
            {
                throw new ArgumentNullException("reportId and reportParameterTypeId and mandatorID cannot all be null!");
            }

            foreach (DataRow reportParameter in parameterTable.Rows)
            {
                ReportParameter parameter = new ReportParameter();
                // Direct casts need a non-null value of exactly that CLR type in the column;
                // otherwise InvalidCastException ends the whole load.
                parameter.Id = (Guid)reportParameter["reportParameter_id"];
                parameter.MappingId = reportParameter.IsNull("mapping_id") ? null : (Guid?)reportParameter["mapping_id"];
                parameter.MandatorId = reportParameter.IsNull("parameterMandator_id") ? null : (Guid?)reportParameter["parameterMandator_id"];
                parameter.IsSystemParameter = Convert.ToBoolean(reportParameter["isSystemParameter"]);
                // ToString turns DBNull into the empty string, so these text properties are never
                // null after loading.
                parameter.Name = reportParameter["name"].ToString();
                parameter.ParameterName = reportParameter["parameterName"].ToString();
                parameter.QueryParameterName = reportParameter["queryParameterName"].ToString();
                parameter.DefaultValue = reportParameter["defaultValue"].ToString();
                parameter.WidthPixels = reportParameter.IsNull("widthPixels") ? null : (int?)reportParameter["widthPixels"];
                parameter.RenderHint = reportParameter.IsNull("renderHint") ? RenderHints.Undefined : (RenderHints)reportParameter["renderHint"];
                // Only the value 1 means required. NULL means optional here, unlike the default of
                // true on a new instance.
                parameter.IsRequired = reportParameter.IsNull("isRequired") ? false : ((int)reportParameter["isRequired"] == 1 ? true : false);
                parameter.SortOrder = reportParameter.IsNull("sortOrder") ? 0 : (int)reportParameter["sortOrder"];
                parameter.UsedByCount = reportParameter.IsNull("usedByCount") ? 0 : (int)reportParameter["usedByCount"];
                // These two columns are optional in the result set. When missing, the instance
                // keeps DontDisable and false; when present, they must hold non-null integers.
                if (reportParameter.Table.Columns.Contains("disableParameter"))
                {
                    parameter.DisableParameter = (DisableParameterSetting)reportParameter["disableParameter"];
                }

                if (reportParameter.Table.Columns.Contains("allowMultiSelect"))
                {
                    parameter.AllowMultiSelect = ((int)reportParameter["allowMultiSelect"] == 1);
                }

                parameters[parameter.Id.Value] = parameter;

                // Type resolution can recurse into this method for the type's own child
                // parameters, using the same two maps.
                ReportParameterType parameterType = GetParameterType(reportParameter, parameters, parameterTypes);
                parameter.Type = parameterType;

                returnedParameters.Add(parameter);
            }

            return returnedParameters;
        }

        private static ReportParameterType GetParameterType(DataRow reportParameter, Dictionary<Guid, ReportParameter> parameters, Dictionary<Guid, ReportParameterType> parameterTypes)
        {
            Guid reportParameterTypeId = (Guid)reportParameter["reportParameterType_id"];
            ReportParameterType type = null;

            // A cache hit returns the instance built earlier in this load, so parameters sharing a
            // type share one object. Equals depends on this, since it compares Type by reference.
            if (!parameterTypes.ContainsKey(reportParameterTypeId))
            {
                type = new ReportParameterType();
                type.Id = reportParameterTypeId;
                type.MandatorId = reportParameter.IsNull("parameterTypeMandator_id") ? null : (Guid?)reportParameter["parameterTypeMandator_id"];
                type.IsSystemParameterType = Convert.ToBoolean(reportParameter["isSystemParameterType"]);
                type.Name = reportParameter["parameterTypeName"].ToString();
                type.Type = BOReports.ParseParameterType(reportParameter["parameterDataType"].ToString());
                type.Query = reportParameter["query"].ToString();
                type.ReportId = reportParameter.IsNull("report_id") ? null : (Guid?)reportParameter["report_id"];
                type.DataValueField = reportParameter["dataValueField"].ToString();
                type.DataTextField = reportParameter["dataTextField"].ToString();
                type.UsedByCount = reportParameter.IsNull("usedByCount") ? 0 : (int)reportParameter["usedByCount"];

                // Must happen before the children are loaded below. A child that refers back to a
                // type still being built then receives the cached, partly filled instance instead
                // of recursing without end.
                parameterTypes[type.Id.Value] = type;

                // parameterCount must be a non-null integer. At zero, Parameters stays null, which
                // GetDependencyList treats as no dependencies.
                if ((int)reportParameter["parameterCount"] > 0)
                {
                    type.Parameters = GetParameters(null, type.Id, null, null, parameters, parameterTypes);
                }
            }
            else
            {
                type = parameterTypes[reportParameterTypeId];
            }

            return type;
        }

        public static IList<ReportParameter> GetParameters(string parameterList)
        {
            IList<ReportParameter> parameters = new List<ReportParameter>();
            ReportParameter parameter = null;

            if (parameterList.Trim().Equals(String.Empty))
            {
                return parameters;
            }

            foreach (string singleTupel in parameterList.Split('|'))
            {
                string[] parameterPair = singleTupel.Trim().Split('~');
                // Text after a second comma in the description is dropped. A tuple without "~" or
                // "," throws IndexOutOfRangeException.
                string[] parameterTypeDescriptionPair = parameterPair[0].Split(',');

                parameter = new ReportParameter(parameterPair[1], parameterTypeDescriptionPair[1], parameterTypeDescriptionPair[0]);
                parameters.Add(parameter);
            }

            return parameters;
        }

        /// <summary>
        /// Values are matched to parameters by exact, case-sensitive query name. Parameters not
        /// named in parameterValues keep a null Value.
        /// </summary>
        public static IList<ReportParameter> SetParameters(DataRow command, string parameterValues)
        {
            IList<ReportParameter> allParameters = GetParameters(command);

            if (allParameters.Count == 0)
            {
                return allParameters;
            }

            // If two definitions share a query name, the later one replaces the earlier in this
            // map, and only it receives the value.
            Dictionary<string, ReportParameter> dictReportParameters = new Dictionary<string, ReportParameter>(allParameters.Count);
            foreach (ReportParameter par in allParameters)
            {
                dictReportParameters[par.QueryParameterName] = par;
            }

            // Example: "@userId~all|@targetGroupId~111111111111|@searchPattern~%|@toDate~01.02.2001|@fromDate~02.02.2001"

            foreach (string parTupel in parameterValues.Split('|'))
            {
                // Every tuple must contain "~", so an empty parameterValues string throws once the
                // command has parameters. A value containing "~" is cut at it, one containing "|"
                // is split into two tuples, and a name repeated later overwrites the earlier
                // value.
                string[] parameterPair = parTupel.Split('~');
                string paramName = parameterPair[0];
                string paramValue = parameterPair[1]; // either actually set by user or default from database (initial setting)

                // Unknown names are logged and skipped rather than failing the call.
                if (!dictReportParameters.ContainsKey(paramName))
                {
                    log.Warn(String.Format("Unsupported parameter: {0} for command {1}, ID: {2}", paramName, command["name"], command["id"]));
                    continue;
                }

                dictReportParameters[paramName].Value = paramValue;
            }

            return allParameters;
        }
        #endregion

        #region Overrides

        /// <summary>
        /// QueryParameterName, Name and Value are compared with null and the empty string treated
        /// as equal. Type is compared by reference, and Id, DefaultValue and Values are ignored. A
        /// parameter made by the constructor therefore never equals a loaded one with the same
        /// names, since each holds its own type instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is ReportParameter))
            {
                return false;
            }

            bool equals = true;

            ReportParameter param = (obj as ReportParameter);

            if (this.QueryParameterName != param.QueryParameterName)
            {
                if (!(string.IsNullOrEmpty(this.QueryParameterName) && string.IsNullOrEmpty(param.QueryParameterName)))
                {
                    equals = false;
                }
            }

            if (this.Name != param.Name)
            {
                if (!(String.IsNullOrEmpty(this.Name) && String.IsNullOrEmpty(param.Name)))
                {
                    equals = false;
                }
            }

            if (this.Type != param.Type)
            {
                equals = false;
            }

            if (this.Value != param.Value)
            {
                if (!(String.IsNullOrEmpty(this.Value) && String.IsNullOrEmpty(param.Value)))
                {
                    equals = false;
                }
            }

            return equals;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public string StringRepresentation
        {
            get
            {
                return ToString();
            }
        }

        public override string ToString()
        {
            string dependencyList = GetDependencyList();

            string result = String.Format("{0} ({1}, {2}) {3}{4}{5}",
                QueryParameterName, Name, Type.Name,
                IsRequired ? "" : "(o)",
                String.IsNullOrEmpty(DefaultValue) ? "" : String.Format("({0})", DefaultValue),
                dependencyList);

            return result;
        }

        /// <summary>
        /// Lists the child parameters of this parameter's Type, not of the parameter itself.
        /// Returns the empty string when there are none, otherwise a leading space and the
        /// bracketed list.
        /// </summary>
        public string GetDependencyList()
        {
            string result = "";

            if (Type.Parameters != null && Type.Parameters.Count > 0)
            {
                List<string> parTupleNames = new List<string>();
                foreach (ReportParameter par in Type.Parameters)
                {
                    // Add indicator whether it's required
                    string parTupleName = par.IsRequired ? "" : "(o)";

                    // Add indicator whether it disables a section or enables a section
                    switch (par.DisableParameter)
                    {
                        case DisableParameterSetting.DisableWhenSet:
                            parTupleName = "(-)";
                            break;
                        case DisableParameterSetting.DisableUntilSet:
                            parTupleName = "(+)";
                            break;
                        default:
                            break;
                    }

                    // Remember the whole thing
                    parTupleNames.Add(par.QueryParameterName + parTupleName);
                }

                result = String.Format(" [{0}]", String.Join(", ", parTupleNames.ToArray()));
            }

            return result;
        }

        #endregion
    }
}
