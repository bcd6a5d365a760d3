/*
 * Holds one report parameter type definition as ReportParameter's loader fills it from a parameter
 * data row, or as its constructor builds it from a bare BOReports.ParameterType. Besides the
 * stored fields, GetLength, GetDBType and SystemType each switch on Type to give the SQL size, the
 * SqlDbType and the .NET type for values of this kind. All three must be kept in step when a
 * ParameterType member is added, since each falls back to its own default.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Beschreibung für ParameterType.
    /// </summary>
    [Serializable, System.Runtime.InteropServices.ComVisible(true)]
    public class ReportParameterType
    {
        /// <summary>
        /// ReportParameter's loader uses Id.Value as the key in its parameterTypes cache, so a type
        /// read from rows always has an Id, while one built by the ReportParameter constructor
        /// leaves it null.
        /// </summary>
        private Guid? _id;
        public Guid? Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private Guid? _mandatorId;
        public Guid? MandatorId
        {
            get { return _mandatorId; }
            set { _mandatorId = value; }
        }

        private bool _isSystemParameterType = false;
        public bool IsSystemParameterType
        {
            get { return _isSystemParameterType; }
            set { _isSystemParameterType = value; }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Drives all three switches below; the loader sets it with BOReports.ParseParameterType
        /// from the parameterDataType column.
        /// </summary>
        private BOReports.ParameterType _type;
        public BOReports.ParameterType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Read with ToString from the query column, so a database null arrives as an empty string,
        /// not null.
        /// </summary>
        private string _query;
        public string Query
        {
            get { return _query; }
            set { _query = value; }
        }

        /// <summary>
        /// Dependent parameters of this type; the loader fills it recursively only when the row's
        /// parameterCount is above zero, so otherwise it stays null, which
        /// ReportParameter.GetDependencyList checks before use.
        /// </summary>
        private IList<ReportParameter> _parameters;
        public IList<ReportParameter> Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        /// <summary>
        /// Null when the row's report_id column is null.
        /// </summary>
        private Guid? _reportId;
        /// <summary>
        /// If this is a report specific parameter type this is set. Otherwise, null.
        /// </summary>
        public Guid? ReportId
        {
            get { return _reportId; }
            set { _reportId = value; }
        }

        private string _dataValueField;
        /// <summary>
        /// This is the database field returned by a dropdownlist as hiddenvalue onchange
        /// </summary>
        public string DataValueField
        {
            get { return _dataValueField; }
            set { _dataValueField = value; }
        }


        private string _dataTextField;
        /// <summary>
        /// This is the database field that should be used to render a text label after clicking on a dropdownlist
        /// </summary>
        public string DataTextField
        {
            get { return _dataTextField; }
            set { _dataTextField = value; }
        }

        private int _usedByCount = 0;
        /// <summary>
        /// statistical information: how many parmeter definitions do use this parameter type
        /// </summary>
        public int UsedByCount
        {
            get { return _usedByCount; }
            set { _usedByCount = value; }
        }


        /// <summary>
        /// Returns the length in database for the current type.
        /// Attention: this does not return the byte length for unicode chars!
        /// Thus, if the database type is set to NVarChar, the effective 
        /// database maximum length will be the double.
        /// </summary>
        /// <returns>Max. Length</returns>
        public int GetLength()
        {
            // Any value without a case here, DateRange included, falls to the default of 4000,
            // matching the String size; for example Integer gives 8 and Date gives 50.
            switch (_type)
            {
                case BOReports.ParameterType.String:
                    return 4000;

                case BOReports.ParameterType.IntegerDDL:
                case BOReports.ParameterType.Integer:
                    return 8;

                case BOReports.ParameterType.Float:
                    return 32;

                case BOReports.ParameterType.Date:
                    return 50;

                case BOReports.ParameterType.TargetGroup:
                case BOReports.ParameterType.User:
                    return 8;

                case BOReports.ParameterType.GuidDDL:
                case BOReports.ParameterType.Guid:
                case BOReports.ParameterType.EduOffer:
                case BOReports.ParameterType.Theme:
                case BOReports.ParameterType.Training:
                case BOReports.ParameterType.Test:
                case BOReports.ParameterType.Mandator:
                case BOReports.ParameterType.Module:
                case BOReports.ParameterType.OrgUnit:
                case BOReports.ParameterType.OrgUnitTg:
                    return 50;

                default:
                    return 4000;
            }
        }

        public SqlDbType GetDBType()
        {
            // OrgUnitTg is sent as NVarChar rather than UniqueIdentifier, so together with
            // GetLength its parameter is a 50-character string; DateRange shares DateTime with
            // Date, and unlisted values default to NVarChar.
            switch (_type)
            {
                case BOReports.ParameterType.String:
                case BOReports.ParameterType.OrgUnitTg:
                    return SqlDbType.NVarChar;

                case BOReports.ParameterType.IntegerDDL:
                case BOReports.ParameterType.Integer:
                    return SqlDbType.Int;

                case BOReports.ParameterType.Float:
                    return SqlDbType.Float;

                case BOReports.ParameterType.Date:
                    return SqlDbType.DateTime;

                case BOReports.ParameterType.DateRange:
                    return SqlDbType.DateTime;

                case BOReports.ParameterType.TargetGroup:
                case BOReports.ParameterType.User:
                    return SqlDbType.Int;

                case BOReports.ParameterType.GuidDDL:
                case BOReports.ParameterType.Guid:
                case BOReports.ParameterType.Mandator:
                case BOReports.ParameterType.EduOffer:
                case BOReports.ParameterType.Module:
                case BOReports.ParameterType.Theme:
                case BOReports.ParameterType.Test:
                case BOReports.ParameterType.Training:
                case BOReports.ParameterType.OrgUnit:
                    return SqlDbType.UniqueIdentifier;

                default:
                    return SqlDbType.NVarChar;
            }
        }

        /// <summary>
        /// Mirrors the grouping of GetDBType case for case, so a value sent as UniqueIdentifier
        /// comes back as typeof(Guid), Int as typeof(int), and NVarChar, including the default, as
        /// typeof(String).
        /// </summary>
        public Type SystemType
        {
            get
            {
                switch (_type)
                {
                    case BOReports.ParameterType.String:
                    case BOReports.ParameterType.OrgUnitTg:
                        return typeof(String);

                    case BOReports.ParameterType.IntegerDDL:
                    case BOReports.ParameterType.Integer:
                        return typeof(int);

                    case BOReports.ParameterType.Float:
                        return typeof(float);

                    case BOReports.ParameterType.Date:
                        return typeof(DateTime);

                    case BOReports.ParameterType.DateRange:
                        return typeof(DateTime);

                    case BOReports.ParameterType.TargetGroup:
                    case BOReports.ParameterType.User:
                        return typeof(int);

                    case BOReports.ParameterType.GuidDDL:
                    case BOReports.ParameterType.Guid:
                    case BOReports.ParameterType.Mandator:
                    case BOReports.ParameterType.EduOffer:
                    case BOReports.ParameterType.Module:
                    case BOReports.ParameterType.Theme:
                    case BOReports.ParameterType.Test:
                    case BOReports.ParameterType.Training:
                    case BOReports.ParameterType.OrgUnit:
                        return typeof(Guid);

                    default:
                        return typeof(String);
                }
            }
        }
    }
}
