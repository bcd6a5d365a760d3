/*
 * Reads and writes forums, their threads and messages, and their target-group and theme
 * assignments, and sends forum notification mails. Each database method builds a list of
 * SqlParameter objects, calls one stored procedure through a new DbAccess instance, and closes
 * that connection in a finally block or a using block. Creating or updating a forum also writes a
 * matching Item record through BOItems.SaveItem, but only after the procedure reports success. The
 * reminder methods read one forum row and build HTML links with BuildForumLink and BuildEntryLink.
 * They then send to the users returned by GetUsersForForumNotifications and to the
 * semicolon-separated receipients column, assembling each mail as a ForumContext and sending it
 * through ForumMailFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using log4net;

using Veldabex.DataAccess;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.MailPresentation;
using Veldabex.Core.Enums.Communication;
using Veldabex.Core.DTO;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Every member is static and no instance state exists. The ComVisible attribute exposes the
    /// type to COM interop.
    /// </summary>
    [ComVisible(true)]
	public sealed class BOForums
    {
        /// <summary>
        /// Shared by the reminder methods: StopWatch.EndTick writes timings through it, and the two
        /// single-mail senders write caught exceptions through it.
        /// </summary>
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(BOForums));

        /// <summary>
        /// Column names as they appear in the forum DataRow returned by Select(Guid).
        /// SendEMailRemindersNow reads remind_admins, recipientsNotifications and dependencyType_id
        /// through these fields. SendEMailRemindersReport reads the same columns through literal
        /// strings, so renaming a column means changing both places.
        /// </summary>
        public static class Columns
        {
            public static string TargetGroups = "targetGroups";
            public static string FirstTwoTargetGroups = "firstTwoTargetGroups";
            public static string Themes = "themes";
            public static string FirstTwoThemes = "firstTwoThemes";
            public static string RecipientsNotifications = "recipientsNotifications";
            public static string DependencyTypeId = "dependencyType_id";
            public static string RemindAdmins = "remind_admins";
        }

        /// <summary>
        /// Compared as an int against the forum's remind_admins value in SendEMailRemindersReport.
        /// JobAt1000 (2) and JobAt1500 (3) select which hourly run counts as that forum's report
        /// run, so the numeric values must stay as they are.
        /// </summary>
        public enum NotificationSendingTime
        {
            Immediately = 0,
            MidnightJob = 1,
            JobAt1000 = 2,
            JobAt1500 = 3,
        }

        public static Guid New(
            Guid mandator_id,
            Guid parent_id,
            String title,
            int language_id,
            String titleForLearners,
            BODependencies.DependencyTypeId dependencyType_id,
            ForumNotificationInterval notificationInterval,
            string remindReceipients,
            ForumNotificationRecipientType recipientType,
            int? currentUserId,
            string tag = null,
            bool isLinkGenerated = false)
        {
          return New(mandator_id, parent_id, title, language_id, titleForLearners, dependencyType_id, (int)notificationInterval, remindReceipients, ((int)recipientType).ToString(), currentUserId, tag, isLinkGenerated);
        }

        /// <summary>
        /// Creates the forum through sp_CreateForum and then saves an Item record under the new id.
        /// It returns the new id, or Guid.Empty when the procedure returns a non-zero code. title,
        /// titleForLearners, tag and isLinkGenerated reach only the Item record, not the procedure.
        /// </summary>
        public static Guid New(
            Guid mandator_id, 
            Guid parent_id,
            String title,
            int language_id,
            String titleForLearners,
            BODependencies.DependencyTypeId dependencyType_id,
            int remindTutorsKind,
            string remindReceipients,
            string recipientsNotifications,
            int? currentUserId,
            string tag = null,
            bool isLinkGenerated = false)
        {
          // For parent_id, remindReceipients and currentUserId, an empty or null value becomes a
          // typed parameter whose Value is never set. SqlClient sends such a parameter as DEFAULT,
          // so the procedure's own default applies instead of an explicit value.
          List<SqlParameter> p = new List<SqlParameter>
          {
            new SqlParameter("@mandator_id", mandator_id),

            (parent_id.Equals(Guid.Empty)) ?
            new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier) :
            new SqlParameter("@parent_id", parent_id),

            new SqlParameter("@dependencyType_id", (int)dependencyType_id),

            new SqlParameter("@remind_admins", remindTutorsKind),
            
            (remindReceipients != null) ?
            new SqlParameter("@remind_receipients", remindReceipients) :
            new SqlParameter("@remind_receipients", SqlDbType.NVarChar),
            
            (currentUserId != null) ?
            new SqlParameter("@current_user_id", currentUserId):
            new SqlParameter("@current_user_id", SqlDbType.Int)
          };

          // Output parameter that carries the new forum id back. It is read only after a zero
          // return code and is cast straight to Guid.
          SqlParameter param = new SqlParameter("@forum_id", Guid.Empty);
          param.Direction = ParameterDirection.Output;
          p.Add(param);
          
          // The parameter is left out entirely when the string is null or empty. A non-numeric
          // string makes int.Parse throw FormatException before any database call is made.
          if(!String.IsNullOrEmpty(recipientsNotifications))
          {
            p.Add(new SqlParameter("@recipientsNotifications", int.Parse(recipientsNotifications)));
          }
            
          DbAccess dbAccess = new DbAccess();

          try
          {
            // A return code of 0 means success. Any other code skips the Item save and falls
            // through to return Guid.Empty after the connection is closed.
            int retCode = dbAccess.Execute("sp_CreateForum", p);

            if (retCode == 0)
            {
                // The Item fields set below are identical to those set in Update, apart from the
                // id source. Keep the two blocks in step, or a forum's item record will change
                // shape depending on whether it was last created or last edited.
                Guid id = (Guid)param.Value;

                // save to Item type forum
                Item item = new Item();
                item.Id = id;
                item.ItemTypeId = 4;
                item.IsExternal = 0;
                item.LearningTypeId = null;
                item.LearningContent = null;
                item.CertificateId = null;
                item.IsAvailableForLearners = 1;
                item.IsVisibleInEducationCard = 1;
                item.Title = title;
                item.TitleForLearners = titleForLearners;
                item.Tag = tag;
                item.Description = null;
                item.EducationTime = 0;
                item.CanRescore = 0;
                item.CanRescoreAfterExpiration = 0;
                item.Override2ndAlertSpanWeeks = 0;
                item.OverrideAlertSpanMonths = 0;
                item.OverrideInitialMonths = 0;
                item.OverrideSpanMonths = 0;
                item.RequalificationPeriodType = 0;
                item.RequalificationSpanMonths = 0;
                item.IsLinkGenerated = isLinkGenerated;

                // This runs after sp_CreateForum has already returned success. If SaveItem throws,
                // the exception propagates after the finally block closes the connection, and the
                // forum created by the procedure is not rolled back here.
                BOItems.SaveItem(currentUserId, mandator_id, id, item);

                return id;
            }

          }
          finally
          {
            dbAccess.CloseConnection();
          }

          // Reached only when sp_CreateForum returned a non-zero code.
          return Guid.Empty;
        }

        /// <summary>
        /// This method deletes a forum physically
        /// </summary>
        /// <param name="forum_id"></param>
        /// <returns></returns>
        public static bool DeleteForumPhysical(Guid forum_id)
        {
            // An empty id returns false without opening a connection.
            if (forum_id.Equals(Guid.Empty))
            {
                return false;
            }

            List<SqlParameter> paramList = new List<SqlParameter>();
            paramList.Add(new SqlParameter("@forum_id", forum_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = new DataSet();
                // The result set is discarded; success is judged only by the return code being 0.
                int intRet = dbAccess.GetDataSetRows(out ds, "sp_DeleteForumPhysical", paramList);
                return (intRet == 0);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Updates a forum through sp_ChangeForum and, on success, rewrites its Item record. Only
        /// forum_id, remindTutorsKind, remindReceipients, currentUserId and recipientsNotifications
        /// go to the procedure. title, titleForLearners, tag, isLinkGenerated and mandator_id are
        /// used only for the Item save. Returns false for an empty id or a non-zero return code.
        /// </summary>
        public static bool Update(Guid forum_id,
            Guid mandator_id,
            String title,
            int language_id,
            String titleForLearners,
            int remindTutorsKind,
            string remindReceipients,
            string recipientsNotifications,
            int? currentUserId,
            string tag = null,
            bool isLinkGenerated = false)
        {
          if (forum_id.Equals(Guid.Empty))
          {
              return false;
          }

          // Same null handling as in New: null text or user id becomes a typed parameter with no
          // value, so the procedure's default applies.
          List<SqlParameter> paramList = new List<SqlParameter>
                                           {
                                               new SqlParameter("@forum_id", forum_id),
                                               new SqlParameter("@remind_admins", remindTutorsKind),
                                               (remindReceipients != null) ?
                                                   new SqlParameter("@remind_receipients", remindReceipients) :
                                                   new SqlParameter("@remind_receipients", SqlDbType.NVarChar),
                                               (currentUserId != null) ?
                                                   new SqlParameter("@current_user_id", currentUserId) :
                                                   new SqlParameter("@current_user_id", SqlDbType.Int),

                                           };

          // Same rule as in New: the parameter is omitted when the string is empty, and a
          // non-numeric string throws FormatException before the procedure is called.
          if (!String.IsNullOrEmpty(recipientsNotifications))
          {
            paramList.Add(new SqlParameter("@recipientsNotifications", int.Parse(recipientsNotifications)));
          }
          DbAccess dbAccess = new DbAccess();

          try
          {
            DataSet ds = new DataSet();
            int intRet = dbAccess.GetDataSetRows(out ds,"sp_ChangeForum", paramList);
            // Only a zero return code leads to the Item save. A failed change leaves the existing
            // item untouched.
            bool success = (intRet == 0);

            if(success)
            {
              // save to Item type forum
              Item item = new Item();
              item.Id = forum_id;
              item.ItemTypeId = 4;
              item.IsExternal = 0;
              item.LearningTypeId = null;
              item.LearningContent = null;
              item.CertificateId = null;
              item.IsAvailableForLearners = 1;
              item.IsVisibleInEducationCard = 1;
              item.Title = title;
              item.TitleForLearners = titleForLearners;
              item.Tag = tag;
              item.Description = null;
              item.EducationTime = 0;
              item.CanRescore = 0;
              item.CanRescoreAfterExpiration = 0;
              item.Override2ndAlertSpanWeeks = 0;
              item.OverrideAlertSpanMonths = 0;
              item.OverrideInitialMonths = 0;
              item.OverrideSpanMonths = 0;
              item.RequalificationPeriodType = 0;
              item.RequalificationSpanMonths = 0;
              item.IsLinkGenerated = isLinkGenerated;

              // Uses forum_id, the same id New used, as the item id. An exception here propagates
              // even though the procedure has already applied the change.
              BOItems.SaveItem(currentUserId, mandator_id, forum_id, item);
            }
            return success;
          }
          finally
          {
            dbAccess.CloseConnection();
          }
        }

        /// <summary>
        /// Lists forums for a mandator, user and dependency type through sp_GetForums. A non-zero
        /// return code throws DatabaseException. A dataset with no tables yields null instead of an
        /// empty table.
        /// </summary>
        public static DataTable Select(Guid mandator_id, int userId, BODependencies.DependencyTypeId dependencyType_id)
        {
            List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@mandator_id", mandator_id));
            p.Add(new SqlParameter("@intUserCn", userId));
            p.Add(new SqlParameter("@dependencyType_id", (int)dependencyType_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = null;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetForums", p);

                if (retCode != 0)
                    throw new DatabaseException("Error reading messages ", "sp_GetForums", retCode);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        #region Sorting enum for Forums
        public enum ForumSortOrder
        {
            CREATED_ASC, CREATED_DESC,
            TITLE_ASC, TITLE_DESC,
            TITLEFORLEARNERS_ASC, TITLEFORLEARNERS_DESC,
            CREATEDBY_ASC, CREATEDBY_DESC,
            MODIFIEDBY_ASC, MODIFIEDBY_DESC,
            MODIFIED_ASC, MODIFIED_DESC,
        }
        #endregion

        /// <summary>
        /// Returns one page of the forum list from sp_GetForumList and writes the total matching
        /// count into maxRecordsInDatabase through the ref parameter. cursorPos and recordsPerPage
        /// select the page. search_text and globalSearch are passed through DbUtil.WildcardSearch
        /// before being sent. targetGroupId and themeId are sent with a null Value when absent.
        /// </summary>
        public static DataTable Select(
            Guid mandator_id,
            AppUser currentUser,
            string search_filter,
            string search_text,
			BODependencies.DependencyTypeId dependencyType_id,
            ForumSortOrder sortOrder,
            int cursorPos,
            int? recordsPerPage,
            ref int maxRecordsInDatabase,
            int language_id,
            string globalSearch = null,
            int? targetGroupId = null,
            Guid? themeId = null)        
        {
            // Output parameter for the total row count. It is read after the call regardless of
            // whether a table came back.
            SqlParameter paramRecordsInDatabase = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            paramRecordsInDatabase.Direction = ParameterDirection.Output;

            // @tgm_user_id carries the current user's id only when listing target-group forums for
            // a user who lacks FcnIsAuthorizedForAllTGs. In every other case it is sent without a
            // value. currentUser is dereferenced only when dependencyType_id is TargetGroup, so a
            // null user works for the other dependency types.
            var paramList = new List<SqlParameter>
                                {
                                    new SqlParameter("@mandator_id", mandator_id),

                                    (dependencyType_id == BODependencies.DependencyTypeId.TargetGroup
                                     && !currentUser.HasFunction(Veldabex.Core.Enums.Function.FcnIsAuthorizedForAllTGs)) ?
                                        new SqlParameter("@tgm_user_id", currentUser.UserId) :
                                        new SqlParameter("@tgm_user_id", SqlDbType.Int),

                                    new SqlParameter("@search_filter", search_filter),
                                    new SqlParameter("@search_text", DbUtil.WildcardSearch(search_text, true, true, true)),
                                    new SqlParameter("@dependencyType_id", (int) dependencyType_id),
                                    new SqlParameter("@language_id", language_id),
                                    new SqlParameter("@sortOrder", (int) sortOrder),
                                    new SqlParameter("@cursorPos", cursorPos),
                                    new SqlParameter("@globalSearch", SqlDbType.NVarChar, 255)
                                        { Value = DbUtil.WildcardSearch(globalSearch, isColumnNvarchar: true, addLike: true, addLikeToEnd: true)},
                                    new SqlParameter("@targetGroupId", SqlDbType.Int) {Value = targetGroupId},
                                    new SqlParameter("@themeId", SqlDbType.UniqueIdentifier) {Value = themeId},
                                    paramRecordsInDatabase
                                };

            // A null recordsPerPage and a value of -1 are handled alike: the parameter is left
            // out, and the procedure falls back to its own default page size.
            if (recordsPerPage != null && recordsPerPage != -1)
            {
                paramList.Add(new SqlParameter("@recordsPerPage", recordsPerPage));
            }

            // DbAccess is disposed by the using block here, instead of the explicit
            // CloseConnection calls the other methods use.
            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetForumList", paramList);

                // Convert.ToInt32 returns 0 for a null Value but throws InvalidCastException if
                // the procedure leaves the output as DBNull.
                maxRecordsInDatabase = Convert.ToInt32(paramRecordsInDatabase.Value);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Loads a single forum row by id through sp_GetForum. A non-zero return code throws, and a
        /// missing row returns null. BuildForumLink and both reminder entry points depend on this
        /// method, so every link built costs one extra call.
        /// </summary>
        public static DataRow Select(Guid forum_id)
        {
            List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@forum_id", forum_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = null;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetForum", p);

                if (retCode != 0)
                    throw new DatabaseException("Error reading forum ", "sp_GetForum", retCode);

                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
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

        /// <summary>
        /// Adds one target-group assignment to a forum and returns true when
        /// sp_ApplyForumToTargetGroup returns 0.
        /// </summary>
        public static bool ApplyToTargetGroup(
			Guid forum_id,
			int targetGroup_id)
        {
            List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@forum_id", forum_id));
            p.Add(new SqlParameter("@targetgroup_id", targetGroup_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = new DataSet();
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_ApplyForumToTargetGroup", p);
                return retCode == 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Replaces all target-group assignments. It first calls RemoveFromTargetGroup with -1,
        /// which that method sends as a parameter without a value, and then assigns each given id.
        /// The removal's result is not included in the returned value. A null array after the
        /// removal returns true from the three-argument overload.
        /// </summary>
        public static bool SetTargetGroups(Guid message_id, int[] targetGroup_ids)
        {
            RemoveFromTargetGroup(message_id, -1);
            return SetTargetGroups(message_id, targetGroup_ids, null);
        }

        /// <summary>
        /// Removes the given target group associations of a forum and applies the given new ones
        /// </summary>
        /// <param name="message_id"></param>
        /// <param name="targetGroupAssign_ids"></param>
        /// <param name="targetGroupRemove_ids"></param>
        public static bool SetTargetGroups(Guid message_id, int[] targetGroupAssign_ids, int[] targetGroupRemove_ids)
        {
            // Failures accumulate through &= without stopping the loops, so every remaining id is
            // still tried. For example, with remove [1, 2] and assign [3], a failure on 2 still
            // lets 3 be applied, but the method returns false. Null arrays are skipped, and empty
            // arrays leave the result true.
            bool success = true;

            if (targetGroupRemove_ids != null)
            {
                foreach (int targetGroup_id in targetGroupRemove_ids)
                    success &= BOForums.RemoveFromTargetGroup(message_id, targetGroup_id);
            }
            if (targetGroupAssign_ids != null)
            {
                foreach (int targetGroup_id in targetGroupAssign_ids)
                    success &= BOForums.ApplyToTargetGroup(message_id, targetGroup_id);
            }
            return success;
        }

        public static bool RemoveFromTargetGroup(Guid forum_id, int targetGroup_id)
		{
			List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@forum_id", forum_id));

            p.Add((targetGroup_id >= 0) ?
                new SqlParameter("@targetgroup_id", targetGroup_id):
                new SqlParameter("@targetgroup_id", SqlDbType.Int));

            DbAccess dbAccess = new DbAccess();

			try
			{
                DataSet ds = new DataSet();
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_RemoveForumFromTargetGroup", p);
				return retCode == 0;
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Adds one theme assignment and returns true when sp_ApplyForumToTheme returns 0.
		/// </summary>
		public static bool ApplyToTheme(
            Guid forum_id,
            Guid theme_id)
		{
			List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@forum_id", forum_id));
            p.Add(new SqlParameter("@theme_id", theme_id));

			DbAccess dbAccess = new DbAccess();

			try
			{
                DataSet ds = new DataSet();
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_ApplyForumToTheme", p);
				return retCode == 0;
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

        /// <summary>
        /// Replaces all theme assignments. It calls RemoveFromTheme with Guid.Empty, which that
        /// method sends as a parameter without a value, and then applies each theme one by one. The
        /// removal's result is ignored. A null array returns true right after the removal, and a
        /// failed apply makes the result false while the loop continues.
        /// </summary>
        public static bool SetThemes(Guid forum_id, Guid[] theme_ids)
	    {
            RemoveFromTheme(forum_id, Guid.Empty);

            if (theme_ids == null) return true;
                  
            bool success = true;
            foreach (Guid theme_id in theme_ids)
                success &= BOForums.ApplyToTheme(forum_id, theme_id);
            
            return success;
	    }

        /// <summary>
        /// Guid.Empty becomes a UniqueIdentifier parameter with no value, so callers pass
        /// Guid.Empty to address no single theme.
        /// </summary>
        public static bool RemoveFromTheme(Guid forum_id, Guid theme_id)
		{
			List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@forum_id", forum_id));

            p.Add((theme_id != Guid.Empty) ?
                new SqlParameter("@theme_id", theme_id):
                new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier));

			DbAccess dbAccess = new DbAccess();

			try
			{
                DataSet ds = new DataSet();
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_RemoveForumFromTheme", p);
				return retCode == 0;
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

        public static DataTable GetTargetGroups(Guid forum_id, bool getAll, AppUser user)
        {
            List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@forum_id", forum_id));
            p.Add(new SqlParameter("@mandator_id", user.MandantId));
            p.Add(new SqlParameter("@intGetAllTargetGroups", getAll ? 1 : 0));
            p.Add((user != null && !user.HasFunction(Veldabex.Core.Enums.Function.FcnIsAuthorizedForAllTGs)) ?
                    new SqlParameter("@tgm_user_id", user.UserId) :
                    new SqlParameter("@tgm_user_id", SqlDbType.Int));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = null;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetTargetGroupsForForum", p);

                if (retCode != 0)
                    throw new DatabaseException("Error reading target group for messages ", "sp_GetTargetGroupsForForum", retCode);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }

        public static DataTable GetThemes(Guid forum_id, Guid mandator_id)
	    {
            List<SqlParameter> p = new List<SqlParameter>();

            if (forum_id != Guid.Empty)
                p.Add(new SqlParameter("@forum_id", forum_id));

            p.Add(new SqlParameter("@mandator_id", mandator_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = null;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetThemesForForum", p);

                if (retCode != 0)
                    throw new DatabaseException("Error reading themes for messages ", "sp_GetThemesForForum", retCode);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
	    }

        /// <summary>
        /// Uses the GetDataSetRows overload that returns the DataSet directly, so no return code is
        /// checked. Only a missing table turns into null.
        /// </summary>
        public static DataTable SelectThreads(
            Guid forum_id,
            int user_id)
        {
            List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@forum_id", forum_id));
            p.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetForumThreads", p);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Thread listing without a user id; the same null-on-no-table rule applies.
        /// </summary>
        public static DataTable SelectThreads_New(
            Guid forum_id
            )
        {
            var p = new List<SqlParameter>
            {
                new SqlParameter("@forum_id", forum_id)
            };

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetForumThreads_New", p);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

	    /// <summary>
	    /// Loads the messages of one thread. returnBody is sent as 1 or 0, and sortOrder is passed
	    /// through as a plain int with no mapping. A non-zero return code throws DatabaseException.
	    /// Otherwise the first table is returned without checking that a table exists.
	    /// </summary>
	    public static DataTable SelectThreadMessages_New(
	        Guid thread_id,
            bool returnBody,
            int user_id,
            int sortOrder)
        {
            List<SqlParameter> p = new List<SqlParameter>(
                new[]
                {
                    new SqlParameter("@thread_id", thread_id),
                    new SqlParameter("@returnBody", returnBody ? 1 : 0),

                    new SqlParameter("@user_id", user_id),
                    new SqlParameter("@sortOrder", sortOrder)
                });

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetForumThreadMessages_New", p);

                if (retCode != 0)
                    throw new DatabaseException("Error reading messages ", "sp_GetForumThreadMessages_New", retCode);

                return ds.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Creates a thread and its first message in one call to sp_CreateForumThread_New. The new
        /// ids come back through the two out parameters, and the method returns true only on return
        /// code 0.
        /// </summary>
        public static bool NewThread_New(
            Guid forum_id,
            int userId,
            String title,
            String body,
            byte[] doc,
            String docName,
            out Guid threadId,
            out Guid messageId)
        {
	        // Both out values are set up front so they are defined on every return path, including
	        // the early return for a non-positive user id.
	        threadId = Guid.Empty;
            messageId = Guid.Empty;
	
            // A user id of 0 or below fails without touching the database.
            if (userId <= 0)
                return false;
	
            List<SqlParameter> p = new List<SqlParameter>();
	        p.Add(new SqlParameter("@forum_id", forum_id));
            p.Add(new SqlParameter("@intUserCn", userId));
            p.Add((title != null) ?
			      new SqlParameter("@title", title) :
			      new SqlParameter("@title", SqlDbType.NVarChar));
		    p.Add((body != null) ?
			      new SqlParameter("@body", body) :
			      new SqlParameter("@body", SqlDbType.NText));
	
            // Output parameter for the new thread id. It is read only on success and cast straight
            // to Guid.
            SqlParameter param = new SqlParameter("@thread_id", Guid.Empty);
            param.Direction = ParameterDirection.Output;
            p.Add(param);
            // The attachment is sent as an Image parameter whose Size matches the byte count, or 0
            // when there is no document. A null doc leaves Value null, which SqlClient sends as
            // DEFAULT. docName gets its Size from its character length in the same way.
            SqlParameter docParam = new SqlParameter("@doc", SqlDbType.Image);
            docParam.Size = (doc != null) ? doc.Length : 0;
            docParam.Value = doc;
            p.Add(docParam);
            SqlParameter docNameParam = new SqlParameter("@docName", SqlDbType.NVarChar);
            docNameParam.Size = (docName != null) ? docName.Length : 0;
            docNameParam.Value = docName;
            p.Add(docNameParam);

            // Second output parameter, carrying the id of the thread's first message.
            SqlParameter messageParam = new SqlParameter("@message_id", Guid.Empty);
	        messageParam.Direction = ParameterDirection.Output;
            p.Add(messageParam);
	
            DbAccess dbAccess = new DbAccess();
	
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_CreateForumThread_New", p);

                // Both out ids are filled only on success. On failure they stay Guid.Empty and the
                // method returns false.
                if (retCode == 0)
                {
                    threadId = (Guid)param.Value;
                    messageId = (Guid)messageParam.Value;
                    return true;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return false;
        }

	    public static Guid NewMessage_New(Guid forumThread_id, Guid parent_id, int userId, String title, String body,
		                            byte[] doc, String docName)
        {
	        if (forumThread_id.Equals(Guid.Empty))
                return Guid.Empty;
	
            if (userId <= 0)
                return Guid.Empty;
	
            List<SqlParameter> p = new List<SqlParameter>();
	        p.Add(new SqlParameter("@forumThread_id", forumThread_id));
            p.Add(new SqlParameter("@parent_id", parent_id));
            p.Add(new SqlParameter("@intUserCn", userId));
            p.Add((title != null) ?
			      new SqlParameter("@title", title) :
			      new SqlParameter("@title", SqlDbType.NVarChar));
		    p.Add((body != null) ?
			      new SqlParameter("@body", body) :
			      new SqlParameter("@body", SqlDbType.NText));

            // Output parameter for the new message id, read only when the return code is 0.
            SqlParameter param = new SqlParameter("@message_id", Guid.Empty);
            param.Direction = ParameterDirection.Output;
            p.Add(param);
            SqlParameter docParam = new SqlParameter("@doc", SqlDbType.Image);
            docParam.Size = (doc != null) ? doc.Length : 0;
            docParam.Value = doc;
            p.Add(docParam);
            SqlParameter docNameParam = new SqlParameter("@docName", SqlDbType.NVarChar);
            docNameParam.Size = (docName != null) ? docName.Length : 0;
            docNameParam.Value = docName;
            p.Add(docNameParam);
            p.Add(new SqlParameter("@intInternalCall", 1));
	
            DbAccess dbAccess = new DbAccess();
	        
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_CreateForumThreadMessage_New", p);

                if (retCode == 0)
                {
                    return (Guid)param.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        public static Guid UpdateForumThreadMessage(
            Guid message_id,
            String title,
            string body,
            int currentUserId)
        {
            if (message_id.Equals(Guid.Empty))
                return Guid.Empty;

            List<SqlParameter> p = new List<SqlParameter>();

            SqlParameter param = new SqlParameter("@message_id", message_id);
            p.Add(param);
            p.Add((title != null) ?
                      new SqlParameter("@title", title) :
                      new SqlParameter("@title", SqlDbType.NVarChar));
            p.Add((body != null) ?
                      new SqlParameter("@body", body) :
                      new SqlParameter("@body", SqlDbType.NText));
            p.Add(new SqlParameter("@current_user_id", currentUserId));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_ChangeForumThreadMessage", p);

                if (retCode == 0)
                {
                    return (Guid)param.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
		}

        /// <summary>
        /// Loads one message row. getDoc is passed through as an int, and SendEMailReminderReport
        /// passes 0. A non-zero return code throws, and no row returns null. ds.Tables[0] is
        /// indexed directly, so a dataset without tables throws.
        /// </summary>
        public static DataRow SelectThreadMessage_New(
			Guid message_id,
			int getDoc
			)
		{
            List<SqlParameter> p = new List<SqlParameter>(
                new[] { 
                    new SqlParameter("@message_id", message_id),
			        new SqlParameter("@getDoc", getDoc)
                });

            DbAccess dbAccess = new DbAccess();
	        
            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetForumThreadMessage_New", p);

                if (retCode != 0)
                    throw new DatabaseException("Error reading messages ", "sp_GetForumThreadMessage_New", retCode);

                if (ds.Tables[0].Rows.Count > 0)
                    return ds.Tables[0].Rows[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }

        public static Guid ForumMsgRead(Guid message_id, int user_id)
        {
            if (user_id <= 0)
                return Guid.Empty;

            List<SqlParameter> p = new List<SqlParameter>();

            SqlParameter param = new SqlParameter("@message_id", message_id);
            p.Add(param);
            p.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_ForumMsgRead", p);

                if (retCode == 0)
                {
                    return (Guid)param.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Returns per-thread message counts for a user from sp_GetForumThreadMessageCount. A
        /// non-zero return code throws a plain Exception rather than DatabaseException, and a
        /// dataset with no tables yields null.
        /// </summary>
        public static DataTable GetForumThreadMessageCount(
            Guid forum_id,
            int user_id
            )
        {
            List<SqlParameter> p = new List<SqlParameter>();
            p.Add(new SqlParameter("@forum_id", forum_id));
            p.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = null;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetForumThreadMessageCount", p);

                if (retCode != 0)
                    throw new Exception("sp_GetForumThreadMessageCount returned " + retCode.ToString());

                if (ds.Tables.Count == 0)
                    return null;

                return ds.Tables[0];
            }
            finally
            {
                if (dbAccess != null)
                    dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// The scalar result of sp_ForumMarkTopLevelEntriesRead is discarded, so the method returns
        /// 0 whenever the call does not throw.
        /// </summary>
        public static int MarkTopLevelEntriesRead(int user_id, Guid mandator_id)
        {
            List<SqlParameter> p = new List<SqlParameter>();
            p.Add(new SqlParameter("@user_id", user_id));
            p.Add(new SqlParameter("@mandator_id", mandator_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                dbAccess.ExecuteScalar("sp_ForumMarkTopLevelEntriesRead", p);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return 0;
        }

        /// <summary>
        /// Asks sp_IsForumMsgRead for a scalar and treats any value greater than 0 as read. A null
        /// scalar, an empty message id or a negative user id all give false. A user id of 0 is
        /// accepted here, unlike ForumMsgRead. The unboxing cast to int throws if the procedure
        /// returns any other numeric type.
        /// </summary>
        public static bool IsForumMegRead(Guid message_id, int user_id)
        {
            bool isRead = false;

            if (message_id.Equals(Guid.Empty) || user_id < 0)
                return false;

            List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@message_id", message_id));
            p.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                object messageCount = dbAccess.ExecuteScalar("sp_IsForumMsgRead", p);

                if(null !=  messageCount)
                {
                    if((int) messageCount > 0)
                    {
                        isRead = true;
                    }
                    else
                    {
                        isRead = false;
                    }
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return isRead;
        }

        public static Guid ForumDeleteMessage(Guid message_id, int user_id)
        {
            List<SqlParameter> p = new List<SqlParameter>();

            SqlParameter param = new SqlParameter("@message_id", message_id);
            p.Add(param);
            p.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_DeleteForumMessagePhysical", p);

                if (retCode == 0)
                {
                    return (Guid)param.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Same pattern as ForumDeleteMessage, but calls sp_DeleteForumMessagesPhysical and sends
        /// no user id.
        /// </summary>
        public static Guid ForumDeleteMessages(Guid message_id)
        {
            List<SqlParameter> p = new List<SqlParameter>();

            SqlParameter param = new SqlParameter("@message_id", message_id);
            p.Add(param);

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_DeleteForumMessagesPhysical", p);

                if (retCode == 0)
                {
                    return (Guid)param.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        public static bool IsNewMessage(int user_id)
        {
            int messageCount = 0;

            List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id });

            SqlParameter param = new SqlParameter("@messageCount", messageCount);
            param.Direction = ParameterDirection.InputOutput;
            p.Add(param);

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = null;
                int intRet = dbAccess.GetDataSetRows(out ds,"sp_ForumUserIsNewMessage", p);

                if (intRet != 0)
                    throw new Exception("sp_ForumUserIsNewMessage returned " + intRet.ToString());

                return ((int)param.Value > 0) ? true : false;
            }
            finally
            {
                if (dbAccess != null)
                    dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Sets the read date for all messages of a forum for one user. A non-zero return code
        /// throws a plain Exception, and nothing is returned.
        /// </summary>
        public static void UpdateMarkAllMsgRead(int user_id, Guid forum_id)
        {
            List<SqlParameter> p = new List<SqlParameter>();

            p.Add(new SqlParameter("@user_id", user_id));
            p.Add(new SqlParameter("@forum_id", forum_id));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = null;
                int intRet = dbAccess.GetDataSetRows(out ds, "sp_ForumUpdateAllMsgReadDate", p);

                if (intRet != 0)
                    throw new Exception("sp_ForumUpdateAllMsgReadDate returned " + intRet.ToString());
            }
            finally
            {
                if (dbAccess != null)
                    dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Message to inform user about new message in forum
        /// </summary>
        /// <param name="infoId"></param>
        /// <param name="appUser"></param>
        /// <returns></returns>
        public static string GetNewMessageInfoText(string infoId, AppUser appUser)
        {
            // Only the infoIds "NewForumTop" and "NewForum" are handled. Any other id, or a user
            // with no new messages, yields an empty string. Each matching call costs one
            // IsNewMessage database round trip before the resource string is looked up.
            string strRet = string.Empty;
            if (infoId == "NewForumTop" || infoId == "NewForum")
            {
                if (BOForums.IsNewMessage(appUser.UserId))
                {
                    strRet = appUser.ResourceString("LearnerDesktop.Navigation.Forum.New");
                }
            }
            return strRet;
        }

        /// <summary>
        /// Sends report mails about the forum's new threads and messages to the users and receipients
        /// according to the forum's notification parameters <c>RemindAdmins</c> and <c>RecipientsNotifications</c>.
        /// </summary>
        public static void SendEMailRemindersReport(
            Mandator mandator,
            string baseVeldabexUrl,
            Guid forumId,
            Dictionary<Guid, List<Guid>> forumThreadIds,
            Dictionary<Guid, List<Guid>> threadMessageIds,
            DateTime currentDate)
        {
            // Entry point for the scheduled report run of one forum. If the forum row is gone,
            // nothing is sent. forumThreadIds must contain forumId, and threadMessageIds must
            // contain each listed thread, because SendEMailReminderReport indexes both
            // dictionaries directly.
            DataRow forum = BOForums.Select(forumId);

            if (forum == null)
                return;

            // int.Parse on the column text throws FormatException if either column is DBNull,
            // because DBNull formats as an empty string. dependencyTypeId.Value likewise throws if
            // CommonHelper.GetInt yields null.
            int remindAdmins = int.Parse(forum["remind_admins"].ToString());
            int recipientsNotifications = int.Parse(forum["recipientsNotifications"].ToString());
            int? dependencyTypeId = CommonHelper.GetInt(forum["dependencyType_id"]);
            BODependencies.DependencyTypeId dependencyType = (BODependencies.DependencyTypeId)dependencyTypeId.Value;

            // The external link is built only when the mandator has an external base URL. Each
            // BuildForumLink call loads the forum row again to read its title.
            string forumLink = BuildForumLink(baseVeldabexUrl, forumId, mandator);
            string forumLink2 = string.IsNullOrEmpty(mandator.BaseExternalUrl) ?
                                    string.Empty :
                                    BuildForumLink(mandator.BaseExternalUrl, forumId, mandator);

            StopWatch watch = new StopWatch();

            // the report hours are 10:00 am and 3:00 pm
            bool outsideReportHours = currentDate.Hour != 10 && currentDate.Hour != 15;
            // outsideReportHours is true for every hour except 10 and 15. includeTGMsOrTutors is
            // true for a JobAt1000 forum outside those hours, or for a JobAt1500 forum inside
            // them. For example, remindAdmins 3 at 15:20 gives outside = false and include = true,
            // while remindAdmins 2 at 10:05 gives outside = false and include = false.
            bool includeTGMsOrTutors =
                (remindAdmins == (int)NotificationSendingTime.JobAt1000 && outsideReportHours)
                || (remindAdmins == (int)NotificationSendingTime.JobAt1500 && !outsideReportHours);
            // The user step runs on every off-hour run. During hours 10 and 15 it runs only when
            // includeTGMsOrTutors is true. In the 10:05 example with remindAdmins 2, no user mails
            // are sent at all.
            if (outsideReportHours || includeTGMsOrTutors)
            {
                SendEMailRemindersToUsers(mandator, null, baseVeldabexUrl, forumId, remindAdmins, false,
                    recipientsNotifications, forumLink, forumLink2, null, null, null, null, null, null, null,
                    forumThreadIds, threadMessageIds, outsideReportHours, includeTGMsOrTutors);
            }
            watch.EndTick(log, "SendEMailRemindersToUsers(...) - offline (report) took: ", 1000);

            // The remaining guards decide whether the explicit receipients list is mailed. This
            // guard ends the run when remindAdmins and the dependency type are both 0.
            if (remindAdmins == 0 && dependencyType == 0)
                return;

            // A JobAt1000 forum stops during the 10:00 and 15:00 runs, and a JobAt1500 forum stops
            // outside them. For example, remindAdmins 2 at 08:00 passes both checks, while
            // remindAdmins 3 at 08:00 returns on the next check.
            if (remindAdmins == (int)NotificationSendingTime.JobAt1000 && !outsideReportHours)
                return;

            if (remindAdmins == (int)NotificationSendingTime.JobAt1500 && outsideReportHours)
                return;

            // Forums with a dependency type above 0 stop here when recipientsNotifications is 0.
            if ((dependencyType > 0) && recipientsNotifications == 0)
                return;

            // send the mail to the forum receipients only if forum is configured to notify by report
            if (remindAdmins > 1)
            {
                // Sends report mails to each address in the forum's remind_receipients column.
                // isAnnounce is false, and the announcement-only arguments are null.
                SendEMailRemindersToForumReceipients(mandator, null, baseVeldabexUrl, forumId, false,
                    forum["remind_receipients"].ToString(), forumLink, forumLink2,
                    null, null, null, null, null, null, null, forumThreadIds, threadMessageIds);

                watch.EndTick(log, "SendEMailRemindersToForumReceipients(...) - offline (report) took: ", 1000);
            }
            watch = new StopWatch();
        }

        /// <summary>
        /// Sends a mail about a new thread or posting to the users and receipients of the forum,
        /// according to the forum's notification parameters <c>RemindAdmins</c> and <c>RecipientsNotifications</c>.
        /// </summary>
        public static void SendEMailRemindersNow(
            Mandator mandator,
            string excludeMail,
            string baseVeldabexUrl,
            Guid forumId,
            Guid threadId,
            Guid messageId,
            string entrySubject,
            string entryText,
            string entryCreator,
            string authorPhone,
            string authorMail,
            DateTime entryCreated)
        {
            // Entry point for an immediate notification about a new thread or posting. excludeMail
            // is skipped in both recipient loops, compared by exact string equality. The forum row
            // supplies the recipient type, the reminder interval and the dependency type.
            DataRow forum = BOForums.Select(forumId);

            if (forum == null)
                return;

            ForumNotificationRecipientType recipientsNotifications = ForumNotificationRecipientType.TargetGroupAuthorized;
            CommonHelper.TryParseEnum(forum[Columns.RecipientsNotifications], out recipientsNotifications);

            ForumNotificationInterval remindAdmins = CommonHelper.ParseEnum<ForumNotificationInterval>(forum[Columns.RemindAdmins], true);
            BODependencies.DependencyTypeId dependencyTypeId = CommonHelper.ParseEnum<BODependencies.DependencyTypeId>(forum[Columns.DependencyTypeId], true);

            // Since e-mail-service may be in different LAN do generate links to
            // different base URLs for internal and external use
            string forumLinkExternal = string.Empty;
            string entrySubjectExternal = string.Empty;
            string forumLink = BuildForumLink(baseVeldabexUrl, forumId, mandator);
            string entrySubjectLink;

            // Both branches build entrySubjectLink from baseVeldabexUrl in the same way; they
            // differ only in whether the external forum and entry links are filled. Each
            // BuildEntryLink call with a non-empty messageId makes a database lookup for the root
            // message.
            if (!string.IsNullOrEmpty(mandator.BaseExternalUrl))
            {
                entrySubjectLink = BuildEntryLink(baseVeldabexUrl, forumId, threadId, messageId, entrySubject, mandator);
                forumLinkExternal = BuildForumLink(mandator.BaseExternalUrl, forumId, mandator);
                entrySubjectExternal = BuildEntryLink(mandator.BaseExternalUrl, forumId, threadId, messageId, entrySubject, mandator);
            } else
            {
                // Store only one link
                entrySubjectLink = BuildEntryLink(baseVeldabexUrl, forumId, threadId, messageId, entrySubject, mandator);
                forumLinkExternal = string.Empty;
                entrySubjectExternal = string.Empty;
            }
            StopWatch watch = new StopWatch();

            // Users are always mailed first, with isAnnounce true, so
            // GetUsersForForumNotifications receives isReport = false. Daily subscribers, target
            // group managers and tutors are all included, and target group managers are then
            // filtered per row by recipientsNotifications. entryCreated is passed as a value,
            // which the announcement path requires because it reads entryCreated.Value.
            SendEMailRemindersToUsers(mandator, excludeMail, baseVeldabexUrl, forumId, 1, true,
                (int)recipientsNotifications, forumLink, forumLinkExternal, entrySubjectLink, entrySubjectExternal,
                entryText, entryCreator, authorPhone, authorMail, entryCreated, null, null, true, true);

            watch.EndTick(log, "SendEMailRemindersToUsers(...) - immediately took: ", 1000);

            // exit if the forum is not configured to notify by ASAP
            if (remindAdmins != ForumNotificationInterval.ASAP)
                return;

            // Reached only for ASAP forums. Receipients are mailed when the forum has dependency
            // type 0 or a non-zero recipientsNotifications value.
            if (dependencyTypeId == 0 || recipientsNotifications != 0)
            {
                watch = new StopWatch();

                SendEMailRemindersToForumReceipients(mandator, excludeMail, baseVeldabexUrl, forumId, true,
                                                     forum["remind_receipients"].ToString(), forumLink, forumLinkExternal,
                                                     entrySubjectLink, entrySubjectExternal, entryText, entryCreator, authorPhone,
                                                     authorMail, entryCreated, null, null);
            }
            watch.EndTick(log, "SendEMailRemindersToForumReceipients(...) - immediately took: ", 1000);
        }

        /// <summary>
        /// Returns forums, threads and messages of a mandator within an optional date range from
        /// sp_GetForumsThreadsMessages. A null start or end is sent without a value, so the
        /// procedure default applies. onlyUnsentReminders is sent as a bit. A non-zero return code
        /// throws DatabaseException.
        /// </summary>
        public static DataTable SelectForumsThreadsMessages(
            Guid mandatorId,
            DateTime? dtStart,
            DateTime? dtEnd,
            bool onlyUnsentReminders)
        {
            List<SqlParameter> p = new List<SqlParameter>
            {
                new SqlParameter("@mandantId", mandatorId),

                (dtStart != null) ?
                    new SqlParameter("@startDT", dtStart.Value) :
                    new SqlParameter("@startDT", SqlDbType.DateTime),

                (dtEnd != null) ?
                    new SqlParameter("@endDT", dtEnd.Value) :
                    new SqlParameter("@endDT", SqlDbType.DateTime),

                new SqlParameter("@onlyUnsentReminders", onlyUnsentReminders)
            };

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds = null;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetForumsThreadsMessages", p);

                if (retCode != 0)
                    throw new DatabaseException("Error reading messages ", "sp_GetForumsThreadsMessages", retCode);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// Builds an HTML anchor to the forum page, with the forum title as HTML-encoded link text.
        /// The forum row is loaded first, and an unknown id returns an empty string. The result has
        /// the shape &lt;a
        /// href="{baseUrl}/Desktop.aspx?Room=Forums&amp;subroom=Forum&amp;id={forumId}&amp;mandator_id={mandatorId}&amp;forward=1&amp;navstate=&amp;it=1"&gt;Title&lt;/a&gt;.
        /// baseUrl is inserted without encoding.
        /// </summary>
        public static string BuildForumLink(string baseUrl, Guid forumId, Mandator mandator)
        {
            DataRow forum = BOForums.Select(forumId);

            if (forum == null)
                return String.Empty;

            StringBuilder strBuild = new StringBuilder("<a href=\"");
            strBuild.Append(baseUrl);
            strBuild.Append("/Desktop.aspx?Room=Forums&subroom=Forum");

            // The id and mandator_id pairs are appended only when present, so the fixed tail that
            // follows still starts with '&'.
            if (forumId != Guid.Empty)
            {
                strBuild.Append("&id=" + forumId.ToString());
            }
            if (mandator != null)
            {
                strBuild.Append("&mandator_id=" + mandator.Id.ToString());
            }

            strBuild.Append("&forward=1&navstate=&it=1\">");

            string forumTitle = forum["title"].ToString();

            strBuild.Append(System.Net.WebUtility.HtmlEncode(forumTitle));
            strBuild.Append("</a>");

            return strBuild.ToString();
        }

        /// <summary>
        /// Builds an HTML anchor to a forum entry, with the subject HTML-encoded as the link text.
        /// A non-empty messageId switches the subroom to ForumThread and renames the forum id key
        /// from id to forum_id. In that case message_id carries the thread's root message from
        /// GetParentMessage, and itemSelected carries the message itself. An empty messageId
        /// produces a Forum link with no database call.
        /// </summary>
        public static string BuildEntryLink(string baseUrl, Guid forumId, Guid threadId, Guid messageId, string subject, Mandator mandator)
        {
            StringBuilder strBuild = new StringBuilder("<a href=\"");
            strBuild.Append(baseUrl);

            string idLink = "id";
            string subroom = "Forum";

            // The "Forum" value assigned above is always replaced by the value GetForumRoom
            // returns.
            subroom = GetForumRoom(messageId);
            if (subroom.Equals("ForumThread"))
            {
                idLink = "forum_id";
            }
            strBuild.Append("/Desktop.aspx?Room=Forums&subroom=" + subroom);

            if (forumId != Guid.Empty)
                strBuild.Append("&" + idLink + "=" + forumId.ToString());
            if (threadId != Guid.Empty)
                strBuild.Append("&thread_id=" + threadId.ToString());
            if (messageId != Guid.Empty)
            {
                // Costs one sp_GetForumTheadMessageRoot call. If no root is found, the message's
                // own id is used.
                strBuild.Append("&message_id=" + GetParentMessage(messageId));
                strBuild.Append("&itemSelected=" + messageId.ToString());
            }
            if (mandator != null)
            {
                strBuild.Append("&mandator_id=" + mandator.Id.ToString());
            }

            strBuild.Append("&forward=1&navstate=&it=1");
            strBuild.Append("\">");

            strBuild.Append(System.Net.WebUtility.HtmlEncode(subject));
            strBuild.Append("</a>");

            return strBuild.ToString();
        }

        /// <summary>
        /// Returns the same query arguments as BuildEntryLink, but as a dictionary without the
        /// mandator id or the base URL. Ids are stored as Guid objects, except message_id, which is
        /// the string returned by GetParentMessage. Dictionary.Add would throw on a duplicate key,
        /// and the keys added here are all distinct.
        /// </summary>
        public static Dictionary<string, object> BuildEntryLinkParams(Guid forumId, Guid threadId, Guid messageId)
        {
            var strBuild = new Dictionary<string, object>();


            string idLink = "id";
            string subroom = "Forum";

            subroom = GetForumRoom(messageId);
            if (subroom.Equals("ForumThread"))
            {
                idLink = "forum_id";
            }

            if (forumId != Guid.Empty)
                strBuild.Add(idLink, forumId);
            if (threadId != Guid.Empty)
                strBuild.Add("thread_id", threadId);
            if (messageId != Guid.Empty)
            {
                strBuild.Add("message_id", GetParentMessage(messageId));
                strBuild.Add("itemSelected", messageId);
            }

            strBuild.Add("forward", "1");
            strBuild.Add("navstate", "");
            strBuild.Add("it", "1");
            return strBuild;
        }

        /// <summary>
        /// Looks up the root message of the thread containing messageId, passing an empty thread
        /// id. It returns that root's id as text, or falls back to messageId itself when there is
        /// no row or the id column is DBNull or empty. A message that is itself the root therefore
        /// maps to its own id either way.
        /// </summary>
        private static string GetParentMessage(Guid messageId)
        {
            var dt = SelectThreadRootMessage(Guid.Empty, messageId);
            if (dt != null &&
                !dt["id"].Equals(DBNull.Value) &&
                !string.IsNullOrEmpty(dt["id"].ToString()))
                return dt["id"].ToString();

            return messageId.ToString();
        }

        public static DataRow SelectThreadRootMessage(
            Guid threadId,
            Guid? messageId)
        {
            var p = new List<SqlParameter> { new SqlParameter("@thread_id", threadId) };
            if (messageId != null && messageId != Guid.Empty)
                p.Add(new SqlParameter("@message_id", messageId.Value));

            DbAccess dbAccess = new DbAccess();

            try
            {
                DataSet ds;
                int retCode = dbAccess.GetDataSetRows(out ds, "sp_GetForumTheadMessageRoot", p);

                if (retCode != 0)
                    throw new DatabaseException("Error reading messages ", "sp_GetForumTheadMessageRoot", retCode);

                if (ds.Tables[0].Rows.Count > 0)
                    return ds.Tables[0].Rows[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// A non-empty message id selects the ForumThread subroom, and an empty id selects Forum.
        /// BuildEntryLink and BuildEntryLinkParams both depend on these exact strings.
        /// </summary>
        private static string GetForumRoom(Guid messageId)
        {
            if (messageId != Guid.Empty)
            {
                return "ForumThread";
            }
            return "Forum";
        }

        /// <summary>
        /// Mails every user row returned for the forum. isAnnounce chooses between a single-entry
        /// announcement (SendEMailReminderNow) and a digest report (SendEMailReminderReport). The
        /// users query receives !isAnnounce as its isReport flag. notificationMode is accepted but
        /// never read here. The report path needs forumThreadIds and threadMessageIds, and the
        /// announcement path needs a non-null entryCreated.
        /// </summary>
        private static void SendEMailRemindersToUsers(Mandator mandator,
            string excludeMail, string baseVeldabexUrl,
            Guid forumId, int notificationMode, bool isAnnounce, 
            int recipientsNotifications,
            string forumNameLink, string forumNameLink2,
            string entrySubjectLink, string entrySubjectLink2, string entryText,
            string entryCreator, string authorPhone, string authorMail, DateTime? entryCreated,
            Dictionary<Guid, List<Guid>> forumThreadIds,
            Dictionary<Guid, List<Guid>> threadMessageIds,
            bool sendToDailySubscribedUsers,
            bool includeTGMsOrTutors)
        {
            StopWatch watch = new StopWatch();

            DataTable tableUsers = BOForums.GetUsersForForumNotifications(forumId, sendToDailySubscribedUsers, includeTGMsOrTutors, !isAnnounce);

            // A null table returns before any timing is logged.
            if (tableUsers == null)
                return;
            watch.EndTick(log, "Creating lookupUsers took: ", 500);

            watch = new StopWatch();
            int userCount = 0;
            int mailCount = 0;
            // userCount includes rows later skipped, while mailCount counts only rows handed to a
            // sender. Together they make up the "Sending to X of Y users" log line.
            foreach (DataRow row in tableUsers.Rows)
            {
                userCount++;

                // Exact, case-sensitive comparison against the email column. A null excludeMail
                // matches no row.
                if (row["email"].ToString().Equals(excludeMail))
                    continue;

                // Rows flagged as neither target group manager nor tutor get the learner
                // templates. Every other row gets the AdminForumReminder templates.
                if (!Convert.ToBoolean(row["isTGM"]) && !Convert.ToBoolean(row["isTutor"]))
                {
                    mailCount++;
                    if (isAnnounce)
                    {
                        SendEMailReminderNow(mandator, "Lernzentrum.Settings.ForumReminder.ANNOUNCE",
                                                Convert.ToInt32(row["user_id"]), row["firstname"].ToString(), row["lastname"].ToString(),
                                                row["email"].ToString(), int.Parse(row["language_id"].ToString()),
                                                forumNameLink, forumNameLink2, entrySubjectLink, entrySubjectLink2, entryText,
                                                entryCreated.Value, entryCreator, authorPhone, authorMail);
                    } else
                    {
                        SendEMailReminderReport(mandator, baseVeldabexUrl, "Lernzentrum.Settings.ForumReminder.REPORT",
                                                Convert.ToInt32(row["user_id"]), row["firstname"].ToString(), row["lastname"].ToString(),
                                                row["email"].ToString(), int.Parse(row["language_id"].ToString()), forumNameLink, forumId, forumThreadIds, threadMessageIds);
                    }
                }
                else
                {
                    // skip target group managers unless the forum notifies them
                    if (Convert.ToBoolean(row["isTGM"]) && recipientsNotifications != 0
                        && recipientsNotifications != 2)
                        continue;
                    // Target group managers are mailed only when recipientsNotifications is 0 or
                    // 2, while tutors who are not target group managers are always mailed. For
                    // example, an isTGM row with recipientsNotifications 1 is skipped, and the
                    // same row with 2 gets the admin template. A row flagged as both follows the
                    // target group manager rule.
                    mailCount++;
                    
                    if (isAnnounce)
                    {
                        SendEMailReminderNow(mandator, "Lernzentrum.Settings.AdminForumReminder.ANNOUNCE",
                                                Convert.ToInt32(row["user_id"]), row["firstname"].ToString(), row["lastname"].ToString(),
                                                row["email"].ToString(), int.Parse(row["language_id"].ToString()),
                                                forumNameLink, forumNameLink2, entrySubjectLink, entrySubjectLink2, entryText,
                                                entryCreated.Value, entryCreator, authorPhone, authorMail);
                    }
                    else
                    {
                        SendEMailReminderReport(mandator, baseVeldabexUrl, "Lernzentrum.Settings.AdminForumReminder.REPORT",
                                                Convert.ToInt32(row["user_id"]), row["firstname"].ToString(), row["lastname"].ToString(),
                                                row["email"].ToString(), int.Parse(row["language_id"].ToString()), forumNameLink, forumId, forumThreadIds, threadMessageIds);
                    }
                }
            }

            watch.EndTick(log, string.Format("Sending to {0} of {1} users took: ", mailCount, userCount), 1000);
        }

        /// <summary>
        /// Mails each address in the semicolon-separated receipients string, after trimming it.
        /// There is no user id and no name, and the mandator's default language is used. An empty
        /// or null string sends nothing. The template is always an AdminForumReminder one, either
        /// ANNOUNCE or REPORT depending on isAnnounce.
        /// </summary>
        private static void SendEMailRemindersToForumReceipients(Mandator mandator,
            string excludeMail, string baseVeldabexUrl,
            Guid forumId, bool isAnnounce, string receipients, 
            string forumNameLink, string forumNameLink2,
            string entrySubjectLink, string entrySubjectLink2, string entryText,
            string entryCreator, string authorPhone, string authorMail, DateTime? entryCreated,
            Dictionary<Guid, List<Guid>> forumThreadIds,
            Dictionary<Guid, List<Guid>> threadMessageIds)
        {
            if (String.IsNullOrEmpty(receipients))
                return;
            
            foreach(string mail in receipients.Split(new []{';'}))
            {
              if (mail.Equals(excludeMail)) 
                continue;

              if (isAnnounce)
              {
                SendEMailReminderNow(mandator, "Lernzentrum.Settings.AdminForumReminder.ANNOUNCE",
                      null, String.Empty, String.Empty, mail.Trim(), mandator.DefaultLanguageId,
                      forumNameLink, forumNameLink2, entrySubjectLink, entrySubjectLink2, entryText,
                      entryCreated.Value, entryCreator, authorPhone, authorMail);
              } else
              {
                SendEMailReminderReport(mandator, baseVeldabexUrl, "Lernzentrum.Settings.AdminForumReminder.REPORT",
                      null, String.Empty, String.Empty, mail.Trim(), mandator.DefaultLanguageId,
                      forumNameLink, forumId, forumThreadIds, threadMessageIds);
              }
            }
        }

        /// <summary>
        /// Returns the first table from sp_GetUsersForForumNotifications, or null.
        /// SendEMailRemindersToUsers reads the columns email, isTGM, isTutor, user_id, firstname,
        /// lastname and language_id from it, so the procedure must keep returning them.
        /// </summary>
        public static DataTable GetUsersForForumNotifications(
            Guid forumID,
            bool includeDailySubscribedUsers,
            bool includeTGMsOrTutors,
            bool isReport)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> p =
                new List<SqlParameter>(new[]
                                           {
                                               new SqlParameter("@forum_id", forumID),
                                               new SqlParameter("@includeDailySubscribedUsers", includeDailySubscribedUsers),
                                               new SqlParameter("@includeTGMsOrTutors", includeTGMsOrTutors),
                                               new SqlParameter("@isReport", isReport)
                                           });

            try
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetUsersForForumNotifications", p);

                return (ds != null && ds.Tables.Count > 0) ? ds.Tables[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Sends one announcement mail built from a ForumContext. HTML line breaks written as
        /// "&lt;br/&gt;" in the entry text become newlines. The creation date is formatted with the
        /// recipient's short date format, and the database clock supplies the context time. Any
        /// exception, including one from a null entryText, is caught and logged at Info level so
        /// the caller's loop continues with the next recipient.
        /// </summary>
        private static void SendEMailReminderNow(Mandator mandator, string codekey, int? userID,
            string recFirstname, string recLastname, string recEmail, int recLanguageId,
            string forumNameLink, string forumNameLink2,
            string entrySubjectLink, string entrySubjectLink2, string entryText,
            DateTime entryCreated,
            string entryAuthor, string authorPhone, string authorMail)
        {
            try
            {
                DateTime dtNow = Database.GetDatabaseTime();
                // A null userID becomes 0 inside AffectedUser, but the original nullable value is
                // still what SendEmail receives further down.
                ForumContext context = new ForumContext(
                  new AffectedUser(userID.HasValue ? userID.Value : 0, String.Empty, recLastname, recFirstname, recLanguageId, recEmail),
                  new ExecutingUser(entryAuthor, authorPhone, authorMail, mandator.Id),
                  new ForumData(forumNameLink, forumNameLink2),
                  new EntryData(entrySubjectLink, entrySubjectLink2, 
                                entryText.Replace("<br/>", "\n"),
                                DateRangeFormatter.FormatDateRange(entryCreated, null,
                                                             new Veldabex.Web.UI.Localization(recLanguageId, mandator.ResourceString).ShortDateOnlyFormat)),
                  dtNow, mandator.Id);

                // Only LanguageId is set on the recipient. The report sender sets UserId as well.
                MailRecipient recipient = new MailRecipient
                {
                    LanguageId = context.User.LanguageId,
                };

                var forumMailFactory = new ForumMailFactory();
                var mailSender = forumMailFactory.GetMailSender(codekey, context);

                //MailMgmt Send mail and save to database.
                mailSender.SendEmail(recipient, null, userID, null, null, null);
            }
            catch (Exception ex)
            {
                log.Info(
                    string.Format(
                        "BOForums.SendEMailReminderNow Mandator:{0}, RecipientName:{1}, RecipientEmail:{2},Exception Info:{3} ",
                        mandator,recFirstname + " " +recLastname,  recEmail,
                        ex.Message + ex.StackTrace));

            }
            
        }

        /// <summary>
        /// Builds a digest in two phases. First, every message of every thread of the forum is
        /// rendered with the matching SUBREPORT template and the results are concatenated. Then one
        /// mail is sent with the REPORT template, carrying that concatenated text. Only the second
        /// phase is inside try/catch. A missing dictionary key or a rendering failure in the first
        /// phase propagates to the caller and stops its loop over the remaining users.
        /// </summary>
        private static void SendEMailReminderReport(Mandator mandator, 
            string baseVeldabexUrl,
            string codekey, int? userID,
            string recFirstname, string recLastname, string recEmail, int recLanguageId, string forumNameLink, Guid forumId, Dictionary<Guid, List<Guid>> forumThreadIds, Dictionary<Guid, List<Guid>> threadMessageIds)
        {
            StringBuilder strSubReportBuilder = new StringBuilder();

            // Derives the per-message template key. For example,
            // "Lernzentrum.Settings.AdminForumReminder.REPORT" becomes
            // "Lernzentrum.Settings.AdminForumReminder.SUBREPORT".
            string subReportCodekey = codekey.Replace(".REPORT", ".SUBREPORT");
            // Both dictionary lookups use the indexer, so a forum or thread missing from the maps
            // throws KeyNotFoundException.
            foreach (Guid threadId in forumThreadIds[forumId])
            {
                foreach (Guid messageId in threadMessageIds[threadId])
                {
                    // Each message costs several database calls: this load, the forum reload
                    // inside BuildForumLink, and the root-message lookups inside the two
                    // BuildEntryLink calls.
                    DataRow message = BOForums.SelectThreadMessage_New(messageId, 0);

                    if (message == null)
                        continue;

                    // A title or body consisting only of "&nbsp;" is treated as empty, as is a
                    // DBNull value.
                    string title = string.Empty;
                    if (!message["title"].Equals(DBNull.Value))
                    {
                        title = message["title"].ToString();
                        if (title.Equals("&nbsp;"))
                        {
                            title = string.Empty;
                        }
                    }

                    // The name is assembled as surname followed by lastname. If the surname is
                    // DBNull, the result starts with a space, for example " Miller".
                    string creator = string.Empty;
                    if (!message["surname"].Equals(DBNull.Value))
                    {
                        creator = message["surname"].ToString();
                    }
                    if (!message["lastname"].Equals(DBNull.Value))
                    {
                        creator = string.Format("{0} {1}", creator, message["lastname"].ToString());
                    }

                    string body = string.Empty;
                    if (!message["body"].Equals(DBNull.Value))
                    {
                        body = string.Format("{0}", message["body"].ToString());
                        if (body.Equals("&nbsp;"))
                        {
                            body = string.Empty;
                        }
                    }

                    // A DBNull creation date falls back to DateTime.MinValue, which is then
                    // formatted like any other date.
                    DateTime created = DateTime.MinValue;
                    if (!message["created"].Equals(DBNull.Value))
                    {
                        created = (DateTime)message["created"];
                    }

                    string authorPhone = string.Empty;
                    string authorMail = string.Empty;

                    // These columns are optional in the procedure's result, so both their presence
                    // and their value are checked before reading.
                    if (message.Table.Columns.Contains("authorphone") && message["authorphone"] != DBNull.Value)
                        authorPhone = message["authorphone"].ToString();

                    if (message.Table.Columns.Contains("authormail") && message["authormail"] != DBNull.Value)
                        authorMail = message["authormail"].ToString();

                    AffectedUser user = new AffectedUser(userID.HasValue ? userID.Value : 0, String.Empty, recLastname, recFirstname, recLanguageId, recEmail);
                    ExecutingUser executor = new ExecutingUser(creator, authorPhone, authorMail, mandator.Id);
                    // The external forum and entry links are built from mandator.BaseExternalUrl
                    // without the emptiness check that SendEMailRemindersNow makes.
                    ForumData forum = new ForumData(forumNameLink, BuildForumLink(mandator.BaseExternalUrl, forumId, mandator));
                    EntryData entry = new EntryData(
                      BuildEntryLink(baseVeldabexUrl, forumId, threadId, messageId,
                        title, mandator),
                      BuildEntryLink(mandator.BaseExternalUrl, forumId, threadId, messageId,
                        title, mandator),
                      body.Replace("<br/>", "\n"),
                        DateRangeFormatter.FormatDateRange(created, null,
                                                     new Veldabex.Web.UI.Localization(recLanguageId, mandator.ResourceString).ShortDateOnlyFormat)
                    );

                    ForumContext context = new ForumContext(
                      user, executor, forum, entry, Database.GetDatabaseTime(), mandator.Id
                    );

                    MailRecipient recipient = new MailRecipient
                    {
                        LanguageId = user.LanguageId,
                        UserId = userID.HasValue ? userID.Value : 0
                    };

                    var forumMailFactory = new ForumMailFactory();
                    var mailSender = forumMailFactory.GetMailSender(subReportCodekey, context);
                    // The sender returned by the factory is cast to IMailContentReader to render
                    // only the body. If the sender does not implement that interface, the cast
                    // throws InvalidCastException. Bodies are separated by a blank line.
                    strSubReportBuilder.Append(((IMailContentReader)mailSender).GetMailMessageBody(recipient) + "\n\n");
                }
            }

            try
            {
                DateTime dtNow = Database.GetDatabaseTime();
                AffectedUser user = new AffectedUser(userID.HasValue ? userID.Value : 0, String.Empty, recLastname, recFirstname, recLanguageId, recEmail);
                ExecutingUser executor = new ExecutingUser(mandator.Id);
                // For the outer mail, the entry carries only today's date, formatted with the
                // recipient's short date format. Database time is fetched separately for this
                // value and for dtNow.
                EntryData entry = new EntryData(
                                                DateRangeFormatter.FormatDateRange(Database.GetDatabaseTime(), null,
                                                                             new Veldabex.Web.UI.Localization(recLanguageId, mandator.ResourceString)
                                                                                 .
                                                                                 ShortDateOnlyFormat)
                    );

                // The outer context has an empty ForumData and takes the collected sub-report text
                // as its last argument, so forum and entry details appear only inside the digest
                // body.
                ForumContext context = new ForumContext(
                  user, executor, new ForumData(), entry, dtNow, mandator.Id, strSubReportBuilder.ToString());

                MailRecipient recipient = new MailRecipient
                                              {
                                                  LanguageId = user.LanguageId,
                                                  UserId = userID.HasValue ? userID.Value : 0
                                              };

                var forumMailFactory = new ForumMailFactory();
                var mailSender = forumMailFactory.GetMailSender(codekey, context);

                //MailMgmt Send mail and save to database.
                mailSender.SendEmail(recipient, null, userID, null, null, null);
            }
            catch (Exception ex)
            {
                // Logged at Error level, while announcement failures are logged at Info.
                log.Error(string.Format("BOForums.SendEMailReminderReport Mandator:{0}, RecipientName:{1}, RecipientEmail:{2},Exception Info:{3} ",
                          mandator, recFirstname + " " + recLastname, recEmail, ex.Message + ex.StackTrace));
            }
        }

        /// <summary>
        /// Returns up to maxCount recent messages for a user within a mandator. The procedure
        /// receives the limit, and no return code is checked. A dataset without tables yields null.
        /// </summary>
        public static DataTable SelectLatestMessages(int user_id, Guid mandator_id, int maxCount)
        {
            DbAccess dbAccess = new DbAccess();


            List<SqlParameter> p = new List<SqlParameter>(new[]
                                                              {
                                                                  new SqlParameter("@user_id", user_id),
                                                                  new SqlParameter("@mandator_id", mandator_id),
                                                                  new SqlParameter("@maxCount", maxCount)
                                                              });

            try
            {
                DataSet ds = null;
                ds = dbAccess.GetDataSetRows("sp_GetLatestForumMessages", p);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        public static DataTable GetForumsForUser(int user_id, Guid mandator_id, int? targetGroup_id)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> p = new List<SqlParameter>();
            string sp = "dbo.sp_ForumGetForumsForUser";
            try
            {
                p.Add(new SqlParameter("@user_id", user_id));
                p.Add(new SqlParameter("@mandator_id", mandator_id));

                if (targetGroup_id != null)
                    p.Add(new SqlParameter("@targetGroup_id", targetGroup_id.Value));
                else
                    p.Add(new SqlParameter("@targetGroup_id", SqlDbType.Int));

                DataSet ds = dbAccess.GetDataSetRows(sp, p);

                if (ds.Tables.Count < 1)
                    return null;

                return ds.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Calls sp_ForumUserIsNewMessage directly (without using BOForums.IsNewMessage).
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public static int GetNewMessageCountForUser(int user_id)
        {
            // Calls the same procedure as IsNewMessage but returns the raw count. It goes through
            // Execute and reads the InputOutput parameter back through GetOutParam instead of the
            // parameter object. A non-zero return code throws an Exception that names the
            // procedure and the user.
            DbAccess dbAccess = new DbAccess();

            int messageCount = 0;
            string sp = "dbo.sp_ForumUserIsNewMessage";
            try
            {
                List<SqlParameter> p = new List<SqlParameter>();
                p.Add(new SqlParameter("@user_id", user_id));

                SqlParameter param = new SqlParameter("@messageCount", messageCount);
                param.Direction = ParameterDirection.InputOutput;
                p.Add(param);

                if (dbAccess.Execute(sp, p) != 0)
                    throw new Exception(
                        String.Format("Error in dbAccess - Procedure invoked: {0} for user {1}", sp, user_id));

                // The out value is unboxed straight to int, so a DBNull or a non-int value throws
                // InvalidCastException.
                messageCount = (int) dbAccess.GetOutParam(param.ParameterName);

                return messageCount;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the result of dbAccess.Execute for sp_ForumCalculateTotalAttachmentSize directly
        /// as the size, without the zero-means-success check the other Execute callers use.
        /// </summary>
        public static int CalculateTotalAttchmentsSizeForForum(Guid forum_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> p = new List<SqlParameter>();
            p.Add(new SqlParameter("@forum_id", forum_id));

            try
            {
                return dbAccess.Execute("sp_ForumCalculateTotalAttachmentSize", p);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public static DataTable GetLatestForumPosts(int user_id, Guid mandator_id, int records)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> p = new List<SqlParameter>();
            string sp = "sp_GetLatestForumPostings";
            try
            {
                p.Add(new SqlParameter("@user_id", user_id));
                p.Add(new SqlParameter("@mandator_id", mandator_id));
                p.Add(new SqlParameter("@maxRecords", records));

                DataSet ds = dbAccess.GetDataSetRows(sp, p);

                if (ds.Tables.Count < 1)
                    return null;

                return ds.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Gets the forum ID in the root node for a given forum ID in the TOC tree
        /// </summary>
        /// <param name="item_id">The forum ID in the TOC tree</param>
        /// <param name="mandator_id">Mandant ID, not verified</param>
        /// <returns>The ID in the foren table when found, <c>Guid.Empty</c> otherwise</returns>
        /// <remarks>This is usefull for any item in the TOC tree which may not be directly linked in the foren table.</remarks>
        public static Guid GetForumRootNode(string item_id, Guid mandator_id)
        {
            // Returns an id only when the procedure yields exactly one row. Zero rows or several
            // rows give Guid.Empty. The id column is parsed from its text form, so a value that is
            // not a GUID makes the Guid constructor throw FormatException. item_id is sent as the
            // string it is given.
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> p = new List<SqlParameter>();
            p.Add(new SqlParameter("@item_id", item_id));
            p.Add(new SqlParameter("@mandator_id", mandator_id));

            try
            {
                var ds = dbAccess.GetDataSetRows("sp_GetForumRootNode", p);

                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count == 1)
                    return (new Guid(ds.Tables[0].Rows[0]["id"].ToString()));

                return Guid.Empty;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #region isBlocked overrides
        /// <summary>
        /// Checks in the database whether the forum item is blocked for the given user
        /// </summary>
        public static bool IsBlockedForUser(int userId, Guid itemId)
        {
            // Calls fn_IsForumBlockedForUser through dbAccess.Execute with typed Int and
            // UniqueIdentifier parameters and treats any non-zero result as blocked.
            DbAccess dbAccess = new DbAccess();
            try
            {
                var dbReturn = dbAccess.Execute("fn_IsForumBlockedForUser", new List<SqlParameter>
                                                                         {
                                                                             new SqlParameter("@user_id", SqlDbType.Int) { Value = userId },
                                                                             new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId }
                                                                         });

                return dbReturn != 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion

	}
}
