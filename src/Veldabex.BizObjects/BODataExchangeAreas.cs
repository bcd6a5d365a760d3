/*
 * Provides the data-access operations for data exchange areas. Almost every method follows one
 * pattern: it builds a SqlParameter list, creates a DbAccess, runs one named stored procedure and
 * closes the connection in a finally block. Creating or updating an area runs a procedure and then
 * saves a matching Item record through BOItems.SaveItem, so the area and its item are written in
 * that order. Target-group assignment, file listing and search, historizing, dashboard postings
 * and subscriber queries use the same pattern, while file upload, update and delete are handed to
 * BOFiles. Paged queries report the total row count through a ref argument that is read from an
 * output parameter. Notification mailing builds HTML links to the desktop page and sends one mail
 * per subscriber row through a mail factory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
  /// <summary>
  /// The class is sealed and keeps no instance state. Every operation is static and opens and
  /// closes its own DbAccess, so calls do not share a connection or a transaction.
  /// </summary>
  [ComVisible(true)]
  public sealed class BODataExchangeAreas
  {
    /// <summary>
    /// Shared logger, whose category comes from the BOForums type. Only New and Update write to it,
    /// and only to log exceptions they catch, at Info level.
    /// </summary>
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOForums));

    #region Major CRUD

    /// <summary>
    /// Creates a Data Exchange Area and returns it's id
    /// </summary>
    /// <param name="mandator_id"></param>
    /// <param name="parent_id">Pass Guid.Empty if this area is a root area; else pass the id of the parent area</param>
    /// <param name="title"></param>
    /// <param name="titleForLearners">The title seen by learners; pass null if not needed</param>
    /// <param name="enableLearnerUpload">Set true to enable learners to upload files to this area</param>
    /// <param name="currentUserId"></param>
    /// <returns>Guid.Empty on failure; the area's id on success</returns>
    public static Guid New(Guid mandator_id, Guid parent_id, string title, int language_id,
      string titleForLearners, bool enableLearnerUpload, BODependencies.DependencyTypeId dependencyType_id, int? currentUserId, string tag = null, bool isLinkGenerated = false )
    {
      // The mandator, upload flag and dependency type are always sent. The parent and the user are
      // added only when present, so the procedure can tell a missing value apart from a supplied
      // one.
      List<SqlParameter> procParamList = new List<SqlParameter>()
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value=mandator_id},
        new SqlParameter("@enableLearnerUpload", SqlDbType.Bit){Value = enableLearnerUpload},
        new SqlParameter("@dependencyType_id", SqlDbType.Int){Value=(int)dependencyType_id}
      };

      // Guid.Empty marks a root area. In that case @parent_id is left out of the list entirely
      // instead of being sent as an empty Guid.
      if (!parent_id.Equals(Guid.Empty))
      {
        procParamList.Add(new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier) { Value = parent_id });
      }

      //add current user id if it's non-null
      if (currentUserId != null)
      {
        // currentUserId is sent only when it has a value. A null user means the procedure receives
        // no @current_user_id at all.
        procParamList.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
      }

      //add an output parameter
      var p = new SqlParameter("@area_id_out", SqlDbType.UniqueIdentifier)
      {
        Direction = ParameterDirection.Output
      };

      // The output parameter must be in the list before Execute runs, so that the procedure can
      // write the new area id into p.Value.
      procParamList.Add(p);
      // One DbAccess per call. The finally block below closes it on every path, including the
      // early return of the new id.
      DbAccess db = new DbAccess();

      try
      {
        // A return code of 0 means success. Any other code skips the item save and falls through
        // to return Guid.Empty without throwing.
        int ret = db.Execute("sp_CreateDataExchangeArea", procParamList);

        if (0 == ret)
        {
          // p.Value is read only after a successful call, and the cast to Guid assumes the
          // procedure assigned the output on success.
          Guid areaId = (Guid)p.Value;
          // The area is mirrored as an Item with ItemTypeId 5 and fixed defaults of zero, null or
          // 1. Only the title, learner title, language, tag and link flag come from the arguments.
          Item item = new Item
          {
            Id = areaId,
            ItemTypeId = 5,
            IsExternal = 0,
            LearningTypeId = null,
            LearningContent = null,
            CertificateId = null,
            IsAvailableForLearners = 1,
            IsVisibleInEducationCard = 1,
            Title = title,
            LanguageId = language_id,
            TitleForLearners = titleForLearners,
            Tag = tag,
            Description = null,
            EducationTime = 0,
            CanRescore = 0,
            CanRescoreAfterExpiration = 0,
            Override2ndAlertSpanWeeks = 0,
            OverrideAlertSpanMonths = 0,
            OverrideInitialMonths = 0,
            OverrideSpanMonths = 0,
            RequalificationPeriodType = 0,
            RequalificationSpanMonths = 0,
            IsInfoLinkGenerated = isLinkGenerated
          };

          // SaveItem runs after the area row has been created. If it throws, the catch logs the
          // error and the method returns Guid.Empty, even though the procedure has already run.
          BOItems.SaveItem(currentUserId, mandator_id, areaId, item, null, null);

          return areaId;
        }
      }
      catch (Exception ex)
      {
        // Any exception from the procedure or the item save is swallowed here. Callers learn of a
        // failure only through the Guid.Empty return.
        log.Info(ex.Message + " " + ex.StackTrace);
      }
      finally
      {
        db.CloseConnection();
      }

      // Reached when the procedure returns a non-zero code or when an exception was caught.
      return Guid.Empty;
    }

    /// <summary>
    /// Updates the details of an existing Data Exchange Area.
    /// </summary>
    /// <param name="mandator_id"></param>
    /// <param name="area_id"></param>
    /// <param name="parent_id"></param>
    /// <param name="title"></param>
    /// <param name="titleForLearners">The title seen by learners. Pass null if not needed.</param>
    /// <param name="enableUploadForLearner">True if learners are allowed to upload files.</param>
    /// <param name="currentUserId"></param>
    /// <returns></returns>
    public static bool Update(Guid area_id, Guid? parent_id, string title, int language_id, string titleForLearners,
      bool enableUploadForLearner, Guid mandator_id, int? currentUserId, string tag = null, bool isLinkGenerated = false)
    {
      // An empty area id returns false before any database work is done.
      if (area_id.Equals(Guid.Empty)) return false;
      // An area that names itself as parent is rejected before the try block, so this exception
      // reaches the caller instead of being logged and turned into false.
      if (parent_id != null && parent_id.Equals(area_id))
      {
        throw new Exception("Illegal function call. An Area cannot be its own parent");
      }

      // No @mandator_id is sent to the update procedure. The mandator is used only for the item
      // save below.
      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@area_id", SqlDbType.UniqueIdentifier){Value=area_id},
        new SqlParameter("@enableLearnerUpload", SqlDbType.Bit){Value=enableUploadForLearner}
      };

      // A null parent and Guid.Empty are treated alike: in both cases @parent_id is left out of
      // the list.
      if (parent_id != null && !parent_id.Equals(Guid.Empty))
      {
        procParamList.Add(new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier) { Value = parent_id });
      }

      //add current user id if it's non-null
      if (currentUserId != null)
      {
        procParamList.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
      }

      DbAccess db = new DbAccess();
      try
      {
        // The value returned by Execute is not examined. The item save follows unless Execute
        // throws.
        db.Execute("sp_ChangeDataExchangeArea", procParamList);

        //update item as well
        Item item = new Item
        {
          Id = area_id,
          ItemTypeId = 5,
          IsExternal = 0,
          LearningTypeId = null,
          LearningContent = null,
          IsAvailableForLearners = 1,
          IsVisibleInEducationCard = 1,
          LanguageId = language_id,
          Title = title,
          TitleForLearners = titleForLearners,
          Tag = tag,
          Description = null,
          EducationTime = 0,
          CanRescore = 0,
          CanRescoreAfterExpiration = 0,
          Override2ndAlertSpanWeeks = 0,
          OverrideAlertSpanMonths = 0,
          OverrideInitialMonths = 0,
          OverrideSpanMonths = 0,
          RequalificationPeriodType = 0,
          RequalificationSpanMonths = 0,
          IsLinkGenerated = isLinkGenerated
        };

        // SaveItem is keyed by the area id, so the mirrored Item picks up the new title, learner
        // title, language, tag and link flag along with the same fixed defaults used in New.
        BOItems.SaveItem(currentUserId, mandator_id, area_id, item, null, null);

        // true means that both the procedure and the item save completed without an exception.
        return true;
      }
      catch (Exception ex)
      {
        // Exceptions from either step are logged and turn into a false return after the connection
        // is closed.
        log.Info(ex.Message + " " + ex.StackTrace);
      }
      finally
      {
        db.CloseConnection();
      }

      return false;
    }

    /// <summary>
    /// Returns the first row of the procedure's first table, or null when that table has no rows. A
    /// non-zero result code throws DatabaseException.
    /// </summary>
    public static DataRow Select(Guid area_id)
    {
      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@area_id", SqlDbType.UniqueIdentifier){Value=area_id}
      };

      DbAccess db = new DbAccess();
      try
      {
        int result = db.GetDataSetRows(out var ds, "sp_GetDataExchangeArea", procParamList);
        if (0 != result)
          throw new DatabaseException("Error reading messages ", "sp_GetDataExchangeArea", result);

        // If the procedure returns several rows, only the first one is returned and the rest are
        // ignored.
        return ds.Tables[0].Rows != null && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
      }
      finally
      {
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Returns all Data Exchange Areas for a specific mandator.
    /// </summary>
    /// <param name="mandator_id">The mandator id</param>
    /// <param name="search_filter">Search filter on attribute name. Pass string.Empty to skip this.</param>
    /// <param name="search_text"></param>
    /// <param name="sortOrder"></param>
    /// <param name="cursorPos"></param>
    /// <param name="recordsPerPage">Pass -1 to ignore cursorPos and recordsPerPage parameters.</param>
    /// <param name="maxRecordsInDatabase"></param>
    /// <param name="currentUser"></param>
    public static DataTable SelectAll(Guid mandator_id, AppUser currentUser, string search_filter, string search_text,
      DataExchangeSortSpec sortOrder, int cursorPos, int? recordsPerPage, ref int maxRecordsInDatabase, BODependencies.DependencyTypeId dependencyType_id, string globalSearch = null, int? targetGroupId = null)

    {
      // Paged, filtered listing of the areas in a mandator. The total number of matching rows is
      // returned through maxRecordsInDatabase.
      DbAccess db = new DbAccess();

      // A user holding FcnIsAuthorizedForAllTGs gets @tgm_user_id with no value, which is not
      // supplied to the procedure; any other user is limited by their own UserId. Both search
      // strings pass through DbUtil.WildcardSearch, and a null targetGroupId likewise leaves that
      // parameter unsupplied.
      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value = mandator_id},
        (currentUser.HasFunction(Function.FcnIsAuthorizedForAllTGs)) ? new SqlParameter("@tgm_user_id", SqlDbType.Int) : new SqlParameter("@tgm_user_id", currentUser.UserId),
        new SqlParameter("@search_filter", SqlDbType.NVarChar, 64){Value=search_filter},
        new SqlParameter("@search_text", SqlDbType.NVarChar, 255){Value=DbUtil.WildcardSearch(search_text, true, true, true)},
        new SqlParameter("@dependencyType_id", SqlDbType.Int){Value=(int)dependencyType_id},
        new SqlParameter("@sortOrder", SqlDbType.Int){Value=(int)sortOrder},
        new SqlParameter("@cursorPos", SqlDbType.Int){Value=cursorPos},
        new SqlParameter("@globalSearch", SqlDbType.NVarChar, 255){Value=DbUtil.WildcardSearch(globalSearch, true, true, true)},
        new SqlParameter("@targetGroupId", SqlDbType.Int){Value=targetGroupId}
      };

      // A page size of null or -1 leaves out @recordsPerPage, which disables paging as described
      // in the summary. For example, recordsPerPage 20 adds the parameter with value 20.
      if (recordsPerPage != null && recordsPerPage != -1)
      {
        procParamList.Add(new SqlParameter("@recordsPerPage", SqlDbType.Int)
        {
          Value = recordsPerPage
        });
      }

      var p = new SqlParameter("@recordsInDatabase", SqlDbType.Int)
      {
        Direction = ParameterDirection.Output
      };

      // The output parameter for the total count is added last. It is read after the call to fill
      // the ref argument.
      procParamList.Add(p);
      DataSet ds = null;

      try
      {
        // This overload returns the DataSet directly and, unlike Select, has no result code to
        // check.
        ds = db.GetDataSetRows("sp_GetDataExchangeAreasEx", procParamList);

        // The total is read from the output parameter before the first table is returned. Callers
        // therefore get a count even when the page is empty.
        maxRecordsInDatabase = Convert.ToInt32(p.Value);

        if (ds != null && ds.Tables.Count > 0) return ds.Tables[0];
      }
      finally
      {
        ds?.Dispose();
        db.CloseConnection();
      }

      // Returned only when no DataSet or no table came back.
      return null;
    }

    /// <summary>
    /// Returns an array containing all Target Groups associated with a data exchange area.
    /// </summary>
    /// <param name="mandator_id">The mandator id</param>
    /// <param name="area_id">The area id</param>
    /// <param name="assigned_only">True to fetch only assigned target groups.</param>
    /// <param name="removeDuplicates"></param>
    /// <param name="user_id"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    /// <exception cref="DatabaseException"></exception>
    public static DataTable SelectTargetGroups(Guid mandator_id, Guid area_id, bool assigned_only, bool removeDuplicates,
      int user_id, AppUser user)
    {
      // Lists the target groups linked to an area. The groups can be limited to assigned ones and,
      // on request, reduced to one row per TargetGroupID.
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value = mandator_id},
        new SqlParameter("@area_id", SqlDbType.UniqueIdentifier){Value=area_id}
      };

      // The assigned-only flag is sent as the string "1" or "0" in an NVarChar(1) parameter, not
      // as a bit.
      procParamList.Add(new SqlParameter("@assigned_only", SqlDbType.NVarChar, 1){Value=assigned_only ? "1" : "0"});
      procParamList.Add(new SqlParameter("@user_id", SqlDbType.Int){Value=user_id});
      // A null user is treated like a user authorized for all target groups: @tgm_user_id is added
      // without a value, so the groups are not filtered by the user.
      procParamList.Add(
        (user == null || user.HasFunction(Function.FcnIsAuthorizedForAllTGs)) ? 
          new SqlParameter("@tgm_user_id", SqlDbType.Int) :
          new SqlParameter("@tgm_user_id", SqlDbType.Int) {Value = user.UserId});

      try
      {
        int result = db.GetDataSetRows(out var ds, "sp_GetDataExchangeAreasTargetGroups", procParamList);

        if (0 != result)
          throw new DatabaseException("Error reading messages ", "sp_GetDataExchangeAreasTargetGroups", result);

        // Deduplication copies only the schema, then imports a row only when the table being built
        // has no row with that TargetGroupID yet. For example, group ids 3, 5, 3 become 3, 5,
        // keeping the first occurrence and the original order.
        if (removeDuplicates && ds.Tables.Count > 0)
        {
          DataTable table = ds.Tables[0].Clone();

          foreach (DataRow row in ds.Tables[0].Rows)
          {
            if (table.Select("TargetGroupID='" + row["TargetGroupID"] + "'").Length == 0)
            {
                table.ImportRow(row);
            }
          }

          return table;
        }

        // Without deduplication the procedure's first table is returned as it is, or null when the
        // procedure returns no table.
        return ds.Tables.Count > 0 ? ds.Tables[0] : null;
      }
      finally
      {
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Returns all exchange to which this user has access to (due to target groups)
    /// </summary>
    /// <param name="mandator_id"></param>
    /// <param name="user_id"></param>
    /// <param name="removeDuplicates"> </param>
    /// <returns></returns>
    public static DataTable SelectAll(Guid mandator_id, int user_id, bool removeDuplicates)
    {
      // Lists the areas a user can reach through target groups. The same area can come back once
      // for each matching group.
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value = mandator_id},
        new SqlParameter("@user_id", SqlDbType.Int){Value=user_id}
      };

      try
      {
        int result = db.GetDataSetRows(out var ds, "sp_GetDataExchangeAreas", procParamList);

        if (0 != result)
          throw new DatabaseException("Error reading messages ", "sp_GetDataExchangeAreas", result);

        // Without deduplication the first table is returned directly. Its rows may repeat an area
        // id.
        if (!removeDuplicates) return ds.Tables[0];

        // Rows are copied into a clone with the same schema, keeping the first row seen for each
        // id.
        DataTable dt = ds.Tables[0].Clone();
        List<string> idsAdded = new List<string>();
        foreach (DataRow row in ds.Tables[0].Rows)
        {
          string id = row["id"].ToString();
          // Ids are compared as strings. For example, rows with ids A, B, A produce a table with
          // A, B, and the later A row is dropped along with any different column values it holds.
          if (idsAdded.Contains(id)) continue;

          idsAdded.Add(id);
          dt.ImportRow(row);
        }

        return dt;
      }
      finally
      {
        db.CloseConnection();
      }
    }
    #endregion

    #region Target Groups
    /// <summary>
    /// Applies a Data Exchange Area to the target group so that the target group members
    /// can see and upload files in this Area.
    /// </summary>
    /// <param name="area_id"></param>
    /// <param name="target_group_id"></param>
    public static void ApplyToTargetGroup(Guid area_id, int target_group_id)
    {
      // Links one area to one target group. Exceptions from the procedure reach the caller after
      // the connection is closed.
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@area_id", SqlDbType.UniqueIdentifier){Value=area_id},
        new SqlParameter("@target_group_id", SqlDbType.Int){Value=target_group_id}
      };

      try
      {
        db.Execute("sp_ApplyDataExchangeAreaToTargetGroup", procParamList);
      }
      finally
      {
        db.CloseConnection();
      }
    }

    public static void ApplyToTargetGroup(Guid area_id, List<int> target_groups)
    {
      // A null or empty list does nothing and makes no database call.
      if (target_groups == null || target_groups.Count < 1) return;

      // Each group is applied in its own call with its own connection. If one call throws, the
      // groups applied before it stay applied and the rest are not attempted.
      foreach (int tg in target_groups)
      {
        ApplyToTargetGroup(area_id, tg);
      }
    }

    /// <summary>
    /// Removes a Data Exchange Area from being visible/editable for the members of a target group.
    /// </summary>
    /// <param name="area_id">The id of the Data Exchange Area</param>
    /// <param name="target_group_id">The id of the target group</param>
    public static void RemoveFromTargetGroup(Guid area_id, int target_group_id)
    {
      // Removes the link between one area and one target group. As with applying, exceptions
      // propagate after the connection is closed.
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@area_id", SqlDbType.UniqueIdentifier){Value=area_id},
        new SqlParameter("@target_group_id", SqlDbType.Int){Value=target_group_id}
      };

      try
      {
        db.Execute("sp_RemoveDataExchangeAreaFromTargetGroup", procParamList);
      }
      finally
      {
        db.CloseConnection();
      }
    }

    public static void RemoveFromTargetGroup(Guid area_id, List<int> target_groups)
    {
      // A null or empty list is a no-op.
      if (target_groups == null || target_groups.Count < 1) return;

      // Groups are removed one call at a time, so a failure partway through leaves the earlier
      // removals in place.
      foreach (int tg in target_groups)
      {
        RemoveFromTargetGroup(area_id, tg);
      }
    }
    #endregion

    #region File handling

    public enum FilesSortOrderType
    {
      /// <summary>
      /// Order by Created Date ascending
      /// </summary>
      CreatedDate_ASC = 0,

      /// <summary>
      /// Order by Created Date descending
      /// </summary>
      CreatedDate_DESC
    };

    /// <summary>
    /// Returns all non-historized files in a data exchange area.
    /// </summary>
    /// <param name="area_id">The exchange area id.</param>
    /// <param name="cursor_position"></param>
    /// <param name="page_size">The requested number of files on this one page. Pass null to disable paging.</param>
    /// <param name="maxRecordsInDatabase"></param>
    /// <param name="order_expression"></param>
    /// <returns>A filled data table or null on failure.</returns>
    public static DataTable GetFiles(Guid area_id, int cursor_position, int? page_size, ref int maxRecordsInDatabase,
      string order_expression)
    {
      // Lists one page of an area's files. The total count is returned through
      // maxRecordsInDatabase.
      DbAccess db = new DbAccess();
      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@area_id", SqlDbType.UniqueIdentifier){Value=area_id},
        new SqlParameter("@cursorPos", SqlDbType.Int){Value=cursor_position},
        (page_size == null || page_size == -1) ?
          new SqlParameter("@recordsPerPage", SqlDbType.Int) : new SqlParameter("@recordsPerPage", SqlDbType.Int){Value=page_size},
        new SqlParameter("@sortOrder", SqlDbType.VarChar, 256){Value=order_expression},
      };

      //final output parameters
      var p = new SqlParameter("@recordsInDatabase", SqlDbType.Int)
      {
        Direction = ParameterDirection.Output
      };
      procParamList.Add(p);

      //return attributes
      try
      {
        // The procedure's result code is not checked. The count is parsed from the output
        // parameter's text form.
        db.GetDataSetRows(out var ds, "sp_GetFilesForArea", procParamList);
        maxRecordsInDatabase = int.Parse(p.Value.ToString());

        return ds.Tables.Count > 0 ? ds.Tables[0] : null;
      }
      finally
      {
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Hands the work to BOFiles.GetFilesForMandator, passing null for its last two arguments.
    /// </summary>
    public static DataTable GetFilesForMandator(Guid mandatorId, int cursor_position, int? page_size,
      ref int maxRecordsInDatabase, string order_expression)
    {
      return BOFiles.GetFilesForMandator(mandatorId, cursor_position, page_size, ref maxRecordsInDatabase, null, null);
    }

    /// <summary>
    /// Lists one page of files the user can see across the mandator's areas. Historized files are
    /// included only when fetch_historized is true.
    /// </summary>
    public static DataTable GetFilesForUser(Guid mandator_id, int user_id, int? page_size, int cursor_position,
      ref int maxRecordsInDatabase, FilesSortOrderType sortType, bool fetch_historized)
    {
      DataSet ds = null;
      DbAccess db = new DbAccess();
      List<SqlParameter> procParamList = new List<SqlParameter>()
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value=mandator_id},
        new SqlParameter("@user_id", SqlDbType.Int){Value=user_id},
        (page_size == null || page_size == -1) ?
          new SqlParameter("@recordsPerPage", SqlDbType.Int) : new SqlParameter("@recordsPerPage", SqlDbType.Int){Value=page_size},
        new SqlParameter("@cursorPos", SqlDbType.Int){Value=cursor_position},
        new SqlParameter("@sortOrder", SqlDbType.Int){Value=(int)sortType},
        new SqlParameter("@fetch_historized", SqlDbType.Int){Value = ((fetch_historized == false) ? 0 : 1)}

      };

      //final output parameters
      var p = new SqlParameter("@recordsInDatabase", SqlDbType.Int)
      {
        Direction = ParameterDirection.Output
      };
      procParamList.Add(p);

      //return attributes

      try
      {
        int ret = db.GetDataSetRows(out ds, "sp_GetDataExchangeAreasFilesForUser", procParamList);
        // A non-zero result code throws DatabaseException. The finally block still disposes the
        // DataSet and closes the connection.
        if (0 != ret)
          throw new DatabaseException("sp_GetDataExchangeAreasFilesForUser", ret);

        // The total comes from the output parameter and is set only after a successful call.
        maxRecordsInDatabase = int.Parse(p.Value.ToString());

        return ds.Tables.Count > 0 ? ds.Tables[0] : null;
      }
      finally
      {
        ds?.Dispose();
        db.CloseConnection();
      }
    }


    /// <summary>
    /// Count-only version of GetFilesForUser. It runs a separate procedure without paging or
    /// sorting and only fills maxRecordsInDatabase; the returned DataSet is disposed unused.
    /// </summary>
    public static void GetFilesForUserCount(Guid mandator_id, int user_id,
    ref int maxRecordsInDatabase, bool fetch_historized)
    {
      DataSet ds = null;
      DbAccess db = new DbAccess();
      List<SqlParameter> procParamList = new List<SqlParameter>()
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value=mandator_id},
        new SqlParameter("@user_id", SqlDbType.Int){Value=user_id},
        new SqlParameter("@fetch_historized", SqlDbType.Int){Value = ((fetch_historized == false) ? 0 : 1)}
      };

      //final output parameters
      var p = new SqlParameter("@recordsInDatabase", SqlDbType.Int)
      {
        Direction = ParameterDirection.Output
      };
      procParamList.Add(p);

      //return attributes

      try
      {
        int ret = db.GetDataSetRows(out ds, "sp_GetDataExchangeAreasFilesForUserCount", procParamList);
        if (0 != ret)
          throw new DatabaseException("sp_GetDataExchangeAreasFilesForUserCount", ret);

        // The count is parsed from the output parameter's text form after the result code has been
        // checked.
        maxRecordsInDatabase = int.Parse(p.Value.ToString());
      }
      finally
      {
        ds?.Dispose();
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Uploads a file into an area by passing area_id as the parent to BOFiles.UploadNewFile, with
    /// file class DataExchangeDocument, and returns the id BOFiles gives back.
    /// </summary>
    public static Guid UploadNewFile(Guid mandator_id, Guid area_id, string filename, string name, string description, string mimetype, byte[] filedata, string links, int creator_user_id)
    {
      //THIS IS A WORKAROUND as the web service is called with filename = null; then the data is lost
      if (filename == null)
      {
        // When filename is null, mimetype and filedata are also replaced with empty values. Any
        // content the caller supplied is therefore not passed on.
        filename = string.Empty;
        mimetype = string.Empty;
        filedata = new byte[] { };
      }

      return BOFiles.UploadNewFile(mandator_id, area_id, filename, name, description, mimetype, BOFiles.FileClasses.DataExchangeDocument, filedata, links, creator_user_id);
    }

    /// <summary>
    /// Replaces the content and metadata of an existing file through BOFiles and then extends its
    /// history. area_id is not part of the BOFiles call.
    /// </summary>
    public static void UpdateExistingFile(Guid mandator_id, Guid area_id, Guid file_id, string file_name, string document_title, string document_description, string mime_type, byte[] file_data, string links, int user_id)
    {
      //THIS IS A WORKAROUND as the web service is called with filename = null; then the data is lost
      if (file_name == null)
      {
        // As in UploadNewFile, a null file name also empties mime_type and file_data before they
        // are passed on.
        file_name = string.Empty;
        mime_type = string.Empty;
        file_data = new byte[] { };
      }

      BOFiles.UpdateExistingFile(mandator_id, file_id, file_name, document_title, document_description, mime_type, BOFiles.FileClasses.DataExchangeDocument, file_data, links, user_id);

      // The history renewal runs only after BOFiles.UpdateExistingFile returns. If the update
      // throws, the history end date stays unchanged.
      RenewDocumentHistory(file_id);
    }

    public static void DeleteFile(Guid file_id)
    {
      // The file is removed through BOFiles.DeleteFilePhysical. Nothing area-specific is done
      // here.
      BOFiles.DeleteFilePhysical(file_id);
    }

    /// <summary>
    /// Full-text search over data exchange files. An empty area id searches all areas of the
    /// mandator that the user can see.
    /// </summary>
    public static DataTable SearchFile(Guid area_id, Guid mandator_id, int user_id, string search_string, int cursor_pos, int? page_size, ref int maxRecordsInDatabase, string order_expression)
    {
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value=mandator_id},
        new SqlParameter("@user_id", SqlDbType.Int){Value=user_id},
        new SqlParameter("@search_string", SqlDbType.NVarChar, 512){Value=search_string},
        new SqlParameter("@cursorPos", SqlDbType.Int){Value=cursor_pos},
        (page_size == null || page_size == -1) ?
          new SqlParameter("@recordsPerPage", SqlDbType.Int) : new SqlParameter("@recordsPerPage", SqlDbType.Int){Value=page_size}
      };

      // @area_id is added only for a real area, so the procedure sees it as not supplied when the
      // search spans all areas.
      if(area_id != Guid.Empty)
      {
        procParamList.Add(new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) { Value = area_id });
      }

      //final output parameters
      var p = new SqlParameter("@recordsInDatabase", SqlDbType.Int)
      {
        Direction = ParameterDirection.Output
      };
      procParamList.Add(p);
      try
      {
        int ret = db.GetDataSetRows(out var do_return, "sp_SearchDataExchangeFile", procParamList);
        if (0 != ret)
          throw new DatabaseException("Error reading messages ", "sp_SearchDataExchangeFile", ret);

        // The total is parsed with CommonHelper.GetInt, using 0 as the fallback value.
        maxRecordsInDatabase = CommonHelper.GetInt(p.Value.ToString(), 0);

        // Only an exactly empty string skips re-sorting. In that case the procedure's row order is
        // kept.
        if (order_expression == "")
          return do_return.Tables[0];

        //sort the rows by the order expression
        DataRow[] rows = do_return.Tables[0].Select("", order_expression);
        // The sort happens in memory over the rows already returned. With paging on, it reorders
        // only the current page and not the whole result set.
        DataTable sorted_table = do_return.Tables[0].Clone();
        foreach(DataRow r in rows)
          sorted_table.ImportRow(r);

        return sorted_table;
      }
      finally
      {
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Convenience overload that searches every area by passing Guid.Empty. Its int page size
    /// becomes the nullable argument, so -1 still disables paging.
    /// </summary>
    public static DataTable SearchFile(Guid mandator_id, int user_id, string search_string, int cursor_pos, int page_size, ref int max_records, string order_expression)
    {
      return SearchFile(Guid.Empty, mandator_id, user_id, search_string, cursor_pos, page_size, ref max_records, order_expression);
    }


    /// <summary>
    /// Marks a data exchange file as historized for a specific user. This causes the file to be not listed by GetFiles() any more.
    /// </summary>
    /// <param name="user_id"></param>
    /// <param name="file_id"></param>
    public static void HistorizeFile(int user_id, Guid file_id)
    {
      // Records per user that a file is historized. Other users' listings are not affected by this
      // call.
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@user_id", SqlDbType.Int){Value=user_id},
        new SqlParameter("@file_id", SqlDbType.UniqueIdentifier){Value=file_id}
      };

      try
      {
        db.Execute("sp_HistorizeDataExchangeFile", procParamList);
      }
      finally
      {
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Asks the database whether the file is historized for this user. The answer is carried in the
    /// procedure's return value.
    /// </summary>
    public static bool FileIsHistorizedForUser(int user_id, Guid file_id)
    {
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@user_id", SqlDbType.Int){Value=user_id},
        new SqlParameter("@file_id", SqlDbType.UniqueIdentifier){Value=file_id}
      };

      try
      {
        // Any non-zero return value counts as historized, and 0 counts as not historized.
        return db.Execute("sp_DataExchangeFileIsHistorized", procParamList) != 0;
      }
      finally
      {
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Updates the history end date of a Data Exchange file.
    /// </summary>
    /// <param name="file_id"></param>
    public static void RenewDocumentHistory(Guid file_id)
    {
      // Extends the file's history end date. UpdateExistingFile calls it after every content
      // update.
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@file_id", SqlDbType.UniqueIdentifier){Value=file_id}
      };

      try
      {
        db.Execute("sp_RenewDataExchangeFileHistory", procParamList);
      }
      finally
      {
        db.CloseConnection();
      }
    }
    #endregion

    #region Dashboard
    /// <summary>
    /// Returns up to maxCount recent postings for the user's dashboard.
    /// </summary>
    public static DataTable GetLatestDataExchangePostings(int user_id, Guid mandator_id, int maxCount)
    {
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@user_id", SqlDbType.Int){Value=user_id},
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value=mandator_id},
        new SqlParameter("@maxCount", SqlDbType.Int){Value=maxCount}
      };

      try
      {
        DataSet ds = db.GetDataSetRows("sp_GetLatestDataExchangePostings", procParamList);
        // Returns an empty DataTable instead of null when no table comes back, so callers can bind
        // or iterate without a null check.
        return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
      }
      finally
      {
        db.CloseConnection();
      }
    }
    #endregion

    #region Mailing

    /// <summary>
    /// Builds an HTML anchor to the area's list view. Only the title is HTML-encoded; the base URL
    /// and the ids are inserted as they are. Unlike the external variant, this link ends with
    /// Mode=List.
    /// </summary>
    public static string BuildAreaLink(Guid area_id, Guid mandator_id, string baseUrl, string areaTitle)
    {
      StringBuilder sb = new StringBuilder("<a href=\"");
      sb.Append(baseUrl);
      sb.Append("/Desktop.aspx?id=");
      sb.Append(area_id);
      sb.Append("&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent&mandator_id=");
      sb.Append(mandator_id);
      sb.Append("&Mode=List");
      sb.Append("\">");
      sb.Append(WebUtility.HtmlEncode(areaTitle));
      sb.Append("</a>");

      return sb.ToString();
    }

    /// <summary>
    /// External variant of the area link. It returns an empty string when no external base URL is
    /// configured, so mail templates receive a blank link instead of a broken one.
    /// </summary>
    public static string BuildAreaLinkForExternalUrl(Guid area_id, Guid mandator_id, string externalBaseUrl, string areaTitle)
    {
        if (String.IsNullOrEmpty(externalBaseUrl)) return String.Empty;
        StringBuilder sb = new StringBuilder("");
        sb.Append("<a href=\"");
        sb.Append(externalBaseUrl);
        sb.Append("/Desktop.aspx?id=");
        sb.Append(area_id);
        sb.Append("&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent&mandator_id=");
        sb.Append(mandator_id);
        sb.Append("\">");
        sb.Append(WebUtility.HtmlEncode(areaTitle));
        sb.Append("</a>");

        return sb.ToString();
    }

    /// <summary>
    /// Builds an HTML anchor that opens one file, identified by fileId, inside its area. Only the
    /// entry title is HTML-encoded.
    /// </summary>
    public static string BuildEntryLink(Guid entry_id, Guid area_id, Guid mandator_id, string baseUrl, string entryTitle)
    {
      StringBuilder sb = new StringBuilder("<a href=\"");
      sb.Append(baseUrl);
      sb.Append("/Desktop.aspx?fileId=");
      sb.Append(entry_id);
      sb.Append("&id=");
      sb.Append(area_id);
      sb.Append("&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent&mandator_id=");
      sb.Append(mandator_id);
      sb.Append("\">");
      sb.Append(WebUtility.HtmlEncode(entryTitle));
      sb.Append("</a>");

      return sb.ToString();
    }

    /// <summary>
    /// External variant of the entry link. It returns an empty string when baseUrlExternal is null
    /// or empty.
    /// </summary>
    public static string BuildEntryLinkExternal(Guid entry_id, Guid area_id, Guid mandator_id, string baseUrlExternal, string entryTitle)
    {
        if (String.IsNullOrEmpty(baseUrlExternal)) return String.Empty;
        StringBuilder sb = new StringBuilder("");
        sb.Append("<a href=\"");
        sb.Append(baseUrlExternal);
        sb.Append("/Desktop.aspx?fileId=");
        sb.Append(entry_id);
        sb.Append("&id=");
        sb.Append(area_id);
        sb.Append("&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent&mandator_id=");
        sb.Append(mandator_id);
        sb.Append("\">");
        sb.Append(WebUtility.HtmlEncode(entryTitle));
        sb.Append("</a>");

        return sb.ToString();
    }

  
    /// <summary>
    /// Sends immediate notifications about a new or changed entry to the area's ASAP subscribers.
    /// mode must be "new" or "edit"; any other value sends nothing.
    /// </summary>
    public static void QueueNotificationMails(Guid id, Guid area_id, string area, string title, AppUser user, string mode)
    {
      // All four links depend only on the arguments and the mandator's URLs, so they are built
      // once before the subscriber loop.
      string entryLink = BuildEntryLink(id, area_id, user.MandantId, user.Mandator.BaseVeldabexUrl, title);
      string entryLinkExternal = BuildEntryLinkExternal(id, area_id, user.MandantId, user.Mandator.BaseExternalUrl, title);
      string areaLink = BuildAreaLink(area_id, user.MandantId, user.Mandator.BaseVeldabexUrl, area);
      string areaLinkExternal = BuildAreaLinkForExternalUrl(area_id, user.MandantId, user.Mandator.BaseExternalUrl, area);

      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>()
      {
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value=user.MandantId},
        new SqlParameter("@area_id", SqlDbType.UniqueIdentifier){Value=area_id}
      };

      DataSet ds;
      try
      {
        // Subscribers are loaded in a separate step, and the connection is closed before any mail
        // is sent.
        ds = db.GetDataSetRows("sp_GetDataExchangeASAPSubscribers", procParamList);
      }
      finally
      {
        db.CloseConnection();
      }

      // The method returns early when there is no DataSet, no table or no subscriber row.
      if (ds == null || ds.Tables.Count <= 0 || ds.Tables[0].Rows.Count <= 0)  return;
      foreach (DataRow row in ds.Tables[0].Rows)
      {
        // Subscribers without an email address are skipped.
        if (row["email"] == DBNull.Value) continue;

        string template = string.Empty;
        // The template is chosen anew for each row, but it depends only on mode. With an unknown
        // mode every row reaches continue and no mail is sent.
        switch (mode)
        {
          case "new":
            template = "LearnerDesktop.DataExchangeNewASAPNotification";
            break;

          case "edit":
            template = "LearnerDesktop.DataExchangeEditASAPNotification";
            break;

          default:
            continue;
        }

        // intUserCn and Language_ID are converted with Convert.ToInt32, which throws on DBNull.
        // Such an exception ends the loop for the remaining subscribers. Vorname and email fall
        // back to an empty string.
        var userContext = new AffectedUser(
          Convert.ToInt32(row["intUserCn"]),
          string.Empty, //username
          row["Nachname"].ToString(),
          row["Vorname"] != DBNull.Value ? row["Vorname"].ToString() : "",
          Convert.ToInt32(row["Language_ID"]),
          row["email"] != DBNull.Value ? row["email"].ToString() : "",
          null,
          Gender.none);
        
        // The executing user is taken from the caller's AppUser, with an empty string as its sixth
        // argument, and is the same for every recipient.
        var userExec  = new ExecutingUser(
          user.UserId,
          user.DescUserCn,
          user.Lastname,
          user.Surname,
          user.LanguageId,
          string.Empty,
          user.MandantId,
          null,
          null
        );
        
        // The area link and the entry link each pair the display title with the internal link and
        // the external link. An external link is an empty string when no external URL is
        // configured.
        var areaLinks = new AreaLink(area, areaLink, areaLinkExternal);
        
        var dataPostLink = new PostingLink(title, entryLink, entryLinkExternal);

        var context = new DataExchangeContext(
          areaLinks,
          dataPostLink,
          userContext,
          userExec,
          new EntryStamp(), 
          user.MandantId);

        // The recipient's fields are copied from the AffectedUser built from the same row, so the
        // address and language match that subscriber.
        var recipient = new MailRecipient
        {
          UserId = userContext.UserId,
          FirstName = userContext.Firstname,
          LastName = userContext.Lastname,
          Email = userContext.Email,
          LanguageId = userContext.LanguageId
        };

        // A new factory is created for each subscriber. The template name and context decide which
        // sender it returns.
        DataExchangeMailFactory mf = new DataExchangeMailFactory();
        var generator = mf.GetMailSender(template, context);
        // Mails are sent one subscriber at a time inside the loop. An exception from SendEmail
        // stops the notifications to the subscribers still left.
        generator.SendEmail(recipient);
      }
    }

    #endregion

    /// <summary>
    /// Gets the parent data Exchange area of a file, data exchange sub forlder or a data exchange area.
    /// </summary>
    /// <param name="item_id"></param>
    /// <param name="mandator_id"></param>
    /// <returns></returns>
    public static Guid GetDataExchangeRootNode(string item_id, Guid mandator_id)
    {
      // Resolves an item, passed as a string id, to the root area above it.
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@item_id", SqlDbType.UniqueIdentifier){Value = CommonHelper.GetGuid(item_id)},
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value=mandator_id}
      };

      try
      {
        DataSet ds = db.GetDataSetRows("sp_GetDataExchangeRootNode", procParamList);

        // An id is returned only when the procedure yields exactly one row. No rows or several
        // rows both give Guid.Empty.
        return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count == 1
          ? new Guid(ds.Tables[0].Rows[0]["id"].ToString())
          : Guid.Empty;
      }
      finally
      {
        db.CloseConnection();
      }
    }

    /// <summary>
    /// Loads every daily-digest subscriber. The procedure takes no parameters, so an empty list is
    /// passed.
    /// </summary>
    public static DataSet GetDataExchangeDailySubscribers()
    {
      DbAccess dbAccess = new DbAccess();
      try
      {
        return dbAccess.GetDataSetRows("sp_GetDataExchangeDailySubscribers", new List<SqlParameter>());
      }
      finally
      {
        dbAccess.CloseConnection();
      }
    }


    public static DataSet GetDataExchangeDailyNotificationEntryBulk(int user_id, Guid mandator_id, DateTime since)
    {
      DbAccess db = new DbAccess();

      List<SqlParameter> procParamList = new List<SqlParameter>
      {
        new SqlParameter("@intUserCn", SqlDbType.Int){Value = user_id},
        new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value=mandator_id},

        new SqlParameter("@since", SqlDbType.DateTime){Value=since}

      };

      try
      {
        return db.GetDataSetRows("sp_GetDataExchangeDailyNotificationEntryBulk", procParamList);
      }
      finally
      {
        db.CloseConnection();
      }
    }



    /// <summary>
    /// Reports whether an area is blocked for a user. Any non-zero value returned by the call is
    /// read as blocked.
    /// </summary>
    public static bool IsBlockedForUser(int userId, Guid itemId)
    {
      DbAccess dbAccess = new DbAccess();
      try
      {
        var procParamList = new List<SqlParameter>
        {
          new SqlParameter("@user_id", SqlDbType.Int) {Value = userId},
          new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) {Value = itemId}
        };
        int result = dbAccess.Execute("fn_IsDataExchangeAreaBlockedForUser", procParamList);
        return result != 0;
      }
      finally
      {
        dbAccess.CloseConnection();
      }

    }
    /// <summary>
    /// Column-name strings for target-group data in the tables returned here, so callers share a
    /// single spelling.
    /// </summary>
    public static class Columns
    {
      public static string TargetGroups = "targetGroups";
      public static string FirstTwoTargetGroups = "firstTwoTargetGroups";
    }
  }
}
