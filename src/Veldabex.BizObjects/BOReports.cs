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
            Undefined = 0,
            NoResult = 1,
            TableResult = 2,
            KeyValueResult = 3
        }

        /// <summary>the data type of a report parameter, and so the control that asks for it</summary>
        public enum ParameterType
        {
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
            IncludeMandators = 0,
            ExcludeMandators = 1
        }

        /// <summary>how a report's command runs</summary>
        public enum CommandType
        {
            StoredProcedure = 0,
            SqlCommandOrQuery = 1
        }

        public static ParameterType ParseParameterType(string value) => Parse(value, ParameterType.String);

        public static ResultFormat ParseResultFormat(string value) => Parse(value, ResultFormat.Undefined);

        public static MandatorMode ParseMandatorMode(string value) => Parse(value, MandatorMode.IncludeMandators);

        public static CommandType ParseCommandType(string value) => Parse(value, CommandType.StoredProcedure);

        /// <summary>the name or number of the value (any case); the default for an empty value</summary>
        private static T Parse<T>(string value, T defaultValue) where T : struct
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            T result;
            if (!Enum.TryParse(value.Trim(), true, out result) || !Enum.IsDefined(typeof(T), result))
            {
                throw new ArgumentException(string.Format("'{0}' is no {1}", value, typeof(T).Name));
            }
            return result;
        }

        #region select

        /// <returns>the report, null when there is none with the id</returns>
        public static DataRow SelectReport(Guid reportId)
        {
            DataTable table = Select("sp_GetReport", new SqlParameter("@report_id", reportId));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public static DataRow SelectReportParameterType(Guid reportParameterTypeId)
        {
            DataTable table = Select("sp_GetReportParameterType", new SqlParameter("@reportParameterType_id", reportParameterTypeId));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>the parameters of a report (all, or the one of parameterId)</summary>
        public static DataTable SelectReportParameters(Guid reportId, Guid? parameterId)
        {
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
                int retCode = dbAccess.GetDataSetRows(out ds, storedProcedure, new List<SqlParameter>(parameters));
                if (retCode != 0)
                    throw new DatabaseException(storedProcedure, retCode);
                return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion
    }
}
