/*
 * Reads a user's education history and related validation data through stored procedures, and
 * reshapes history rows into one display table per item type. The three history readers each build
 * or adjust a SearchOptions and pass it to GetUserHistoryForEducationCard, which turns it into SQL
 * parameters, returns the first result table and writes the total record count back into a Paging
 * object. A caller creates the per-type tables with the Create*Table methods and passes each
 * history row to HandleRow. HandleRow picks the matching table by the row's type, fills it with
 * localized texts through HandleAssignment and HandleCertificate, and adds the new row, so the
 * column names it writes must match those the Create methods define. The class holds no state
 * beyond a logger, and each database method opens its own DbAccess and closes it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using WELRODOR.Utils;

using Veldabex.BizObjects;
using Veldabex.BizObjects.DTO;
using Veldabex.Core;
using Veldabex.Core.DTO.Filters;
using Veldabex.Core.Enums;
using Veldabex.Core.Enums.Filtering;
using Veldabex.Core.Enums.Sorting;
using Veldabex.DataAccess;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// EducationCard business object
    /// </summary>
    [ComVisible(true)]
    public class BOEducationCard
    {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOEducationCard));



        /// <summary>
        /// Column names of the education card result, kept as constants so DataRow fields can be
        /// addressed without repeating string literals.
        /// </summary>
        public static class Columns
        {
            public const string Id = "id";

            public const string Title = "title";

            public const string ItemTypeId = "itemType_id";

            public const string StartDate = "startDate";

            public const string EndDate = "endDate";

            public const string Status = "status";

            public const string CompletedValue = "completed";

            public const string EducationTimeId = "educationTime_id";

            public const string CertificateId = "certificate_id";

            public const string AssignmentMode = "assignmentMode";

            public const string StatusId = "status_id";

            public const string Version = "version";
        }

        /// <summary>
        /// Appends a suffix in parentheses to the text already in the given column. The row is left
        /// unchanged when it is null or the suffix is null or empty. HandleRow passes the " / A /
        /// B" string it built from the expired, archived, deleted and supplement markers, together
        /// with the column that holds the item title.
        /// </summary>
        public static void AdditionalTitleForLearnerInformation(DataRow row, string titleAddtion, string titleForLearnerColumn = "titleForLearners")
        {
            if (row != null && !String.IsNullOrEmpty(titleAddtion))
            {
                // HandleRow starts each marker with " / ", so the leading separator is removed
                // here. " / Expired / Deleted" is trimmed to "/ Expired / Deleted", Substring(1)
                // drops the slash, and the second Trim yields "Expired / Deleted". A suffix
                // without the leading " /" is used as given.
                if (titleAddtion.StartsWith(" /"))
                {
                    titleAddtion = titleAddtion.Trim().Substring(1).Trim();
                }

                // With the title "Safety" and the suffix above, the column becomes "Safety
                // (Expired / Deleted)". A DBNull cell has an empty ToString, which gives "
                // (Expired / Deleted)".
                row[titleForLearnerColumn] = string.Format("{0} ({1})", row[titleForLearnerColumn].ToString(), titleAddtion);
            }
        }

        /// <summary>
        /// Maps a grid sort field and direction to an EducationCard sort value. With no field it
        /// returns StartDateDesc. Only "fulldate" selects another base value, and any other
        /// non-empty field keeps StartDateDesc as the base.
        /// </summary>
        public static EducationCard DetermineSortSpec(string field, string ascDesc)
        {
            EducationCard sortMode = EducationCard.StartDateDesc;
            if (!string.IsNullOrEmpty(field))
            {
                if (field == "fulldate") { sortMode = EducationCard.StartDateAsc; }
                // Descending is chosen by stepping to the next enum member, so the result depends
                // on the declared order of EducationCard. "fulldate" with "desc" gives
                // StartDateAsc + 1, and any other field with "desc" gives StartDateDesc + 1. The
                // comparison is case-sensitive, so "DESC" keeps the base value.
                if (ascDesc.Equals("desc")) { sortMode = sortMode + 1; }
            }
            return sortMode;
        }

        /// <summary>
        /// Loads the passed history of one item type for the learner's own view, sorted by start
        /// date descending and not paged. Depending on a mandator setting, it also strips the time
        /// of day from the dates. An optionMode of 1 sets the flag handed to the SearchOptions
        /// constructor, and any other value clears it.
        /// </summary>
        public static DataTable GetUserHistoryForEducationCardLearner(int current_user_id, Guid mandator_id,
        int optionMode, ItemType type, bool isAuthorisedForAllContentRegardlessOfTG)
        {
            // Fixes the search to passed items in the LearnerDesktop area without the OU leaf
            // manager restriction. The current user id goes to the SearchOptions constructor.
            SearchOptions search = new SearchOptions(current_user_id, optionMode == 1)
            {
                Types = type,
                OULeafManagersOnly = false,
                Area = EducationCardArea.LearnerDesktop,
                Status = ItemsStatus.Passed,
                IsAuthorizedForAllTgsContent = isAuthorisedForAllContentRegardlessOfTG
            };

            // No Paging object is passed, so the total record count is not returned to this
            // caller.
            var dataTable = GetUserHistoryForEducationCard(current_user_id, mandator_id, search, null, EducationCard.StartDateDesc);

            // Time removal is skipped when the mandator is not found, the setting is off, or no
            // table came back. Each date column is checked for existence and each cell for DBNull,
            // so a missing column or an empty date is left as it is.
            var madator = BOMandator.GetMandator(mandator_id);
            if (madator != null && madator.RemoveTimeFromDatesInEducationHistory && dataTable != null)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    if (dataTable.Columns.Contains("startDate") && row["startDate"] != DBNull.Value)
                    {
                        // Date keeps only the calendar day, so a value at 14:30 becomes 00:00 of
                        // the same day, and it is written back into the same cell.
                        row["startDate"] = CommonHelper.GetDate(row["startDate"]).Value.Date;
                    }
                    if (dataTable.Columns.Contains("endDate") && row["endDate"] != DBNull.Value)
                    {
                        row["endDate"] = CommonHelper.GetDate(row["endDate"]).Value.Date;
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Get overall education history for admin user. All user OUs.
        /// </summary>
        public static DataTable GetUserHistoryForEducationCardAdminUser(int current_user_id, Guid mandator_id,
        SearchOptions search,
        Paging pagingOptions = null,
        EducationCard sortMode = EducationCard.StartDateDesc
        )
        {
            // Sets OULeafManagersOnly on the caller's own SearchOptions instance, so the caller
            // sees false on that object afterwards.
            search.OULeafManagersOnly = false;
            return GetUserHistoryForEducationCard(current_user_id, mandator_id, search, pagingOptions, sortMode);
        }

        /// <summary>
        /// Get education history for admin user of a certain target group in given OU.
        /// </summary>
        public static DataTable GetUserHistoryForEducationCardAdminTargetGroup(int current_user_id, Guid mandator_id,
            List<Guid> ou_ids, bool includeOnlyOULeafManagers, List<int> targetGroupIds, bool isAuthorizedForAllTgsContent,
            int optionMode)
        {
            // Builds the search from OU and target group lists rather than a single user, and an
            // optionMode of 1 sets the constructor flag. The results are not paged and are sorted
            // with StartDateDesc.
            SearchOptions search = new SearchOptions(ou_ids, targetGroupIds, optionMode == 1)
            {
                OULeafManagersOnly = includeOnlyOULeafManagers,
                IsAuthorizedForAllTgsContent = isAuthorizedForAllTgsContent
            };
            // The count that comes back through the paging output parameter is not exposed here,
            // because no Paging object is passed.
            var dataTable = GetUserHistoryForEducationCard(current_user_id, mandator_id, search, null, EducationCard.StartDateDesc);
            return dataTable;
        }

        /// <summary>
        /// Method for calling the stored procedure GetUserHistoryForEducationCard with certain parameters.
        /// Done here to be able to use the BOs more easily.
        /// </summary>
        public static DataTable GetUserHistoryForEducationCard(int currentUserId, Guid mandator_id,
            SearchOptions search,
            Paging pagingOptions = null,
            EducationCard sortMode = EducationCard.StartDateDesc,
            List<int> mandatorEducationCardDisplayTypes = null
        )
        {
            // Translates SearchOptions into parameters for sp_GetUserHistoryForEducationCard and
            // returns the first table of the result. Status, assignment and certificate filters
            // left at All are omitted from the call. The total number of matching records comes
            // back through the @recordsInDatabase output parameter and is stored in
            // pagingOptions.TotalRecords, which is how paged callers learn the full count.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parms = new List<SqlParameter>();

            parms.Add(new SqlParameter("@current_user_id", SqlDbType.Int) {Value = currentUserId });

            parms.Add(new SqlParameter("@mandator_id", mandator_id));

            // DbUtil.SplitSeachPattern splits the global filter text into the two patterns sent as
            // @pattern1 and @pattern2.
            var parsedSeachPattern = DbUtil.SplitSeachPattern(search.GlobalFilter);
            parms.Add(new SqlParameter("@pattern1", parsedSeachPattern.Item1));
            parms.Add(new SqlParameter("@pattern2", parsedSeachPattern.Item2));

            // @user_id is added only when the search targets a single user, so OU and target group
            // searches leave it out.
            if (search.UserId != null)
            {
                parms.Add(new SqlParameter("@user_id", (int)search.UserId));
            }

            // OrgUnits and TargetGroups are always sent as list parameters built by DbUtil.Param,
            // even for a single-user search.
            parms.Add(DbUtil.Param<Guid>("@orgUnit_ids", search.OrgUnits));
            parms.Add(DbUtil.Param<int>("@targetGroup_ids", search.TargetGroups));

            // Enum values are sent through GetHashCode, which for an int-based enum is its numeric
            // value. That number is what the procedure receives.
            parms.Add(new SqlParameter("@optionMode", search.OptionMode.GetHashCode()));

            parms.Add(new SqlParameter("@learnerMode", search.Area.GetHashCode()));

            List<int> typeFilter = new List<int>();
            // When all types are requested and a mandator list of display types is supplied, that
            // list is sent instead. For example, Types All with {3, 5} sends {3, 5}. Otherwise the
            // single Types value is sent, including All itself when no list is given.
            if (search.Types == ItemType.All && mandatorEducationCardDisplayTypes != null)
            {
                typeFilter.AddRange(mandatorEducationCardDisplayTypes);
            }
            else
            {
                typeFilter.Add(search.Types.GetHashCode());
            }
            parms.Add(DbUtil.Param<int>("@typeFilter", typeFilter));

            // Each of the three filters below is added only when it is narrowed. With All, the
            // parameter is absent from the call.
            if (search.Status != ItemsStatus.All)
            {
                parms.Add(new SqlParameter("@statusFilter", search.Status.GetHashCode()));
            }

            if (search.AssignmentMode != Assignment.All)
            {
                parms.Add(new SqlParameter("@assignmentFilter", search.AssignmentMode.GetHashCode()));
            }

            if (search.Certificate != Certificate.All)
            {
                parms.Add(new SqlParameter("@certificateFilter", search.Certificate.GetHashCode()));
            }

            // Boolean.GetHashCode yields 1 for true and 0 for false, so both flags reach the
            // procedure as integers.
            parms.Add(new SqlParameter("@childManagersOnly", search.OULeafManagersOnly.GetHashCode()));
            parms.Add(new SqlParameter("@isAuthorizedForAllTgsContent", search.IsAuthorizedForAllTgsContent.GetHashCode()));

            parms.Add(new SqlParameter("@sortOrder", sortMode.GetHashCode()));


            SqlParameter param;
            // Without paging, a local Paging with int.MaxValue is created only so the total count
            // below has somewhere to be stored. No cursor or page size parameters are sent in that
            // case, and the caller never sees the count.
            if (pagingOptions == null)
            {
                pagingOptions = new Paging(int.MaxValue);
            }
            else
            {
                // A Position or PageSize of -1 means unset. The parameter is still added with type
                // Int but with no value assigned, instead of sending -1.
                if (-1 != pagingOptions.Position) { parms.Add(new SqlParameter("@cursorPos", pagingOptions.Position)); } else { parms.Add(new SqlParameter("@cursorPos", SqlDbType.Int)); }
                if (-1 != pagingOptions.PageSize) { parms.Add(new SqlParameter("@recordsPerPage", pagingOptions.PageSize)); } else { parms.Add(new SqlParameter("@recordsPerPage", SqlDbType.Int)); }
            }
            // InputOutput lets the procedure write the total count of matching records back into
            // this parameter. It is sent with no input value.
            param = new SqlParameter("@recordsInDatabase", SqlDbType.BigInt);
            param.Direction = ParameterDirection.InputOutput;
            parms.Add(param);

            try
            {
                DataTable dt = dbAccess.GetDataSetRows("sp_GetUserHistoryForEducationCard", parms).Tables[0];
                // The count is read after the call through the param variable, which still refers
                // to the entry in the parameter list. It is parsed from its string form and stored
                // on the Paging object, which is the caller's own when one was passed.
                pagingOptions.TotalRecords = Int32.Parse(param.Value.ToString());
                return dt;
            }
            finally
            {
                // The connection is closed whether the call succeeds or throws, and an exception
                // still reaches the caller.
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns per-type counts of a user's history items as the first table of
        /// sp_GetUserHistoryCountForEducationCard. GetEducationCardForGauge reads its "type" and
        /// "itemCount" columns.
        /// </summary>
        public static DataTable GetUserHistoryCountForEducationCard(int user_id)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@user_id", user_id));

            try
            {
                DataTable dt = dbAccess.GetDataSetRows("sp_GetUserHistoryCountForEducationCard", parms).Tables[0];
                return dt;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Sums the history counts of the item types whose include flag is set, giving one number
        /// for a gauge. For example, rows Test 3, Video 2 and Poll 5 with includeTest true and
        /// includeVideos false give 3, because Poll is never counted. A null or empty count table
        /// gives 0.
        /// </summary>
        public static int GetEducationCardForGauge(int user_id, bool includeTest, bool includeThemes, bool includeTrainings, bool includeModules, bool includeDocuments, bool includeVideos)
        {
            DataTable userCountDataTable = GetUserHistoryCountForEducationCard(user_id);
            int userCount = 0;

            if (userCountDataTable != null && userCountDataTable.Rows.Count > 0)
            {
                foreach (DataRow row in userCountDataTable.Rows)
                {
                    // GetInt is given 0 as its fallback. Rows whose count is not above 0, and rows
                    // without a type, are skipped by the check below.
                    int itemCount = CommonHelper.GetInt(row["itemCount"], 0);

                    if (row["type"] != DBNull.Value && itemCount > 0)
                    {
                        switch (BOItems.ParseItemType(row["type"].ToString()))
                        {
                            // Poll, Forum and DataExchangeArea rows never add to the count,
                            // whatever flags are passed. Type values not named in this switch are
                            // ignored as well.
                            case (ItemType.Poll):
                                break;

                            case (ItemType.Forum):
                                break;

                            case (ItemType.DataExchangeArea):
                                break;

                            case (ItemType.Test):
                                if (!includeTest) { break; }
                                userCount = userCount + itemCount;
                                break;

                            case (ItemType.Training):
                                if (!includeTrainings) { break; }
                                userCount = userCount + itemCount;
                                break;

                            case (ItemType.Theme):
                                if (!includeThemes) { break; }
                                userCount = userCount + itemCount;
                                break;

                            case (ItemType.Document):
                                if (!includeDocuments) { break; }
                                userCount = userCount + itemCount;
                                break;

                            case (ItemType.Module):
                                if (!includeModules) { break; }
                                userCount = userCount + itemCount;
                                break;

                            case (ItemType.Video):
                                if (!includeVideos) { break; }
                                userCount = userCount + itemCount;
                                break;
                        }
                    }
                }
            }
            return userCount;
        }

        /// <summary>
        /// Turns one history row into a display row in the table that matches its item type and
        /// adds it there. Poll, Forum and DataExchangeArea rows and Module rows with status 0 add
        /// nothing. The target tables are expected to come from the Create*Table methods, since
        /// this code writes their column names such as "Datum", "Zuweisungen" and "item_version".
        /// Each type branch sets the title, date, assignment and status, collecting markers into a
        /// title suffix. The shared tail then sets the status columns and certificate data.
        /// </summary>
        public static void HandleRow(Mandator mandator,
                                    AppUser appUser,
                                    DataRow row,
                                    DataTable resultDtThemes,
                                    DataTable resultDtTests,
                                    DataTable resultDtTrainings,
                                    DataTable resultDTLibrary,
                                    DataTable resultDtModule,
                                    DataTable resultVideos)
        {
            DataRow newRow = null;
            string titleForLearners = "";

            // ParseItemType maps the row's "type" text to an ItemType. A value that no branch
            // handles leaves newRow null, which ends the method after the switch.
            switch (BOItems.ParseItemType(row["type"].ToString()))
            {
                case ItemType.Video:

                    newRow = resultVideos.NewRow();
                    // enabled_version is true only when the source row has a version. Supplement
                    // rows switch it off again further down.
                    newRow["enabled_version"] = row["version"] == DBNull.Value ? false : true;
                    newRow["item_id"] = row["item_id"];
                    newRow["Video"] = DBNull.Value;
                    newRow["Video"] = row["title"].ToString();
                    HandleAssignment(appUser, row, newRow);
                    // FormatDateRange builds the display text from the row's startdate and enddate
                    // columns.
                    newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");

                    // Markers are appended in a fixed order (expired, then deleted, then
                    // supplement), each as " / " plus a localized text.
                    // AdditionalTitleForLearnerInformation later strips the first separator.
                    if (row["expired"] != DBNull.Value && ((int)row["expired"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if (((int)row["deleted"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    // Supplement rows get the additional marker and lose enabled_version.
                    // HandleAssignment has already written the additional text into Zuweisungen
                    // for them.
                    if (((int)row["supplement"]) == 1)
                    {
                        newRow["enabled_version"] = false;
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                    }

                    // A missing status reads as 0 through GetInt. Passed and Failed show the same
                    // passed text, and Empty shows the untouched text like Untouched. Any other
                    // value leaves Status unset.
                    switch ((ProgressState)CommonHelper.GetInt(row["status"], 0))
                    {
                        case ProgressState.Untouched:
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedTitle");
                            break;

                        case ProgressState.InProgress:
                            newRow["Status"] = appUser.ResourceString("AdminTool.AdminEvaluationCurriculum.Status.InProgress.Tooltip");
                            break;

                        case ProgressState.Passed:
                        case ProgressState.Failed:
                            newRow["Status"] = appUser.ResourceString("AdminTool.AdminEvaluationCurriculum.Status.Passed.Tooltip");
                            break;

                        case ProgressState.Empty:
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedTitle");
                            break;
                    }
                    // A complete value of 0 or more is shown with two decimals and a percent sign,
                    // so 42 becomes "42.00%" in the current culture's format. A negative or
                    // missing value shows "--".
                    if (CommonHelper.GetInt(row["complete"], -1) >= 0)
                    {
                        newRow["Bearbeitungsstand"] = string.Format("{0:0.00}", decimal.Parse(row["complete"].ToString())) + "%";
                    }
                    else
                    {
                        newRow["Bearbeitungsstand"] = "--";
                    }


                    // The suffix is appended to the Video column, which already holds the title.
                    AdditionalTitleForLearnerInformation(newRow, titleForLearners, "Video");
                    newRow["item_version"] = row["version"];

                    resultVideos.Rows.Add(newRow);
                    break;
                case ItemType.Theme:

                    // The Theme branch repeats the Video branch step by step. It writes the title
                    // into LernProgramm and the progress into Bearbeitungsstand.
                    newRow = resultDtThemes.NewRow();
                    newRow["enabled_version"] = row["version"] == DBNull.Value ? false : true;
                    newRow["item_id"] = row["item_id"];
                    newRow["LernProgramm"] = DBNull.Value;
                    newRow["LernProgramm"] = row["title"].ToString();
                    HandleAssignment(appUser, row, newRow);
                    newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");

                    if (row["expired"] != DBNull.Value && ((int)row["expired"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if (((int)row["deleted"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    if (((int)row["supplement"]) == 1)
                    {
                        newRow["enabled_version"] = false;
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                    }

                    switch ((ProgressState)CommonHelper.GetInt(row["status"], 0))
                    {
                        case ProgressState.Untouched:
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedTitle");
                            break;

                        case ProgressState.InProgress:
                            newRow["Status"] = appUser.ResourceString("AdminTool.AdminEvaluationCurriculum.Status.InProgress.Tooltip");
                            break;

                        case ProgressState.Passed:
                        case ProgressState.Failed:
                            newRow["Status"] = appUser.ResourceString("AdminTool.AdminEvaluationCurriculum.Status.Passed.Tooltip");
                            break;

                        case ProgressState.Empty:
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedTitle");
                            break;
                    }
                    if (CommonHelper.GetInt(row["complete"], -1) >= 0)
                    {
                        newRow["Bearbeitungsstand"] = string.Format("{0:0.00}", decimal.Parse(row["complete"].ToString())) + "%";
                    }
                    else
                    {
                        newRow["Bearbeitungsstand"] = "--";
                    }


                    // The marker suffix goes into LernProgramm after the theme title.
                    AdditionalTitleForLearnerInformation(newRow, titleForLearners, "LernProgramm");
                    newRow["item_version"] = row["version"];

                    resultDtThemes.Rows.Add(newRow);
                    break;
                case ItemType.Test:

                    // Test rows differ from video and theme rows in three ways. Datum holds a
                    // single date instead of a range, Status depends on the mandator's education
                    // card mode, and progress goes into Percentage.
                    newRow = resultDtTests.NewRow();
                    newRow["Test"] = row["title"].ToString();
                    newRow["enabled_version"] = row["version"] == DBNull.Value ? false : true;
                    newRow["item_id"] = row["item_id"];
                    newRow["item_version"] = row["version"];
                    HandleAssignment(appUser, row, newRow);

                    // The end date is preferred, and the start date is used only when there is no
                    // end date. With neither, Datum stays unset.
                    if (row["enddate"] != DBNull.Value)
                    {
                        newRow["Datum"] = (DateTime)row["enddate"];
                    }
                    else if (row["startdate"] != DBNull.Value)
                    {
                        newRow["Datum"] = (DateTime)row["startdate"];
                    }

                    if (row["expired"] != DBNull.Value && ((int)row["expired"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if (row["deleted"] != DBNull.Value && (int)row["deleted"] == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    // For supplement tests, the single date is replaced with the start-to-end
                    // range, provided the table has a Datum column.
                    if (((int)row["supplement"]) == 1)
                    {
                        newRow["enabled_version"] = false;
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                        if (newRow.Table.Columns.Contains("Datum"))
                        {
                            newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");
                        }
                    }

                    // In mode 0 the text follows the passed value: non-zero means passed, 0 means
                    // not passed, and DBNull means not processed. In any other mode, every test
                    // row shows the passed text.
                    if (mandator.AdminToolEducationCardMode == 0)
                    {
                        if (row["passed"] != DBNull.Value && ((int)row["passed"]) != 0)
                        {
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.PassedTitle");
                        }
                        else if (row["passed"] != DBNull.Value && ((int)row["passed"]) == 0)
                        {
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.NotPassedTitle");
                        }
                        else if (row["passed"] == DBNull.Value)
                        {
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.NotProcessedTitle");
                        }
                        // A complete value of -1 overrides the passed-based text with the
                        // untouched text in parentheses, preceded by a space. For example, passed
                        // 0 with complete -1 gives " (…)" instead of the not passed text.
                        if (row["complete"] != DBNull.Value && ((int)row["complete"]) == -1)
                        {
                            newRow["Status"] = String.Format(" ({0})", appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedTitle"));
                        }
                    }
                    else
                    {
                        newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.PassedTitle");
                    }
                    // Uses the same percentage formatting as themes and videos, written to the
                    // Percentage column.
                    if (CommonHelper.GetInt(row["complete"], -1) >= 0)
                    {
                        newRow["Percentage"] = string.Format("{0:0.00}", decimal.Parse(row["complete"].ToString())) + "%";
                    }
                    else
                    {
                        newRow["Percentage"] = "--";
                    }


                    AdditionalTitleForLearnerInformation(newRow, titleForLearners, "Test");

                    resultDtTests.Rows.Add(newRow);
                    break;
                case ItemType.Training:

                    // Training rows go into the Seminar table. Unlike the other branches, this one
                    // also checks archived, which adds its own marker between expired and deleted.
                    newRow = resultDtTrainings.NewRow();
                    HandleAssignment(appUser, row, newRow);
                    newRow["Seminar"] = row["title"].ToString();
                    newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");
                    newRow["enabled_version"] = row["version"] == DBNull.Value ? false : true;
                    newRow["item_id"] = row["item_id"];
                    newRow["item_version"] = row["version"];

                    if (((int)row["expired"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if (((int)row["archived"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.ArchivedTitle"));
                    }

                    if (row["deleted"] != DBNull.Value && (int)row["deleted"] == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    // The status text is looked up from a resource key built from statusCode. For
                    // example, statusCode 2 reads "AdminTool.Inhalt.Trainings.Status.2". A
                    // supplement row then replaces it with the participated text.
                    newRow["Status"] = appUser.ResourceString(string.Format("AdminTool.Inhalt.Trainings.Status.{0}", row["statusCode"]));
                    if (((int)row["supplement"]) == 1)
                    {
                        newRow["enabled_version"] = false;
                        newRow["Status"] = string.Format("{0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.ParticipatedTitle"));
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                    }

                    AdditionalTitleForLearnerInformation(newRow, titleForLearners, "Seminar");

                    resultDtTrainings.Rows.Add(newRow);
                    break;
                case ItemType.Document:

                    // Document rows show only the start date, or the date range for supplement
                    // rows, and have a two-state status.
                    newRow = resultDTLibrary.NewRow();
                    newRow["Dokument"] = row["title"].ToString();
                    HandleAssignment(appUser, row, newRow);
                    newRow["enabled_version"] = row["version"] == DBNull.Value ? false : true;
                    newRow["item_id"] = row["item_id"];
                    newRow["item_version"] = row["version"];

                    if (row["startdate"] != DBNull.Value)
                    {
                        newRow["Datum"] = (DateTime)row["startdate"];
                    }

                    if (row["expired"] != DBNull.Value && ((int)row["expired"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if (row["deleted"] != DBNull.Value && (int)row["deleted"] == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    if (((int)row["supplement"]) == 1)
                    {
                        newRow["enabled_version"] = false;
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                        newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");
                    }

                    // The untouched library text is the default. Only a passed value of exactly 2
                    // switches to the touched text, so 0, 1 and DBNull all stay untouched.
                    newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedLibrary");
                    if (row["passed"] != DBNull.Value && ((int)row["passed"]) == 2) /*Letze Status Wert = Bearbeitet*/
                    {
                        newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.TouchedLibrary");
                    }

                    AdditionalTitleForLearnerInformation(newRow, titleForLearners, "Dokument");

                    resultDTLibrary.Rows.Add(newRow);
                    break;
                case ItemType.Module:
                    // The status is read before any row is created. A value of 0, which is also
                    // GetInt's fallback for a missing status, returns at once, so the module gets
                    // no row and the shared tail below is skipped.
                    ProgressState moduleStatus = (ProgressState)CommonHelper.GetInt(row["status"], 0);
                    if (moduleStatus == 0)
                    {
                        return;
                    }
                    newRow = resultDtModule.NewRow();
                    HandleAssignment(appUser, row, newRow);
                    newRow["Module"] = row["title"].ToString();
                    newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");
                    newRow["enabled_version"] = row["version"] == DBNull.Value ? false : true;
                    newRow["item_id"] = row["item_id"];
                    newRow["item_version"] = row["version"];

                    if (((int)row["expired"]) == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }
                    if (row["deleted"] != DBNull.Value && (int)row["deleted"] == 1)
                    {
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    // The status text comes from ModuleStatusTooltip, and supplement rows then
                    // replace it with the participated text.
                    newRow["Status"] = ModuleStatusTooltip(appUser, moduleStatus);
                    if (((int)row["supplement"]) == 1)
                    {
                        newRow["enabled_version"] = false;
                        newRow["Status"] = string.Format("{0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.ParticipatedTitle"));
                        titleForLearners += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                    }
                    AdditionalTitleForLearnerInformation(newRow, titleForLearners, "Module");

                    resultDtModule.Rows.Add(newRow);
                    break;
                // These types build no row, so newRow stays null and the check after the switch
                // returns.
                case ItemType.Poll:

                    break;
                case ItemType.Forum:

                    break;
                case ItemType.DataExchangeArea:

                    break;
            }

            // newRow is null here for item types that built no row, so there is nothing further to
            // fill.
            if (newRow == null)
            {
                return;
            }

            // status_id is copied as it is. enabled_status is true exactly when the source row has
            // a status_id.
            newRow["status_id"] = row["status_id"];
            newRow["enabled_status"] = false;
            if (!(row["status_id"] == DBNull.Value))
            {
                newRow["enabled_status"] = true;
            }

            // Certificate data is filled only for tables with a Certificate column, which each of
            // the six Create*Table methods defines.
            if (newRow.Table.Columns.Contains("Certificate"))
            {
                HandleCertificate(appUser, row, newRow);
            }
        }

        /// <summary>
        /// Writes the Zuweisungen text. Supplement rows always get the additional text. Otherwise
        /// the text starts as not assigned and is replaced according to the assignment flags.
        /// </summary>
        private static void HandleAssignment(AppUser appUser, DataRow row, DataRow newRow)
        {
            if ((int)row["supplement"] == 1)
            {
                newRow["Zuweisungen"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional");
                return;
            }

            newRow["Zuweisungen"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.NotAssigned");

            // The "assigned" value is parsed into UserItemAssignmentMode flags, so one value can
            // carry several assignment routes at once.
            var assignedByFlag = CommonHelper.ParseEnum<UserItemAssignmentMode>(row["assigned"].ToString());
            if (
                (assignedByFlag & UserItemAssignmentMode.DirectAssignedItem) != 0
                || (assignedByFlag & UserItemAssignmentMode.DirectAssignedChildItem) != 0
            )
            {
                newRow["Zuweisungen"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.DirectAssigned");
                return;
            }

            // Direct assignment takes precedence: a row that has both a direct flag and
            // EduOfferTargetGroupChain has already returned above with the direct text. With only
            // the chain flag set, the assigned text is used.
            if ((assignedByFlag & UserItemAssignmentMode.EduOfferTargetGroupChain) != 0)
            {
                newRow["Zuweisungen"] = appUser.ResourceString("AdminTool.MediaManager.Assigned");
            }
        }

        /// <summary>
        /// Fills the certificate columns from the source row's certificate ids. The first time it
        /// is needed, it adds an "enabled" string column to the target table, which changes that
        /// table's schema for all of its rows.
        /// </summary>
        private static void HandleCertificate(AppUser appUser, DataRow row, DataRow newRow)
        {
            if (!newRow.Table.Columns.Contains("enabled"))
            {
                newRow.Table.Columns.Add("enabled", typeof(string));
            }

            newRow["enabled"] = "false";

            // A certificate counts as received when either a user item certificate id or an
            // external certificate file id is present.
            if (row["userItemCertificate_id"] != DBNull.Value || row["externalCertificateFile_id"] != DBNull.Value)
            {
                newRow["enabled"] = "true";

                // Supplement rows link to the external certificate file, and other rows link to
                // the user item certificate.
                newRow["Certificate"] = ((int)row["supplement"]) == 1 ? row["externalCertificateFile_id"] : row["userItemCertificate_id"];
                newRow["CertificatePrintText"] = appUser.ResourceString("AdminTool.Stats.EducationCard.User.List.CertificateFilter.Received");
            }
            else
            {
                // Without a received certificate, Certificate is cleared and the text says none
                // assigned.
                newRow["enabled"] = "true";
                newRow["Certificate"] = DBNull.Value;
                newRow["CertificatePrintText"] = appUser.ResourceString("AdminTool.Stats.EducationCard.User.List.CertificateFilter.NoneAssigned");
                // When the item itself defines a certificate, the text changes to not received.
                // This separates an item that offers a certificate from one that has none.
                if (row["itemCertificate_id"] != DBNull.Value)
                {
                    newRow["enabled"] = "true";
                    newRow["Certificate"] = DBNull.Value;
                    newRow["CertificatePrintText"] = appUser.ResourceString("AdminTool.Stats.EducationCard.User.List.CertificateFilter.NotReceived");
                }
            }
        }

        /// <summary>
        /// Creates an empty table with the columns that the Theme branch of HandleRow writes. The
        /// display columns are strings, item_version is int, item_id is Guid and the two enabled
        /// flags are bool. Captions are localized only when useColumnLocalization is true.
        /// Otherwise each caption stays equal to its column name, which is the DataColumn default.
        /// </summary>
        public static DataTable CreateThemesTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable resultDT = new DataTable();

            var colHeaderTheme = "LernProgramm";
            var colHeaderThemeStatus = "Status";
            var colHeadingPercentageStatus = "Bearbeitungsstand";
            var colHeaderDate = "Datum";
            var lblAssigned = "Zuweisungen";
            var colHeaderCertificate = "Certificate";
            var colHeaderCertificateText = "CertificatePrintText";
            var colItemVersion = "item_version";
            var colItemId = "item_id";
            var colEnabledVersion = "enabled_version";
            var colEnabledStatus = "enabled_status";
            var colStatusId = "status_id";

            resultDT.Columns.Add(colHeaderTheme, typeof(String));
            resultDT.Columns.Add(colHeaderThemeStatus, typeof(String));
            resultDT.Columns.Add(colHeadingPercentageStatus, typeof(String));
            resultDT.Columns.Add(colHeaderDate, typeof(String));
            resultDT.Columns.Add(lblAssigned, typeof(String));
            resultDT.Columns.Add(colHeaderCertificate, typeof(String));
            resultDT.Columns.Add(colHeaderCertificateText, typeof(String));
            resultDT.Columns.Add(colItemVersion, typeof(int));
            resultDT.Columns.Add(colItemId, typeof(Guid));
            resultDT.Columns.Add(colEnabledVersion, typeof(bool));
            resultDT.Columns.Add(colEnabledStatus, typeof(bool));
            resultDT.Columns.Add(colStatusId, typeof(string));
            if (useColumnLocalization)
            {
                resultDT.Columns[colHeaderTheme].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Themestitle");
                resultDT.Columns[colHeaderThemeStatus].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TestStatusTitle");
                resultDT.Columns[colHeadingPercentageStatus].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.ThemesStatus");
                resultDT.Columns[colHeaderDate].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.ThemesDateTitle");
                resultDT.Columns[lblAssigned].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                // The chained assignment gives Certificate and CertificatePrintText the same
                // caption.
                resultDT.Columns[colHeaderCertificate].Caption = resultDT.Columns[colHeaderCertificateText].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                resultDT.Columns[colItemVersion].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }
            return resultDT;
        }

        /// <summary>
        /// Uses the theme table layout with Test as the title column and Percentage in place of
        /// Bearbeitungsstand, matching the Test branch of HandleRow.
        /// </summary>
        public static DataTable CreateTestTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable resultDT = new DataTable();

            var colHeaderTest = "Test";
            var colHeaderTestStatus = "Status";
            var colHeadingPercentage = "Percentage";
            var colHeaderDate = "Datum";
            var lblAssigned = "Zuweisungen";
            var colHeaderCertificate = "Certificate";
            var colHeaderCertificateText = "CertificatePrintText";
            var colItemVersion = "item_version";
            var colItemId = "item_id";
            var colEnabledVersion = "enabled_version";
            var colEnabledStatus = "enabled_status";
            var colStatusId = "status_id";

            resultDT.Columns.Add(colHeaderTest, typeof(String));
            resultDT.Columns.Add(colHeaderTestStatus, typeof(String));
            resultDT.Columns.Add(colHeadingPercentage, typeof(String));
            resultDT.Columns.Add(colHeaderDate, typeof(String));
            resultDT.Columns.Add(lblAssigned, typeof(String));
            resultDT.Columns.Add(colHeaderCertificate, typeof(String));
            resultDT.Columns.Add(colHeaderCertificateText, typeof(String));
            resultDT.Columns.Add(colItemVersion, typeof(int));
            resultDT.Columns.Add(colItemId, typeof(Guid));
            resultDT.Columns.Add(colEnabledVersion, typeof(bool));
            resultDT.Columns.Add(colEnabledStatus, typeof(bool));
            resultDT.Columns.Add(colStatusId, typeof(string));
            if (useColumnLocalization)
            {
                resultDT.Columns[colHeaderTest].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TestTitle");
                resultDT.Columns[colHeaderTestStatus].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TestStatusTitle");
                resultDT.Columns[colHeadingPercentage].Caption = appUser.ResourceString("AdminTool.General.Caption.Percentage");
                resultDT.Columns[colHeaderDate].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TestDateTitle");
                resultDT.Columns[lblAssigned].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                resultDT.Columns[colHeaderCertificate].Caption = resultDT.Columns[colHeaderCertificateText].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                resultDT.Columns[colItemVersion].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return resultDT;
        }

        /// <summary>
        /// The Seminar table for trainings uses the theme layout without a progress column,
        /// matching the Training branch of HandleRow.
        /// </summary>
        public static DataTable CreateSeminarTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable resultDT = new DataTable();

            var colHeaderSeminar = "Seminar";
            var colHeaderSeminarStatus = "Status";
            var colHeaderDate = "Datum";
            var lblAssigned = "Zuweisungen";
            var colHeaderCertificate = "Certificate";
            var colHeaderCertificateText = "CertificatePrintText";
            var colItemVersion = "item_version";
            var colItemId = "item_id";
            var colEnabledVersion = "enabled_version";
            var colEnabledStatus = "enabled_status";
            var colStatusId = "status_id";

            resultDT.Columns.Add(colHeaderSeminar, typeof(String));
            resultDT.Columns.Add(colHeaderSeminarStatus, typeof(String));
            resultDT.Columns.Add(colHeaderDate, typeof(String));
            resultDT.Columns.Add(lblAssigned, typeof(String));
            resultDT.Columns.Add(colHeaderCertificate, typeof(String));
            resultDT.Columns.Add(colHeaderCertificateText, typeof(String));
            resultDT.Columns.Add(colItemVersion, typeof(int));
            resultDT.Columns.Add(colItemId, typeof(Guid));
            resultDT.Columns.Add(colEnabledVersion, typeof(bool));
            resultDT.Columns.Add(colEnabledStatus, typeof(bool));
            resultDT.Columns.Add(colStatusId, typeof(string));
            if (useColumnLocalization)
            {
                resultDT.Columns[colHeaderSeminar].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TrainingTitle");
                resultDT.Columns[colHeaderSeminarStatus].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TrainingStatusTitle");
                resultDT.Columns[colHeaderDate].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TrainingDateTitle");
                resultDT.Columns[lblAssigned].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                resultDT.Columns[colHeaderCertificate].Caption = resultDT.Columns[colHeaderCertificateText].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                resultDT.Columns[colItemVersion].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return resultDT;
        }

        /// <summary>
        /// The library table for documents is laid out like the seminar table, with Dokument as the
        /// title column.
        /// </summary>
        public static DataTable CreateLibraryTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable resultDT = new DataTable();

            var colHeaderDocument = "Dokument";
            var colHeaderDocumentStatus = "Status";
            var colHeaderDate = "Datum";
            var lblAssigned = "Zuweisungen";
            var colHeaderCertificate = "Certificate";
            var colHeaderCertificateText = "CertificatePrintText";
            var colItemVersion = "item_version";
            var colItemId = "item_id";
            var colEnabledVersion = "enabled_version";
            var colEnabledStatus = "enabled_status";
            var colStatusId = "status_id";

            resultDT.Columns.Add(colHeaderDocument, typeof(String));
            resultDT.Columns.Add(colHeaderDocumentStatus, typeof(String));
            resultDT.Columns.Add(colHeaderDate, typeof(String));
            resultDT.Columns.Add(lblAssigned, typeof(String));
            resultDT.Columns.Add(colHeaderCertificate, typeof(String));
            resultDT.Columns.Add(colHeaderCertificateText, typeof(String));
            resultDT.Columns.Add(colItemVersion, typeof(int));
            resultDT.Columns.Add(colItemId, typeof(Guid));
            resultDT.Columns.Add(colEnabledVersion, typeof(bool));
            resultDT.Columns.Add(colEnabledStatus, typeof(bool));
            resultDT.Columns.Add(colStatusId, typeof(string));
            if (useColumnLocalization)
            {
                resultDT.Columns[colHeaderDocument].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.LibraryTitle");
                resultDT.Columns[colHeaderDocumentStatus].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.LibraryStatusTitle");
                resultDT.Columns[colHeaderDate].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.LibraryDateTitle");
                resultDT.Columns[lblAssigned].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                resultDT.Columns[colHeaderCertificate].Caption = resultDT.Columns[colHeaderCertificateText].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                resultDT.Columns[colItemVersion].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }
            return resultDT;
        }

        /// <summary>
        /// The video table is laid out like the theme table, with Video as the title column. Only
        /// the caption resource keys differ.
        /// </summary>
        public static DataTable CreateVideoTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable resultDT = new DataTable();

            var colHeaderVideo = "Video";
            var colHeaderVideoStatus = "Status";
            var colHeadingPercentageStatus = "Bearbeitungsstand";
            var colHeaderDate = "Datum";
            var lblAssigned = "Zuweisungen";
            var colHeaderCertificate = "Certificate";
            var colHeaderCertificateText = "CertificatePrintText";
            var colItemVersion = "item_version";
            var colItemId = "item_id";
            var colEnabledVersion = "enabled_version";
            var colEnabledStatus = "enabled_status";
            var colStatusId = "status_id";

            resultDT.Columns.Add(colHeaderVideo, typeof(String));
            resultDT.Columns.Add(colHeaderVideoStatus, typeof(String));
            resultDT.Columns.Add(colHeadingPercentageStatus, typeof(String));
            resultDT.Columns.Add(colHeaderDate, typeof(String));
            resultDT.Columns.Add(lblAssigned, typeof(String));
            resultDT.Columns.Add(colHeaderCertificate, typeof(String));
            resultDT.Columns.Add(colHeaderCertificateText, typeof(String));
            resultDT.Columns.Add(colItemVersion, typeof(int));
            resultDT.Columns.Add(colItemId, typeof(Guid));
            resultDT.Columns.Add(colEnabledVersion, typeof(bool));
            resultDT.Columns.Add(colEnabledStatus, typeof(bool));
            resultDT.Columns.Add(colStatusId, typeof(string));
            if (useColumnLocalization)
            {
                resultDT.Columns[colHeaderVideo].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Videostitle");
                resultDT.Columns[colHeaderVideoStatus].Caption = appUser.ResourceString("AdminTool.General.Caption.Status");
                resultDT.Columns[colHeadingPercentageStatus].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.VideosStatus");
                resultDT.Columns[colHeaderDate].Caption = appUser.ResourceString("AdminTool.General.Caption.Date");
                resultDT.Columns[lblAssigned].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                resultDT.Columns[colHeaderCertificate].Caption = resultDT.Columns[colHeaderCertificateText].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                resultDT.Columns[colItemVersion].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }
            return resultDT;
        }

        /// <summary>
        /// The module table is laid out like the seminar table, with Module as the title column.
        /// </summary>
        public static DataTable CreateModuleTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable resultDT = new DataTable();

            var colHeaderModule = "Module";
            var colHeaderStatus = "Status";
            var colHeaderDate = "Datum";
            var lblAssigned = "Zuweisungen";
            var colHeaderCertificate = "Certificate";
            var colHeaderCertificateText = "CertificatePrintText";
            var colItemVersion = "item_version";
            var colItemId = "item_id";
            var colEnabledVersion = "enabled_version";
            var colEnabledStatus = "enabled_status";
            var colStatusId = "status_id";

            resultDT.Columns.Add(colHeaderModule, typeof(String));
            resultDT.Columns.Add(colHeaderStatus, typeof(String));
            resultDT.Columns.Add(colHeaderDate, typeof(String));
            resultDT.Columns.Add(lblAssigned, typeof(String));
            resultDT.Columns.Add(colHeaderCertificate, typeof(String));
            resultDT.Columns.Add(colHeaderCertificateText, typeof(String));
            resultDT.Columns.Add(colItemVersion, typeof(int));
            resultDT.Columns.Add(colItemId, typeof(Guid));
            resultDT.Columns.Add(colEnabledVersion, typeof(bool));
            resultDT.Columns.Add(colEnabledStatus, typeof(bool));
            resultDT.Columns.Add(colStatusId, typeof(string));
            if (useColumnLocalization)
            {
                resultDT.Columns[colHeaderModule].Caption = appUser.ResourceString("colHeaderModule");
                resultDT.Columns[colHeaderStatus].Caption = appUser.ResourceString("AdminTool.General.Caption.Status");
                resultDT.Columns[colHeaderDate].Caption = appUser.ResourceString("AdminTool.General.Caption.Date");
                resultDT.Columns[lblAssigned].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                resultDT.Columns[colHeaderCertificate].Caption = resultDT.Columns[colHeaderCertificateText].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                resultDT.Columns[colItemVersion].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return resultDT;
        }

        /// <summary>
        /// Maps a module ProgressState to its localized tooltip text. Empty and any other unlisted
        /// value give an empty string.
        /// </summary>
        private static string ModuleStatusTooltip(AppUser appUser, ProgressState status)
        {
            switch (status)
            {
                case ProgressState.Untouched:
                    return appUser.ResourceString("LearnerDesktop.ToggleControl.Status.Module.Untouched.Tooltip");
                case ProgressState.InProgress:
                    return appUser.ResourceString("LearnerDesktop.ToggleControl.Status.Module.InProgress.Tooltip");
                case ProgressState.Passed:
                    return appUser.ResourceString("LearnerDesktop.ToggleControl.Status.Module.Passed.Tooltip");
                case ProgressState.Failed:
                    return appUser.ResourceString("LearnerDesktop.ToggleControl.Status.Module.Failed.Tooltip");
                default:
                    return "";
            }
        }

        #region Validations
        /// <summary>
        /// Each validation reader calls one stored procedure with the given ids, returns its first
        /// table and closes the connection in finally. This one lists the target groups for a user
        /// and a status.
        /// </summary>
        public static DataTable GetValidationTargetGroupList(int userId, Guid statusId)
        {
            DbAccess dbAccess = new DbAccess();
            var parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@user_id", userId));
            parms.Add(new SqlParameter("@status_id", statusId));

            try
            {
                DataTable dt = dbAccess.GetDataSetRows("sp_GetEducationCardValidationTargetGroupList", parms).Tables[0];
                return dt;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        /// <summary>
        /// Follows the same pattern for the modules of one item under a status.
        /// </summary>
        public static DataTable GetValidationModuleList(Guid itemId, Guid statusId)
        {
            DbAccess dbAccess = new DbAccess();
            var parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@item_id", itemId));
            parms.Add(new SqlParameter("@status_id", statusId));
            
            try
            {
                DataTable dt = dbAccess.GetDataSetRows("sp_GetEducationCardValidationModuleList", parms).Tables[0];
                return dt;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        /// <summary>
        /// Follows the same pattern for the qualifications of one item under a status.
        /// </summary>
        public static DataTable GetValidationQualificationList(Guid itemId, Guid statusId)
        {
            DbAccess dbAccess = new DbAccess();
            var parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@item_id", itemId));
            parms.Add(new SqlParameter("@status_id", statusId));

            try
            {
                DataTable dt = dbAccess.GetDataSetRows("sp_GetEducationCardValidationQualificationList", parms).Tables[0];
                return dt;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        /// <summary>
        /// Follows the same pattern for the validation data of one user, item and status.
        /// </summary>
        public static DataTable GetValidationData(int userId, Guid itemId, Guid statusId)
        {
            DbAccess dbAccess = new DbAccess();
            var parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@user_id", userId));
            parms.Add(new SqlParameter("@item_id", itemId));
            parms.Add(new SqlParameter("@status_Id", statusId));

            try
            {
                DataTable dt = dbAccess.GetDataSetRows("sp_GetEducationCardValidationData", parms).Tables[0];
                return dt;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion Validations

        /// <summary>
        /// Loads detail data for one item of a user's history entry and returns its single row, or
        /// null otherwise.
        /// </summary>
        public static DataRow GetItemInfoDetails(int userId, Guid itemId, Guid statusHistoryId)
        {
            DbAccess dbAccess = new DbAccess();
            var parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@user_id", userId));
            parms.Add(new SqlParameter("@item_id", itemId));
            parms.Add(new SqlParameter("@statushistory_id", statusHistoryId));

            try
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetItemInfoEducationCard", parms);
                // The row is returned only when the answer has exactly one table with exactly one
                // row. An empty result, several rows or extra tables return null after the
                // connection is closed. The returned row stays attached to its DataTable.
                if (ds != null && ds.Tables.Count == 1 && ds.Tables[0].Rows.Count == 1)
                {
                    return ds.Tables[0].Rows[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }
    }
}
