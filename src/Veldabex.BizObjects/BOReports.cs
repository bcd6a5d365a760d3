/*
 * Reads and writes the report center's reports, parameters, parameter types, roles, mandators and
 * result formats through stored procedures. Every read goes through Select, which returns the
 * first result table or an empty one. Every write goes through Execute, which throws
 * DatabaseException on a nonzero return code. Enum values are sent to the database as their names
 * via ToString and come back through the Parse helpers, which accept a name or number in any case
 * and fall back to a default for empty text. Value turns null arguments into DBNull, so optional
 * parameters reach the procedures as SQL NULL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the reports of the report center: their command, result format, parameters and parameter types</summary>
    [ComVisible(true)]
    public class BOReports
    {
        /// <summary>what a report's command returns</summary>
        public enum ResultFormat
        {
            /// <summary>
            /// Written as its name by ImportReport and read back by ParseResultFormat, so renaming
            /// a member breaks rows already stored. An empty stored value parses to Undefined.
            /// </summary>
            Undefined = 0,
            NoResult = 1,
            TableResult = 2,
            KeyValueResult = 3
        }

        /// <summary>the data type of a report parameter, and so the control that asks for it</summary>
        public enum ParameterType
        {
            /// <summary>
            /// Sent to sp_UpdateReportParameterType as its name, and ParseParameterType maps an
            /// empty value to String, the zero member. Parse also accepts numbers, so the explicit
            /// values must stay fixed as well.
            /// </summary>
            String = 0,
            Integer = 1,
            Float = 2,
            Date = 3,
            DateRange = 4,
            Guid = 5,
            GuidDDL = 6,
            IntegerDDL = 7,
            User = 8,
            Training = 9,
            Theme = 10,
            Test = 11,
            TargetGroup = 12,
            OrgUnit = 13,
            OrgUnitTg = 14,
            Module = 15,
            Mandator = 16,
            EduOffer = 17
        }

        /// <summary>whether the mandators assigned to a report are the ones that may use it, or the ones that may not</summary>
        public enum MandatorMode
        {
            /// <summary>
            /// Written as its name by ImportReport; an empty value parses to IncludeMandators.
            /// </summary>
            IncludeMandators = 0,
            ExcludeMandators = 1
        }

        /// <summary>how a report's command runs</summary>
        public enum CommandType
        {
            /// <summary>
            /// Written as its name by ImportReport; an empty value parses to StoredProcedure.
            /// </summary>
            StoredProcedure = 0,
            SqlCommandOrQuery = 1
        }

        /// <summary>
        /// Each of these four wraps Parse with the member that null or empty text falls back to.
        /// </summary>
        public static ParameterType ParseParameterType(string value) => Parse(value, ParameterType.String);

        public static ResultFormat ParseResultFormat(string value) => Parse(value, ResultFormat.Undefined);

        public static MandatorMode ParseMandatorMode(string value) => Parse(value, MandatorMode.IncludeMandators);

        public static CommandType ParseCommandType(string value) => Parse(value, CommandType.StoredProcedure);

        /// <summary>the name or number of the value (any case); the default for an empty value</summary>
        private static T Parse<T>(string value, T defaultValue) where T : struct
        {
            // Only null and "" take the default. Text made only of spaces is trimmed to empty,
            // fails TryParse and throws.
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            T result;
            // TryParse ignores case and accepts numbers, so "tableresult" and " 2 " both give
            // TableResult. IsDefined then rejects numbers with no member, so "9" for ResultFormat
            // throws. A comma list such as "NoResult, TableResult" parses as 1 | 2 = 3, which is
            // defined, so it returns KeyValueResult.
            if (!Enum.TryParse(value.Trim(), true, out result) || !Enum.IsDefined(typeof(T), result))
            {
                // The message quotes the untrimmed text and the enum type name, for example 'x' is
                // no CommandType.
                throw new ArgumentException(string.Format("'{0}' is no {1}", value, typeof(T).Name));
            }
            return result;
        }

        #region select

        /// <returns>the report, null when there is none with the id</returns>
        public static DataRow SelectReport(Guid reportId)
        {
            // Select never returns null, so the row count check is enough; when several rows come
            // back, the first one is returned.
            DataTable table = Select("sp_GetReport", new SqlParameter("@report_id", reportId));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>
        /// Works the same way for a parameter type: the first row, or null when the table is empty.
        /// </summary>
        public static DataRow SelectReportParameterType(Guid reportParameterTypeId)
        {
            DataTable table = Select("sp_GetReportParameterType", new SqlParameter("@reportParameterType_id", reportParameterTypeId));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>the parameters of a report (all, or the one of parameterId)</summary>
        public static DataTable SelectReportParameters(Guid reportId, Guid? parameterId)
        {
            // Boxing a null Guid? gives null, so the ?? sends DBNull in that case.
            return Select("sp_GetReportParameters", new SqlParameter("@report_id", reportId), new SqlParameter("@reportParameter_id", (object)parameterId ?? DBNull.Value));
        }

        public static DataTable SelectReportParameterTypeParameters(Guid reportParameterTypeId, Guid? parameterId)
        {
            return Select("sp_GetReportParameterTypeParameters", new SqlParameter("@reportParameterType_id", reportParameterTypeId), new SqlParameter("@reportParameter_id", (object)parameterId ?? DBNull.Value));
        }

        /// <summary>the parameters the mandator may use (all, or the one of parameterId)</summary>
        public static DataTable SelectAllReportParameters(Guid mandatorId, Guid? parameterId)
        {
            return Select("sp_GetAllReportParameters", new SqlParameter("@mandator_id", mandatorId), new SqlParameter("@reportParameter_id", (object)parameterId ?? DBNull.Value));
        }

        /// <summary>
        /// Returns the procedure's first table as it is, possibly with no rows.
        /// </summary>
        public static DataTable SelectReportParameter(Guid parameterId)
        {
            return Select("sp_GetReportParameter", new SqlParameter("@reportParameter_id", parameterId));
        }

        private static DataTable Select(string storedProcedure, params SqlParameter[] parameters)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                // The params array is copied into the List that the data layer takes; no arguments
                // give an empty list.
                int retCode = dbAccess.GetDataSetRows(out ds, storedProcedure, new List<SqlParameter>(parameters));
                if (retCode != 0)
                    throw new DatabaseException(storedProcedure, retCode);
                // Only the first result table is returned. A procedure that returns no table
                // yields a new DataTable with no columns and zero rows.
                return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion
            #region import and export

        /// <summary>
        /// Returns the mandators tied to the report as the raw first table.
        /// </summary>
        public static DataTable GetReportMandators(Guid reportId)
        {
            return Select("sp_GetReportMandators", new SqlParameter("@report_id", reportId));
        }

        public static List<int> GetRolesForReport(Guid reportId)
        {
            List<int> roles = new List<int>();
            // Convert.ToInt32 accepts role_id stored as any numeric type, and the roles keep the
            // procedure's row order.
            foreach (DataRow row in Select("sp_GetRolesForReport", new SqlParameter("@report_id", reportId)).Rows)
                roles.Add(Convert.ToInt32(row["role_id"]));
            return roles;
        }

        public static List<ReportResultFormat> GetReportFormatList(Guid reportId)
        {
            List<ReportResultFormat> formats = new List<ReportResultFormat>();
            // Each row becomes a ReportResultFormat built from id, the resultFormat text parsed by
            // ParseResultFormat, and sortOrder. A DBNull resultFormat converts to "" and so to
            // Undefined, while an unknown name throws ArgumentException and no list is returned.
            foreach (DataRow row in Select("sp_GetReportResultFormats", new SqlParameter("@report_id", reportId)).Rows)
                formats.Add(new ReportResultFormat((Guid)row["id"], ParseResultFormat(Convert.ToString(row["resultFormat"])), Convert.ToInt32(row["sortOrder"])));
            return formats;
        }

        /// <summary>
        /// The three Delete...Physical methods differ only in the procedure and the name of the id
        /// parameter.
        /// </summary>
        public static void DeleteReportPhysical(Guid reportId)
        {
            Execute("sp_DeleteReportPhysical", new SqlParameter("@report_id", reportId));
        }

        public static void DeleteReportParameterPhysical(Guid parameterId)
        {
            Execute("sp_DeleteReportParameterPhysical", new SqlParameter("@reportParameter_id", parameterId));
        }

        public static void DeleteReportParameterTypePhysical(Guid reportParameterTypeId)
        {
            Execute("sp_DeleteReportParameterTypePhysical", new SqlParameter("@reportParameterType_id", reportParameterTypeId));
        }

        /// <summary>creates or changes the parameter type</summary>
        public static void UpdateReportParameterType(Guid reportParameterTypeId, Guid? mandatorId, bool isSystem, string name, ParameterType type, string query, Guid? reportId, string dataValueField, string dataTextField)
        {
            // The type is sent as its name. mandatorId, name, query, reportId and the two field
            // names pass through Value, so a null one reaches the procedure as SQL NULL, while the
            // id and isSystem are always set.
            Execute("sp_UpdateReportParameterType", new SqlParameter("@reportParameterType_id", reportParameterTypeId), Value("@mandator_id", mandatorId),
                new SqlParameter("@isSystem", isSystem), Value("@name", name), new SqlParameter("@type", type.ToString()), Value("@query", query),
                Value("@report_id", reportId), Value("@dataValueField", dataValueField), Value("@dataTextField", dataTextField));
        }

        public static void RemoveParametersFromType(Guid reportParameterTypeId)
        {
            Execute("sp_RemoveReportParametersFromType", new SqlParameter("@reportParameterType_id", reportParameterTypeId));
        }

        /// <summary>creates or changes the parameter</summary>
        public static void UpdateReportParameter(Guid parameterId, Guid? mandatorId, bool isSystem, string name, string queryParameterName)
        {
            // Follows the same pattern without a type: the id and isSystem are always set, and the
            // rest may be null through Value.
            Execute("sp_UpdateReportParameter", new SqlParameter("@reportParameter_id", parameterId), Value("@mandator_id", mandatorId),
                new SqlParameter("@isSystem", isSystem), Value("@name", name), Value("@queryParameterName", queryParameterName));
        }

        /// <summary>
        /// Binds one parameter to one type, and both ids are required.
        /// </summary>
        public static void SetParameterTypeToParameter(Guid parameterId, Guid reportParameterTypeId)
        {
            Execute("sp_SetReportParameterType", new SqlParameter("@reportParameter_id", parameterId), new SqlParameter("@reportParameterType_id", reportParameterTypeId));
        }

        /// <summary>
        /// Only parameter.Id is taken from the ReportParameter, and a null sortOrder is sent as SQL
        /// NULL.
        /// </summary>
        public static void AssignParameterToParameterType(Guid reportParameterTypeId, ReportParameter parameter, int? sortOrder, bool isRequired)
        {
            Execute("sp_AssignReportParameterToType", new SqlParameter("@reportParameterType_id", reportParameterTypeId), new SqlParameter("@reportParameter_id", parameter.Id),
                Value("@sortOrder", sortOrder), new SqlParameter("@isRequired", isRequired));
        }

        /// <summary>
        /// This is the report-level counterpart of AssignParameterToParameterType, with the same
        /// arguments apart from the report id.
        /// </summary>
        public static void AssignParameter(Guid reportId, ReportParameter parameter, int? sortOrder, bool isRequired)
        {
            Execute("sp_AssignReportParameter", new SqlParameter("@report_id", reportId), new SqlParameter("@reportParameter_id", parameter.Id),
                Value("@sortOrder", sortOrder), new SqlParameter("@isRequired", isRequired));
        }

        public static void UpdateReportParameterForParameterType(Guid parameterId, Guid? mandatorId, bool isSystem, string parameterName, string queryParameterName, Guid reportParameterTypeId,
            bool isRequired, string name, string defaultValue, int? widthPixels, ReportParameter.RenderHints renderHint, ReportParameter.DisableParameterSetting? disableParameter, bool allowMultiSelect)
        {
            // renderHint is sent as its name. disableParameter is sent as its name when it has a
            // value and as SQL NULL through Value when it does not.
            Execute("sp_UpdateReportParameterForType", new SqlParameter("@reportParameter_id", parameterId), Value("@mandator_id", mandatorId), new SqlParameter("@isSystem", isSystem),
                Value("@parameterName", parameterName), Value("@queryParameterName", queryParameterName), new SqlParameter("@reportParameterType_id", reportParameterTypeId),
                new SqlParameter("@isRequired", isRequired), Value("@name", name), Value("@defaultValue", defaultValue), Value("@widthPixels", widthPixels),
                new SqlParameter("@renderHint", renderHint.ToString()), Value("@disableParameter", disableParameter.HasValue ? disableParameter.ToString() : null), new SqlParameter("@allowMultiSelect", allowMultiSelect));
        }

        /// <summary>
        /// Like UpdateReportParameterForParameterType, but bound to a report instead of a type and
        /// without disableParameter.
        /// </summary>
        public static void UpdateReportParameterForReport(Guid parameterId, Guid? mandatorId, bool isSystem, string parameterName, string queryParameterName, Guid reportId,
            bool isRequired, string name, string defaultValue, int? widthPixels, ReportParameter.RenderHints renderHint, bool allowMultiSelect)
        {
            Execute("sp_UpdateReportParameterForReport", new SqlParameter("@reportParameter_id", parameterId), Value("@mandator_id", mandatorId), new SqlParameter("@isSystem", isSystem),
                Value("@parameterName", parameterName), Value("@queryParameterName", queryParameterName), new SqlParameter("@report_id", reportId),
                new SqlParameter("@isRequired", isRequired), Value("@name", name), Value("@defaultValue", defaultValue), Value("@widthPixels", widthPixels),
                new SqlParameter("@renderHint", renderHint.ToString()), new SqlParameter("@allowMultiSelect", allowMultiSelect));
        }

        public static void ImportReportCreate(Guid reportId, Guid mandatorId, MandatorMode mandatorMode, string mandatorName, string codekey, string name, string description, byte[] exportFile,
            CommandType commandType, string command, string exportHandler, string adminControl, string extraParams, ResultFormat resultFormat, bool exportMultipleTablesToSheets,
            bool exportDatesWithTime, int userId, string createdBy, DateTime? createdDate, string categoryCodekey, bool isUsedByMenu, bool isStandard, bool isActive, string fileName)
        {
            // Create and change share ImportReport. They differ only in the procedure and in
            // whether createdBy/createdDate or changedBy/changedDate arrive as @memberBy and
            // @memberDate.
            ImportReport("sp_ImportReportCreate", reportId, mandatorId, mandatorMode, mandatorName, codekey, name, description, exportFile, commandType, command, exportHandler, adminControl, extraParams,
                resultFormat, exportMultipleTablesToSheets, exportDatesWithTime, userId, createdBy, createdDate, categoryCodekey, isUsedByMenu, isStandard, isActive, fileName);
        }

        public static void ImportReportChange(Guid reportId, Guid mandatorId, MandatorMode mandatorMode, string mandatorName, string codekey, string name, string description, byte[] exportFile,
            CommandType commandType, string command, string exportHandler, string adminControl, string extraParams, ResultFormat resultFormat, bool exportMultipleTablesToSheets,
            bool exportDatesWithTime, int userId, string changedBy, DateTime? changedDate, string categoryCodekey, bool isUsedByMenu, bool isStandard, bool isActive, string fileName)
        {
            ImportReport("sp_ImportReportChange", reportId, mandatorId, mandatorMode, mandatorName, codekey, name, description, exportFile, commandType, command, exportHandler, adminControl, extraParams,
                resultFormat, exportMultipleTablesToSheets, exportDatesWithTime, userId, changedBy, changedDate, categoryCodekey, isUsedByMenu, isStandard, isActive, fileName);
        }

        private static void ImportReport(string storedProcedure, Guid reportId, Guid mandatorId, MandatorMode mandatorMode, string mandatorName, string codekey, string name, string description, byte[] exportFile,
            CommandType commandType, string command, string exportHandler, string adminControl, string extraParams, ResultFormat resultFormat, bool exportMultipleTablesToSheets,
            bool exportDatesWithTime, int userId, string memberBy, DateTime? memberDate, string categoryCodekey, bool isUsedByMenu, bool isStandard, bool isActive, string fileName)
        {
            // mandatorMode, commandType and resultFormat are sent as names, and the flags and ids
            // are always set. Every string, the exportFile bytes and the date go through Value, so
            // a null one is sent as SQL NULL.
            Execute(storedProcedure, new SqlParameter("@report_id", reportId), new SqlParameter("@mandator_id", mandatorId), new SqlParameter("@mandatorMode", mandatorMode.ToString()),
                Value("@mandatorName", mandatorName), Value("@codekey", codekey), Value("@name", name), Value("@description", description), Value("@exportFile", exportFile),
                new SqlParameter("@commandType", commandType.ToString()), Value("@command", command), Value("@exportHandler", exportHandler), Value("@adminControl", adminControl),
                Value("@extraParams", extraParams), new SqlParameter("@resultFormat", resultFormat.ToString()), new SqlParameter("@exportMultipleTablesToSheets", exportMultipleTablesToSheets),
                new SqlParameter("@exportDatesWithTime", exportDatesWithTime), new SqlParameter("@user_id", userId), Value("@memberBy", memberBy), Value("@memberDate", memberDate),
                Value("@categoryCodekey", categoryCodekey), new SqlParameter("@isUsedByMenu", isUsedByMenu), new SqlParameter("@isStandard", isStandard),
                new SqlParameter("@isActive", isActive), Value("@filename", fileName));
        }

        /// <summary>removes all parameters of the report</summary>
        public static void RemoveParameters(Guid reportId)
        {
            Execute("sp_RemoveReportParameters", new SqlParameter("@report_id", reportId));
        }

        /// <summary>removes the report from the role, or from all roles when roleId is null</summary>
        public static void RemoveReportToRole(Guid reportId, int? roleId)
        {
            Execute("sp_RemoveReportToRole", new SqlParameter("@report_id", reportId), Value("@role_id", roleId));
        }

        /// <summary>
        /// Unlike RemoveReportToRole, this method requires a role id.
        /// </summary>
        public static void AssignReportToRole(Guid reportId, int roleId)
        {
            Execute("sp_AssignReportToRole", new SqlParameter("@report_id", reportId), new SqlParameter("@role_id", roleId));
        }

        /// <summary>removes the report from the mandator, or from all mandators when mandatorId is null</summary>
        public static void RemoveMandatorFromReport(Guid reportId, Guid? mandatorId)
        {
            Execute("sp_RemoveMandatorFromReport", new SqlParameter("@report_id", reportId), Value("@mandator_id", mandatorId));
        }

        public static void ApplyMandatorToReport(Guid reportId, string mandatorName)
        {
            // The mandator is given by name, not by id, and a null name is sent as SQL NULL.
            Execute("sp_ApplyMandatorToReport", new SqlParameter("@report_id", reportId), Value("@mandatorName", mandatorName));
        }

        private static SqlParameter Value(string name, object value)
        {
            // A boxed empty Nullable is null here too, so Guid?, int? and DateTime? arguments
            // without a value become DBNull.Value as well.
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Shared by every write: the params array is copied into a new List for DbAccess.Execute.
        /// </summary>
        private static void Execute(string storedProcedure, params SqlParameter[] parameters)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // Only the return code is checked. Any value other than 0 throws DatabaseException
                // naming the procedure, and the finally block closes the connection on both paths.
                int retCode = dbAccess.Execute(storedProcedure, new List<SqlParameter>(parameters));
                if (retCode != 0)
                    throw new DatabaseException(storedProcedure, retCode);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion
    }
}
