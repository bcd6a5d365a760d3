using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.DataAccess;
using Dapper;
using log4net;
using System.Data;
using System.Data.SqlClient;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
  /// <summary>
  /// Provides methods and properties for showing and managing jobs in the database.
  /// </summary>
  [ComVisible(true)]
  public class BOJobs
  {
    #region Fields

    /// <summary>
    /// These must equal the stored imageName and typeName exactly, as GdvWebService compares them
    /// ordinally.
    /// </summary>
    private const string GDVWEBSERVICE_ASSEMBLY = "Veldabex.Jobs.dll";
    private const string GDVWEBSERVICE_NAMESPACE = "Veldabex.Jobs.JobsLib.ExchangerWebServiceJob";

    #endregion

    #region Enums

    /// <summary>
    /// Possible values for the column <em>jobType</em> in the <em>BOJobs</em> table.
    /// </summary>
    public enum JobType
    {
      DotNetType = 0,
      WindowsExecutable = 1
    }

    /// <summary>
    /// Possible values for the column <em>repeatType</em> in the <em>BOJobs</em> table.
    /// </summary>
    public enum RepeatType
    {
      EveryNSeconds = 0,
      EveryDaySpecificTime = 1,
      EveryMonthSpecificDay = 2
    }

    /// <summary>
    /// Possible values for sorting jobs.
    /// </summary>
    public enum SortOrder
    {
      NameAsc = 0,
      NameDesc,
      EnabledAsc,
      EnabledDesc,
      StateAsc,
      StateDesc,
      LastRunTimeAsc,
      LastRunTimeDesc,
      NextRunTimeAsc,
      NextRunTimeDesc
    }
    #endregion

    #region Methods

    /// <summary>
    /// Adds a new job.
    /// </summary>
    /// <param name="name">Name of the job</param>
    /// <param name="description">Description</param>
    /// <param name="enabled">Is the job enabled?</param>
    /// <param name="jobType">Enum-value that specifies how to run the job</param>
    /// <param name="imageName">Actual file-name of the assembly to load or executable to run</param>
    /// <param name="typeName">Name of the type to load</param>
    /// <param name="parameters">Additional job parameters</param>
    /// <param name="repeatType">Enum-value that specifies how to repeat the job</param>
    /// <param name="repeatSeconds">Repeat the job each N seconds (only if <paramref name="repeatType"/> equals <b>EveryNSeconds</b>)</param>
    /// <param name="repeatTime">Repeat the job at specified time each day (only if <paramref name="repeatType"/> equals <b>EveryDaySpecificTime</b>)</param>
    /// <param name="repeatDayOfMonth">Repeat the job at specified day of month (only if <paramref name="repeatType"/> equals <b>EveryMonthSpecificDay</b>)</param>
    /// <param name="currentUserId">Current user id</param>
    /// <param name="warnTimeSpan">If last run of job is older than specified value the job will be shown with warning.</param>
    /// <param name="errorTimeSpan">If last run of job is older than specified value the job will be shown with error.</param>
    /// <returns>Number of records affected</returns>
    public static int New(string name, string description, bool enabled, JobType jobType, string imageName, string typeName,
                          string parameters, RepeatType repeatType, int? repeatSeconds, TimeSpan? repeatTime, int? repeatDayOfMonth,
                          int currentUserId, int? warnTimeSpan, int? errorTimeSpan)
    {
      var parameterList = new List<SqlParameter>();
      parameterList.Add(new SqlParameter("@name", name));
      parameterList.Add(new SqlParameter("@description", description));
      // The flag travels as a byte, 1 or 0, not as a bool.
      parameterList.Add(new SqlParameter("@enabled", (byte)(enabled ? 1 : 0)));
      parameterList.Add(new SqlParameter("@jobType", (int)jobType));
      parameterList.Add(new SqlParameter("@imageName", imageName));
      parameterList.Add(new SqlParameter("@typeName", typeName));
      parameterList.Add(new SqlParameter("@parameters", parameters));
      parameterList.Add(new SqlParameter("@repeatType", repeatType));
      // Each repeat value is added only when given; an omitted parameter makes the procedure use
      // its declared default, so a repeat parameter without a default fails the call.
      if (repeatSeconds != null) parameterList.Add(new SqlParameter("@repeatSeconds", repeatSeconds));
      if (repeatTime != null) parameterList.Add(new SqlParameter("@repeatTime", repeatTime));
      if (repeatDayOfMonth != null) parameterList.Add(new SqlParameter("@repeatDayOfMonth", repeatDayOfMonth));
      parameterList.Add(new SqlParameter("@current_user_id", currentUserId));
      // A missing warning or error span is sent as 0, so null and 0 cannot be told apart once
      // stored.
      parameterList.Add(new SqlParameter("@warnTimeSpan", warnTimeSpan.HasValue ? warnTimeSpan.Value : 0));
      parameterList.Add(new SqlParameter("@errorTimeSpan", errorTimeSpan.HasValue ? errorTimeSpan.Value : 0));

      var db = new DbAccess();
      try
      {
        return db.Execute("sp_CreateJob", parameterList);
      }
      finally
      {
        if (db != null)
        {
          db.CloseConnection();
        }
      }
    }

    /// <summary>
    /// Updates an existing job.
    /// </summary>
    /// <param name="id">Id of the job to change</param>
    /// <param name="name">Name of the job</param>
    /// <param name="description">Description</param>
    /// <param name="enabled">Is the job enabled?</param>
    /// <param name="jobType">Enum-value that specifies how to run the job</param>
    /// <param name="imageName">Actual file-name of the assembly to load or executable to run</param>
    /// <param name="typeName">Name of the type to load</param>
    /// <param name="parameters">Additional job parameters</param>
    /// <param name="repeatType">Enum-value that specifies how to repeat the job</param>
    /// <param name="repeatSeconds">Repeat the job each N seconds (only if <paramref name="repeatType"/> equals <b>EveryNSeconds</b>)</param>
    /// <param name="repeatTime">Repeat the job at specified time each day (only if <paramref name="repeatType"/> equals <b>EveryDaySpecificTime</b>)</param>
    /// <param name="repeatDayOfMonth">Repeat the job at specified day of month (only if <paramref name="repeatType"/> equals <b>EveryMonthSpecificDay</b>)</param>
    /// <param name="currentUserId">Current user id</param>
    /// <param name="warnTimeSpan">If last run of job is older than specified value the job will be shown with warning.</param>
    /// <param name="errorTimeSpan">If last run of job is older than specified value the job will be shown with error.</param>
    /// <returns>Number of records affected</returns>
    public static int Update(Guid id, string name, string description, bool enabled, JobType jobType, string imageName, string typeName,
                             string parameters, RepeatType repeatType, int? repeatSeconds, TimeSpan? repeatTime, int? repeatDayOfMonth,
                             int currentUserId, int? warnTimeSpan, int? errorTimeSpan)
    {
      var parameterList = new List<SqlParameter>();
      parameterList.Add(new SqlParameter("@id", id));
      parameterList.Add(new SqlParameter("@name", name));
      parameterList.Add(new SqlParameter("@description", description));
      parameterList.Add(new SqlParameter("@enabled", (byte)(enabled ? 1 : 0)));
      parameterList.Add(new SqlParameter("@jobType", (int)jobType));
      parameterList.Add(new SqlParameter("@imageName", imageName));
      parameterList.Add(new SqlParameter("@typeName", typeName));
      parameterList.Add(new SqlParameter("@parameters", parameters));
      parameterList.Add(new SqlParameter("@repeatType", repeatType));
      if (repeatSeconds != null) parameterList.Add(new SqlParameter("@repeatSeconds", repeatSeconds));
      if (repeatTime != null) parameterList.Add(new SqlParameter("@repeatTime", repeatTime));
      if (repeatDayOfMonth != null) parameterList.Add(new SqlParameter("@repeatDayOfMonth", repeatDayOfMonth));
      parameterList.Add(new SqlParameter("@current_user_id", currentUserId));
      parameterList.Add(new SqlParameter("@warnTimeSpan", warnTimeSpan.HasValue ? warnTimeSpan.Value : 0));
      parameterList.Add(new SqlParameter("@errorTimeSpan", errorTimeSpan.HasValue ? errorTimeSpan.Value : 0));

      var db = new DbAccess();
      try
      {
        return db.Execute("sp_ChangeJob", parameterList);
      }
      finally
      {
        if (db != null)
        {
          db.CloseConnection();
        }
      }
    }

    /// <summary>
    /// Physically deletes a job from the database.
    /// </summary>
    /// <param name="id">Id of the record to remove</param>
    /// <returns>True, if the delete succeeded, otherwise false</returns>
    public static bool DeleteJobPhysical(Guid id)
    {
      var parameterList = new List<SqlParameter>();
      parameterList.Add(new SqlParameter("@id", id));

      var db = new DbAccess();
      try
      {
        // Success means Execute returned exactly 0; the value is read as a status here, while New
        // and Update return it as a count.
        return (db.Execute("sp_DeleteJobPhysical", parameterList) == 0);
      }
      finally
      {
        if (db != null)
        {
          db.CloseConnection();
        }
      }
    }

    /// <summary>
    /// Manually signals the automatic jobhost to start the specified job now.
    /// </summary>
    /// <param name="id">Id of the job</param>
    /// <returns>Number of records affected</returns>
    public static int Start(Guid id)
    {
      var parameterList = new List<SqlParameter>();
      parameterList.Add(new SqlParameter("@id", id));

      var db = new DbAccess();
      try
      {
        return db.Execute("sp_StartJob", parameterList);
      }
      finally
      {
        if (db != null)
        {
          db.CloseConnection();
        }
      }
    }

    /// <summary>
    /// Selects the specified job from the database.
    /// </summary>
    /// <param name="id">Id of the job to return</param>
    /// <returns>DataRow containing the selected job, or null if the job was not found</returns>
    public static DataRow Select(Guid id)
    {
      var parameterList = new List<SqlParameter>();
      parameterList.Add(new SqlParameter("@id", id));

      var db = new DbAccess();
      DataSet dataSet = new DataSet();
      try
      {
        // The DataSet created above is replaced through the out argument, and the finally block
        // disposes whichever instance the call left in the variable.
        var result = db.GetDataSetRows(out dataSet, "sp_GetJob", parameterList);
        if (result != 0)
        {
          throw new Exception(string.Format("sp_GetJob returned {0}", result));
        }
        // Returns null when the procedure gives no table or no row. The returned row stays
        // readable after the DataSet is disposed, because disposing does not clear its tables.
        return (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0) ? null : dataSet.Tables[0].Rows[0];
      }
      finally
      {
        if (dataSet != null) dataSet.Dispose();
        if (db != null)
        {
          db.CloseConnection();
        }
      }
    }

    /// <summary>
    /// Selects a list of jobs.
    /// </summary>
    /// <param name="sortOrder">Specifies the sort order.</param>
    /// <param name="cursorPos">The row position of the first record to return, or null to start at the first record.</param>
    /// <param name="maxRecords">The maximum number of records to return, or null to return all. </param>
    /// <param name="maxRecordsInDatabase">Outputs the number of records in the database matching
    /// the query, ie. without limiting the result with the cursorPos or maxRecords arguments.
    /// It may be used to implement paging.</param>
    /// <remarks >Returns a table as specified in <em>sp_GetJobs.sql</em>.</remarks>
    public static DataTable Select(SortOrder sortOrder, int? cursorPos, int? maxRecords, ref int maxRecordsInDatabase)
    {
      // An empty filter is treated the same as null by the overload below.
      return Select(sortOrder, cursorPos, maxRecords, ref maxRecordsInDatabase, string.Empty);
    }

    /// <summary>
    /// Selects a list of jobs.
    /// </summary>
    /// <param name="sortOrder">Specifies the sort order.</param>
    /// <param name="cursorPos">The row position of the first record to return, or null to start at the first record.</param>
    /// <param name="maxRecords">The maximum number of records to return, or null to return all. </param>
    /// <param name="maxRecordsInDatabase">Outputs the number of records in the database matching
    /// the query, ie. without limiting the result with the cursorPos or maxRecords arguments.
    /// It may be used to implement paging.</param>
    /// <param name="filter">Only jobs where the name contains this string will be returned. Case insensitive, uses SQL's match operator <b>LIKE</b>.</param>
    /// <remarks >Returns a table as specified in <em>sp_GetJobs.sql</em>.</remarks>
    public static DataTable Select(SortOrder sortOrder, int? cursorPos, int? maxRecords, ref int maxRecordsInDatabase, string filter)
    {
      var parameterList = new List<SqlParameter>();
      // The caller's current count is sent as the input half of this InputOutput parameter.
      var outputParameter = new SqlParameter("@recordsInDatabase", maxRecordsInDatabase);
      outputParameter.Direction = ParameterDirection.InputOutput;
      // This parameter must stay first in the list, because its output is later read back by index
      // 0.
      parameterList.Add(outputParameter);

      // Null and -1 both mean the parameter is not sent, so the procedure's defaults apply.
      if (cursorPos != null && cursorPos != -1)
      {
        parameterList.Add(new SqlParameter("@cursorPos", cursorPos));
      }

      if (maxRecords != null && maxRecords != -1)
      {
        parameterList.Add(new SqlParameter("@recordsPerPage", maxRecords));
      }

      parameterList.Add(new SqlParameter("@sortOrder", (int)sortOrder));

      // A parameter with no Value is sent as DEFAULT, so an empty or null filter gets the
      // procedure's own default rather than an empty pattern.
      if (string.IsNullOrEmpty(filter))
        parameterList.Add(new SqlParameter("@filter", SqlDbType.NVarChar));
      else
        parameterList.Add(new SqlParameter("@filter", filter));

      var db = new DbAccess();
      DataSet dataSet = new DataSet();
      try
      {
        // Reset before the call, so the count stays 0 when the call throws, when no table comes
        // back, or when the output is DBNull.
        maxRecordsInDatabase = 0;
        var result = db.GetDataSetRows(out dataSet, "sp_GetJobs", parameterList);
        if (result != 0)
        {
          throw new Exception(string.Format("sp_GetJobs returned {0}", result));
        }
        // Returns before the count is read, so a result with no tables always leaves the count at
        // 0.
        if (dataSet.Tables.Count == 0)
        {
          return null;
        }
        if (!DBNull.Value.Equals(parameterList[0].Value))
        {
          maxRecordsInDatabase = Convert.ToInt32(parameterList[0].Value);
        }
        return dataSet.Tables[0];
      }
      finally
      {
        if (dataSet != null) dataSet.Dispose();
        if (db != null)
        {
          db.CloseConnection();
        }
      }
    }

    /// <summary>
    /// Returns the job assigned to the GDV receive service
    /// </summary>
    public static DataRow GdvWebService()
    {
      DataRow result = null;
      int maxRecordsInDatabase = 0;
      // Loads every job in name order and then fetches each one by id. This costs one extra round
      // trip per job until a match is found, and the first match by name wins.
      DataTable dataTable = Select(SortOrder.NameAsc, null, null, ref maxRecordsInDatabase);
      if (dataTable != null && dataTable.Rows.Count > 0)
      {
        foreach (DataRow row in dataTable.Rows)
        {
          // The list rows must carry an "id" column whose text parses as a Guid, or this throws.
          DataRow dataRow = Select(new Guid(row["id"].ToString()));
          // Exact, case-sensitive comparison against both constants; both must match.
          if (dataRow != null && dataRow["imageName"].ToString() == GDVWEBSERVICE_ASSEMBLY && dataRow["typeName"].ToString() == GDVWEBSERVICE_NAMESPACE)
          {
            result = dataRow;
            break;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Column names of the table returned by sp_GetJobLog.
    /// </summary>
    public static class Columns
    {
      public static readonly string JobId = "job_id";
      public static readonly string Started = "started";
      public static readonly string DurationMilliseconds = "durationMilliseconds";
      public static readonly string Finished = "finished";
      public static readonly string ResultCode = "resultCode";
      public static readonly string ResultMessage = "resultMessage";
    }

    /// <summary>
    /// Returns a list of all job log entries for the given <see cref="jobId"/> without paging.
    /// </summary>
    /// <returns>
    /// Datatable with columns <see cref="Columns.JobId"/>, <see cref="Columns.Started"/>, <see cref="Columns.Finished"/>, <see cref="Columns.ResultCode"/>, <see cref="Columns.ResultMessage"/>.
    /// </returns>
    /// <exception cref="DatabaseException"></exception>
    public static DataTable SelectJobLog(Guid jobId)
    {
      int recordsInDatabase;

      // Page 1 with Int32.MaxValue rows returns the whole log in one page. Positions here start at
      // 1, unlike the -1/null convention of the jobs list.
      return SelectJobLog(jobId, out recordsInDatabase, null, null, 1, Int32.MaxValue);
    }

    /// <summary>
    /// Returns a list of all job log entries for the given <see cref="jobId"/>.
    /// </summary>
    /// <returns>
    /// Datatable with columns <see cref="Columns.JobId"/>, <see cref="Columns.Started"/>, <see cref="Columns.Finished"/>, <see cref="Columns.ResultCode"/>, <see cref="Columns.ResultMessage"/>.
    /// </returns>
    /// <exception cref="DatabaseException"></exception>
    public static DataTable SelectJobLog(Guid jobId, out int recordsInDatabase, string globalSearch = null, int? resultCodeFilter = null, int cursorPos = 1, int recordsPerPage = Int32.MaxValue)
    {
      var recordsInDatabaseParameter =
        new SqlParameter("@recordsInDatabase", SqlDbType.Int)
        {
            Direction = ParameterDirection.Output
        };

      var parameterList = new List<SqlParameter>
      {
        new SqlParameter("@jobId", SqlDbType.UniqueIdentifier) {Value = jobId},
        new SqlParameter("@globalSearch", SqlDbType.NVarChar) {Value = DbUtil.WildcardSearch(globalSearch)},
        new SqlParameter("@resultCodeFilter", SqlDbType.Int) {Value = resultCodeFilter},
        new SqlParameter("@cursorPos", SqlDbType.Int) {Value = cursorPos},
        new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = recordsPerPage },
        recordsInDatabaseParameter,
      };

      using (var db = new DbAccess())
      {
        DataSet result;
        var dbResult = db.GetDataSetRows(out result, "sp_GetJobLog", parameterList);

        if (dbResult != 0)
        {
          throw new DatabaseException("sp_GetJobLog", dbResult);
        }

        // The output is read only after the call has completed. The procedure must always set it,
        // as DBNull makes this cast throw.
        recordsInDatabase = (int)recordsInDatabaseParameter.Value;

        return result.Tables.Count == 0 ? null : result.Tables[0];
      }
    }

    /// <summary>
    /// Physically deletes all job log entries for the given <see cref="job_id"/>.
    /// </summary>
    /// <returns><c>true</c>, if the delete succeeded, otherwise <c>false</c>.</returns>
    /// <exception cref="DatabaseException"></exception>
    public static bool DeleteJobLogPhysical(Guid job_id)
    {
      var parameterList = new List<SqlParameter>();
      parameterList.Add(new SqlParameter("@id", job_id));

      var db = new DbAccess();
      try
      {
        return (db.Execute("sp_DeleteJobLogPhysical", parameterList) == 0);
      }
      finally
      {
        if (db != null)
        {
          db.CloseConnection();
        }
      }
    }

    /// <summary>
    /// Get the last run date of the specified job
    /// </summary>
    public static DateTime GetLastJobRun(string jobTypeName)
    {
      // Returned unchanged unless the result is exactly one table with exactly one row.
      var result = DateTime.MinValue;

      var dba = new DbAccess();
      var spParams = new List<SqlParameter> {new SqlParameter("@jobTypeName", jobTypeName)};
      try
      {
        var dataSet = dba.GetDataSetRows("sp_GetLatestJobRun", spParams);

        if (dataSet != null && dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1)
        {
          // Round-trips through text with the current culture. A DBNull value becomes an empty
          // string, and Parse throws on it.
          result = DateTime.Parse(dataSet.Tables[0].Rows[0]["lastRunTime"].ToString());
        }
      }
      finally
      {
        dba.CloseConnection();
      }
      return result;
    }
    /// <summary>
    /// Get the last successful run date of the specified job.
    /// </summary>
    public static DateTime? GetLastSuccessfulJobRun(string jobTypeName, Guid? mandatorId = null, DateTime? runtime = null)
    {
      using (var connection = Database.CreateConnection())
      {
        connection.Open();

        // Null mandatorId and runtime go to the function as SQL NULL. A NULL result comes back as
        // null, not DateTime.MinValue.
        return connection.ExecuteScalar<DateTime?>(
          "SELECT dbo.fn_GetLastSuccessfulDotNetJobRun(@jobTypeName, @mandatorId, @runtime)",
          new {jobTypeName, mandatorId, runtime},
          commandTimeout: Database.CommandTimeout);
      }
    }

    /// <summary>
    /// Returns null unless the procedure yields exactly one table with exactly one row.
    /// </summary>
    public static Guid? GetJobId(string jobTypeName)
    {
      using (var db = new DbAccess())
      {
        var parameterList = new List<SqlParameter>();
        parameterList.Add(new SqlParameter("@jobTypeName", jobTypeName));

        DataSet dataSet = db.GetDataSetRows("sp_GetJobId", parameterList);

        if (dataSet != null && dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1)
        {
          return CommonHelper.GetGuidNullable(dataSet.Tables[0].Rows[0]["id"]);
        }
      }
      return null;
    }

    /// <summary>
    /// Determines whether the specified job has run successfully after the specified date
    /// </summary>
    public static bool WasJobSuccessfullyExecuted(string jobTypeName, DateTime afterDate)
    {
      using (var db = new DbAccess())
      {
        var parameterList = new List<SqlParameter>();
        parameterList.Add(new SqlParameter("@jobTypeName", jobTypeName));
        parameterList.Add(new SqlParameter("@afterDate", afterDate));

        int? result = db.ExecuteNullableResult("fn_WasJobSuccessfullyExecuted", parameterList);
        // Null or non-positive results both mean false; only a value above 0 counts as a
        // successful run.
        return result.HasValue ? result.Value > 0 : false;
      }
    }

    private static readonly ILog log = LogManager.GetLogger(typeof(BOJobs));

    #endregion

    #region Admin Tool Jobs Listview Model

    /// <summary>
    /// The comparer holds no state, so one shared instance serves all callers.
    /// </summary>
    private static readonly IEqualityComparer<JobModel> ViewModelComparerInstance = new JobModelViewComparer();

    /// <summary>
    /// Comparer that compares the displayed values of two job models.
    /// </summary>
    public static IEqualityComparer<JobModel> ViewComparer
    {
      get { return ViewModelComparerInstance; }
    }

    private sealed class JobModelViewComparer : IEqualityComparer<JobModel>
    {
      public bool Equals(JobModel x, JobModel y)
      {
        if (ReferenceEquals(x, y)) return true;
        if (x == null) return false;
        if (y == null) return false;
        // Instances of different runtime types, including subclasses, are never equal.
        if (x.GetType() != y.GetType()) return false;

        // Id takes part in equality but not in the hash below. This stays consistent, since equal
        // models always agree on every hashed field.
        return ValueEquality.AreNullableGuidsEqual(x.Id, y.Id)
               && ValueEquality.AreStringsEqual(x.Name, y.Name)
               && ValueEquality.AreStringsEqual(x.Description, y.Description)
               && x.Enabled == y.Enabled
               && ValueEquality.AreStringsEqual(x.ImageName, y.ImageName)
               && x.RepeatType == y.RepeatType
               && x.JobType == y.JobType
               && ValueEquality.AreStringsEqual(x.TypeName, y.TypeName)
               && ValueEquality.AreStringsEqual(x.Parameters, y.Parameters)
               && ValueEquality.AreNullableIntsEqual(x.RepeatSeconds, y.RepeatSeconds)
               && ValueEquality.AreNullableIntsEqual(x.RepeatDayOfMonth, y.RepeatDayOfMonth)
               && ValueEquality.AreNullableTimeSpansEqual(x.RepeatTime, y.RepeatTime)
               && ValueEquality.AreNullableIntsEqual(x.WarningTimeSpan, y.WarningTimeSpan)
               && ValueEquality.AreNullableIntsEqual(x.ErrorTimeSpan, y.ErrorTimeSpan);
      }

      public int GetHashCode(JobModel obj)
      {
        var values = new object[]
        {
          HashUtilities.HashString(obj.Name),
          HashUtilities.HashString(obj.Description),
          obj.Enabled,
          HashUtilities.HashString(obj.ImageName),
          HashUtilities.HashString(obj.TypeName),
          obj.JobType,
          obj.RepeatType,
          HashUtilities.HashString(obj.Parameters),
          obj.RepeatSeconds.GetValueOrDefault(),
          obj.RepeatDayOfMonth.GetValueOrDefault(),
          obj.RepeatTime.HasValue ? obj.RepeatTime.Value : TimeSpan.MinValue,
          obj.WarningTimeSpan.GetValueOrDefault(),
          obj.ErrorTimeSpan.GetValueOrDefault()
        };
        return HashUtilities.CombineHashCodes(values);
      }
    }

    #endregion Admin Tool Jobs Listview Model
  }
}
