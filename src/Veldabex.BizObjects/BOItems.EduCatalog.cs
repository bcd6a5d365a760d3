/*
 * Static helpers of the partial BOItems class for item administration and the education catalog.
 * They classify item types, read availability dates from data rows, and wrap stored procedures
 * that save an item, check tag uniqueness, and read or write an item's edu offers, modules, topic
 * areas, availability, excluded rating categories and recertification exclusions. Each database
 * method builds a SqlParameter list, uses its own DbAccess (or, in SaveItem, one built on a
 * caller's transaction), runs one procedure and closes the connection in a finally or using block.
 * SaveItem is the central write path: it fills a default right, trims titles, sends optional
 * values only when set, turns a version conflict into an exception and clears cached search
 * results for the saved id. Several readers return null when no result table comes back, while
 * others return an empty list or dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Transactions;
using System.Web.UI;
using Veldabex.BizObjects;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.Core.Output;
using Veldabex.DataAccess;
using Veldabex.Utils;
using WELRODOR.Utils.Reflections;
using static Dapper.SqlMapper;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public sealed partial class BOItems : IItemData
    {
        public const int DEFAULT_LANG = 1031;

        /// <summary>
        /// Visszaadja azon itemType-okat, amelyek értékelhetők (pl. thema)
        /// </summary>
        public static List<ItemType> ScorableItemTypes
        {
            // The list is built once, on first access, from every ItemType value for which
            // IsItemTypeWithStatus is true. Each call returns that same list instance, so a caller
            // that changes it changes it for all later callers.
            get { return BOItems._scoreableItemTypes.Value; }
        }

        /// <summary>
        /// Accepts either the numeric value or the member name of an ItemType. A numeric string is
        /// cast without checking that the number is a defined member, so "999" returns
        /// (ItemType)999 instead of throwing.
        /// </summary>
        public static ItemType ParseItemType(string itemType)
        {
            try
            {
                return (ItemType)int.Parse(itemType);
            }
            catch { }

            // Any parse failure above is swallowed and the string is then treated as a member
            // name. IsDefined matches names case-sensitively, so "Test" passes and "test" gets
            // ArgumentOutOfRangeException. A null string fails int.Parse and then makes IsDefined
            // throw ArgumentNullException.
            if (!Enum.IsDefined(typeof(ItemType), itemType))
            {
                throw new ArgumentOutOfRangeException(string.Format("{0} is not a valid ItemType", itemType));
            }
            return (ItemType)Enum.Parse(typeof(ItemType), itemType);
        }

        /// <summary>
        /// True for the seven listed item types, which carry a per-user status; BOItems.cs uses
        /// this predicate to build ScorableItemTypes.
        /// </summary>
        public static bool IsItemTypeWithStatus(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Test:
                case ItemType.Theme:
                case ItemType.Training:
                case ItemType.Poll:
                case ItemType.Document:
                case ItemType.TrainingTitle:
                case ItemType.Video:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// The same seven types as IsItemTypeWithStatus. Any type outside the switch, including
        /// values not defined in the enum, gives false.
        /// </summary>
        public static bool IsItemTypeWithDependencies(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Test:
                case ItemType.Theme:
                case ItemType.Training:
                case ItemType.Poll:
                case ItemType.Document:
                case ItemType.TrainingTitle:
                case ItemType.Video:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the icon cell for admin lists. For Video, the label is looked up under the key
        /// AdminTool.General.Lists.ItemType.Video, and the result is an empty div with the classes
        /// TypeColumn and VideoType whose title attribute shows that label.
        /// </summary>
        public static string GetAdminFormatedItemType(ItemType type, Func<string, string> langSetMapper)
        {
            string ItemType = langSetMapper($"AdminTool.General.Lists.ItemType.{type.ToString()}");

            return $"<div class='TypeColumn {type}Type' title='{ItemType}'></div>";
        }

        /// <summary>
        /// Decides from an item row whether its availability window excludes the current moment,
        /// comparing against database time rather than the web server's clock. Either column may be
        /// absent or DBNull; a missing or null bound sets no limit on that side.
        /// </summary>
        public static bool IsDisabledByDate(DataRow testRow)
        {
            // Shortcut for when both columns exist and both are null: the item is open-ended, so
            // it is never disabled and database time is not queried.
            if (testRow.Table.Columns.Contains("availableFrom") && testRow.Table.Columns.Contains("availableTo")
                && System.DBNull.Value.Equals(testRow["availableFrom"]) && System.DBNull.Value.Equals(testRow["availableTo"]))
            {
                return false;
            }

            if (testRow.Table.Columns.Contains("availableFrom"))
            {
                if (!System.DBNull.Value.Equals(testRow["availableFrom"]))
                {
                    var availableFromDate = (DateTime)testRow["availableFrom"];
                    // Window not yet open: with availableFrom set to tomorrow, now has fewer ticks
                    // and the row counts as disabled. Database time is fetched separately for each
                    // bound that gets checked.
                    if (Database.GetDatabaseTime().Ticks < availableFromDate.Ticks)
                        return true;
                }
            }

            if (testRow.Table.Columns.Contains("availableTo"))
            {
                if (!System.DBNull.Value.Equals(testRow["availableTo"]))
                {
                    var availableToDate = (DateTime)testRow["availableTo"];
                    // Window already closed, because availableTo lies before now. Equal ticks on
                    // either bound still count as available.
                    if (Database.GetDatabaseTime().Ticks > availableToDate.Ticks)
                        return true;
                }
            }

            return false;
        }

        public static bool IsUniqueItemTag(string tag, Guid item_id, Guid mandator_id)
        {
            return IsUniqueItemTag(tag, item_id, mandator_id, null);
        }

        private static bool IsUniqueItemTag(string tag, Guid item_id, Guid mandator_id, int? version)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@tag", tag));
            parameters.Add(new SqlParameter("@excluded_id", item_id));
            if (version.HasValue)
            {
                parameters.Add(new SqlParameter("@version", version.Value));
            }

            try
            {
                // A return value of 1 means the tag is taken; any other value, including 0, is
                // treated as unique.
                if (dbAccess.Execute("sp_IsItemUniqueTag", parameters) == 1)
                {
                    return false;
                }
            }
            finally
            {
                // The connection is closed even when Execute throws; the exception then reaches
                // the caller instead of a result of true.
                dbAccess.CloseConnection();
            }

            return true;
        }

        /// <summary>
        /// Reads the edu offers assigned to an item as seen by currentUser in the mandator.
        /// forceAccess grants the all-items view even when the user lacks
        /// FcnIsAuthorizedForAllItems.
        /// </summary>
        public static DataTable GetAssignedEduOffers(Guid itemId, Mandator currentMandator, IAppUser currentUser, bool forceAccess = false)
        {
            List<SqlParameter> parameters = new List<SqlParameter>()
            {
                new SqlParameter("@item_id", itemId),
                new SqlParameter("@mandator_id", currentMandator.Id),
                new SqlParameter("@multimandator", currentMandator.TrainingsMultiMandator),
                new SqlParameter("@currentUser_id", SqlDbType.Int) {  Value = currentUser.UserId },
                new SqlParameter("@currentUserIsAuthorizedForAllItems", SqlDbType.Bit) {  Value = forceAccess || currentUser.HasFunction(Veldabex.Core.Enums.Function.FcnIsAuthorizedForAllItems) }
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetItemAssignedEduOffers", parameters);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }

            // When the first call returns no table, the same parameter list is sent once more
            // through the private overload, which returns that call's first table or null.
            return GetAssignedEduOffers(parameters);
        }

        private static DataTable GetAssignedEduOffers(List<SqlParameter> sqlParameters)
        {
            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetItemAssignedEduOffers", sqlParameters);
                // Null when the call gives no DataSet or a DataSet without tables; otherwise the
                // first table.
                return dataSet?.Tables.Count > 0 ? dataSet.Tables.OfType<DataTable>().FirstOrDefault() : null;
            }
        }

        /// <summary>
        /// Reads the edu-catalog topic areas the item is assigned to, passing both languageId and
        /// fallbackLanguageId to the procedure. Returns null when no table comes back.
        /// </summary>
        public static DataTable GetItemAssignedTopicAreasForEduCatalog(Guid itemId, Guid mandatorId, int languageId, int fallbackLanguageId)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@itemId", itemId));
            parameters.Add(new SqlParameter("@mandatorId", mandatorId));
            parameters.Add(new SqlParameter("@languageId", languageId));
            parameters.Add(new SqlParameter("@fallbackLanguageId", fallbackLanguageId));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetItemAssignedEduCatalogTopicAreas", parameters);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }

                return null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Reads the item's modules for currentUser. The all-items flag comes only from the user's
        /// FcnIsAuthorizedForAllItems function, with no forceAccess override as in
        /// GetAssignedEduOffers. Returns null without a table.
        /// </summary>
        public static DataTable GetAssignedModules(Guid itemId, Mandator currentMandator, IAppUser currentUser)
        {
            List<SqlParameter> parameters = new List<SqlParameter>()
            {
                new SqlParameter("@item_id", itemId),
                new SqlParameter("@mandator_id", currentMandator.Id),
                new SqlParameter("@multimandator", currentMandator.TrainingsMultiMandator),
                new SqlParameter("@currentUser_id", SqlDbType.Int) {  Value = currentUser.UserId },
                new SqlParameter("@currentUserIsAuthorizedForAllItems", SqlDbType.Bit) {  Value = currentUser.HasFunction(Veldabex.Core.Enums.Function.FcnIsAuthorizedForAllItems) }
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetItemModules", parameters);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same procedure as GetAssignedModules without a real user. It sends user id 0
        /// with the all-items flag set to true, the values an authorized-for-all caller would
        /// supply.
        /// </summary>
        public static DataTable GetAllAssignedModules(Guid itemId, Mandator currentMandator)
        {
            // Parameters add
            List<SqlParameter> parameters = new List<SqlParameter>()
            {
                new SqlParameter("@item_id", itemId),
                new SqlParameter("@mandator_id", currentMandator.Id),
                new SqlParameter("@multimandator", currentMandator.TrainingsMultiMandator),
                new SqlParameter("@currentUser_id", SqlDbType.Int) {  Value = 0 },
                new SqlParameter("@currentUserIsAuthorizedForAllItems", SqlDbType.Bit) {  Value = true }
            };

            // Call database
            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetItemModules", parameters);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }

            return null;
        }

        public static Guid SaveItem(int? currentUser_id, Guid mandator_id, Guid? item_id, Veldabex.Core.DTO.Item item, int? versionToUpdate = null, SqlTransaction transaction = null)
        {
            Guid ret = Guid.Empty;

            if (!item_id.HasValue)
            {
                // Only an item without an id and without an explicit global right gets a default:
                // the mandator's default item-authorization value for this item type. The caller's
                // item object is changed.
                if (!item.RightGlobal.HasValue)
                {
                    item.RightGlobal = (int)BOMandator.GetMandator(mandator_id).VeldabexSettings.AdminTool.DefaultValues.ItemAuthorization.GetGlobalValue((ItemType)item.ItemTypeId);
                }
            }

            item_id = WELRODOR.Utils.CommonHelper.MakeNullable(item_id);
            // Parameters add
            DbAccess dbAccess = transaction != null ? new DbAccess(transaction.Connection, transaction) : new DbAccess();

            // Limit very long title and titleForLearners (they might come from SCORM)
            if (item.Title != null && item.Title.Length > 254)
                item.Title = item.Title.Substring(0, 254);

            // Like Title above, a 300-character TitleForLearners keeps its first 254 characters.
            // The caller's item object is edited in place, and a null title is left alone.
            if (item.TitleForLearners != null && item.TitleForLearners.Length > 254)
                item.TitleForLearners = item.TitleForLearners.Substring(0, 254);

            // These edu-catalog values are always added to the list, whatever their value. Many of
            // the values below are added only when present, so the procedure's own defaults apply
            // to the rest.
            List<SqlParameter> parameters = new List<SqlParameter>()
            {

                // EduCatalog & Eduoffer FIX PARAMETERS
                new SqlParameter("@isAvailableForEduCatalog", SqlDbType.Bit) { Value = item.IsAvailableForEduCatalog },
                new SqlParameter("@isRestrictedByTargetGroup", SqlDbType.Bit) { Value = item.IsRestrictedByTargetGroup },
                new SqlParameter("@costs", SqlDbType.Decimal) { Value = item.Costs },
                new SqlParameter("@cancellationPolicy", SqlDbType.NVarChar) { Value = item.CancellationPolicy },
                new SqlParameter("@requirements", SqlDbType.NVarChar) { Value = item.Requirements },
                new SqlParameter("@contact_id", SqlDbType.UniqueIdentifier) { Value = item.ContactId },
                new SqlParameter("@isPermissionRequired", SqlDbType.Bit) { Value = item.IsPermissionRequired },
                new SqlParameter("@ratingReminderWeeks", SqlDbType.Int) { Value = item.RatingReminderWeeks },
                new SqlParameter("@infoUrl", SqlDbType.NVarChar) { Value = item.InfoUrl },
                };

            if (item.MaximumParticipants != null)
                parameters.Add(new SqlParameter("@maximumParticipants", item.MaximumParticipants.Value));

            // EduCatalog & Eduoffer FIX PARAMETERS END
            if (currentUser_id != null)
                parameters.Add(new SqlParameter("@current_user_id", currentUser_id.Value));

            parameters.Add(new SqlParameter("@mandator_id", mandator_id));

            if (item_id.HasValue)
                parameters.Add(new SqlParameter("@item_id", item_id.Value));

            parameters.Add(new SqlParameter("@itemType_id", item.ItemTypeId));

            parameters.Add(new SqlParameter("@isExternal", item.IsExternal));

            if (item.LearningTypeId != null)
            {
                parameters.Add(
                    new SqlParameter("@learningType_id", item.LearningTypeId.Value));
            }

            if (item.LearningContent != null)
            {
                parameters.Add(new SqlParameter("@learningContent", item.LearningContent));
            }

            parameters.Add(new SqlParameter("@hasEducationTimePrecondition", item.HasEducationTimePrecondition));

            // A reminder template is sent only when its id is not Guid.Empty; an empty id leaves
            // the parameter out.
            if (item.FirstReminderVariantTemplateId != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@firstReminderVariantTemplate_id", item.FirstReminderVariantTemplateId));
            }

            if (item.SecondReminderVariantTemplateId != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@secondReminderVariantTemplate_id", item.SecondReminderVariantTemplateId));
            }

            if (item.ExpirationReminderVariantTemplateId != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@expirationReminderVariantTemplate_id", item.ExpirationReminderVariantTemplateId));
            }

            // The begin reminder is nullable, and both null and Guid.Empty omit the parameter.
            if (item.BeginReminderVariantTemplateId.HasValue)
            {
                if (item.BeginReminderVariantTemplateId != Guid.Empty)
                {
                    parameters.Add(new SqlParameter("@beginReminderVariantTemplate_id", item.BeginReminderVariantTemplateId));
                }
            }

            // Unlike the reminders, a missing certificate is sent explicitly as Guid.Empty, so
            // @certificate_id is always part of the call.
            if (item.CertificateId != null)
            {
                parameters.Add(new SqlParameter("@certificate_id", item.CertificateId.Value));
            }
            else
            {
                parameters.Add(new SqlParameter("@certificate_id", Guid.Empty));
            }

            if (item.Tag != null)
            {
                parameters.Add(new SqlParameter("@tag", item.Tag));
            }

            parameters.Add(new SqlParameter("@isAvailableForLearners", item.IsAvailableForLearners));
            parameters.Add(new SqlParameter("@isVisibleInEducationCard", item.IsVisibleInEducationCard));
            parameters.Add(new SqlParameter("@title", item.Title));

            if (item.LanguageId != null)
            {
                parameters.Add(new SqlParameter("@language_id", item.LanguageId.Value));
            }

            if (item.TitleForLearners != null)
            {
                parameters.Add(new SqlParameter("@titleForLearners", item.TitleForLearners));
            }

            if (item.Description != null)
            {
                parameters.Add(new SqlParameter("@description", item.Description));
            }

            parameters.Add(new SqlParameter("@educationTime", item.EducationTime));
            parameters.Add(new SqlParameter("@canRescore", item.CanRescore));
            parameters.Add(new SqlParameter("@canRescoreAfterExpiration", item.CanRescoreAfterExpiration));

            if (item.OverrideInitialMonths != null)
            {
                parameters.Add(new SqlParameter("@overrideInitialMonths", item.OverrideInitialMonths.Value));
            }

            if (item.OverrideSpanMonths != null)
            {
                parameters.Add(new SqlParameter("@overrideSpanMonths", item.OverrideSpanMonths.Value));
            }

            if (item.OverrideAlertSpanMonths != null)
            {
                parameters.Add(new SqlParameter("@overrideAlertSpanMonths", item.OverrideAlertSpanMonths.Value));
            }

            if (item.Override2ndAlertSpanWeeks != null)
            {
                parameters.Add(new SqlParameter("@override2ndAlertSpanWeeks", item.Override2ndAlertSpanWeeks.Value));
            }

            // Span months are sent only for requalification period type 2, and then only if set.
            // For any other period type, a RequalificationSpanMonths value is dropped.
            if (item.RequalificationPeriodType != null)
            {
                parameters.Add(new SqlParameter("@requalificationPeriodType", item.RequalificationPeriodType.Value));
                if (item.RequalificationPeriodType.Value == 2)
                {
                    if (item.RequalificationSpanMonths != null)
                    {
                        parameters.Add(new SqlParameter("@newCreditPointsSpanMonths", item.RequalificationSpanMonths.Value));
                    }
                }
            }

            // Passing the version the editor started from lets sp_SaveItem answer with -1 on a
            // conflict, which is turned into an exception below.
            if (versionToUpdate.HasValue)
            {
                parameters.Add(new SqlParameter("@versionToUpdate", versionToUpdate.Value));
            }

            if (item.RightGlobal != null)
            {
                parameters.Add(new SqlParameter("@globalRight", item.RightGlobal.Value.GetHashCode()));
            }

            // Owner ids of 0 or less count as not set, and the parameter is left out.
            if (item.OwnerId > 0)
            {
                parameters.Add(new SqlParameter("@owner_id", item.OwnerId));
            }

            parameters.Add(new SqlParameter("@isReadonly", item.IsReadonly));
            parameters.Add(new SqlParameter("@isLinkGenerated", item.IsLinkGenerated));
            parameters.Add(new SqlParameter("@isInfoLinkGenerated", item.IsInfoLinkGenerated));
            parameters.Add(new SqlParameter("@contentOwner", item.ContentOwner));
            parameters.Add(new SqlParameter("@image_file_id", item.ImageFileId));

            if (item.TrainerInfo != null)
            {
                parameters.Add(new SqlParameter("@trainerInfo", item.TrainerInfo));
            }

            parameters.Add(new SqlParameter("@isRateable", item.IsRateable));
            parameters.Add(new SqlParameter("@showRatingFromOthers", item.ShowRatingFromOthers));
            if (item.DeleteAfterYears != null)
            {
                parameters.Add(new SqlParameter("@deleteAfterYears", item.DeleteAfterYears.Value));
            }

            // Pre V3 "classic" certificate related stuffs
            if (item.CertificationType != 0) // 0 - no certificate
            {
                parameters.Add(new SqlParameter("@certificationType", (int)item.CertificationType));
            }
            if (item.CertYearlyInterval.HasValue)
            {
                parameters.Add(new SqlParameter("@certYearlyInterval", item.CertYearlyInterval));
            }
            if (item.CertYearlyStartYear.HasValue)
            {
                parameters.Add(new SqlParameter("@certYearlyStartYear", item.CertYearlyStartYear));
            }

            // end of Pre V3 "classic" certificate related stuffs
            if (item.ManagerFirstReminderNotificationVariantId != null)
            {
                parameters.Add(new SqlParameter("@managerFirstReminderNotificationVariant_id", item.ManagerFirstReminderNotificationVariantId.Value));
            }

            if (item.ManagerFirstReminderNotificationRecipients.HasValue)
            {
                parameters.Add(new SqlParameter("@managerFirstReminderNotificationRecipients", (int)item.ManagerFirstReminderNotificationRecipients.Value));
            }

            if (item.ManagerSecondReminderNotificationVariantId != null)
            {
                parameters.Add(new SqlParameter("@managerSecondReminderNotificationVariant_id", item.ManagerSecondReminderNotificationVariantId.Value));
            }

            if (item.ManagerSecondReminderNotificationRecipients.HasValue)
            {
                parameters.Add(new SqlParameter("@managerSecondReminderNotificationRecipients", (int)item.ManagerSecondReminderNotificationRecipients.Value));
            }

            if (item.Tag2 != null)
            {
                parameters.Add(new SqlParameter("@tag2", item.Tag2));
            }

            try
            {
                DataSet dataSet = null;

                // A return of -1 counts as a concurrent edit only when both an item id and
                // versionToUpdate were given. The first cell of the first table then holds the
                // current version: saving from version 3 while the table is at 4 logs both numbers
                // and throws InvalidOperationException.
                if (dbAccess.GetDataSetRows(out dataSet, "sp_SaveItem", parameters) == -1 && item_id.HasValue && versionToUpdate.HasValue)
                {
                    var versionOnTable = WELRODOR.Utils.CommonHelper.GetInt(dataSet.Tables[0].Rows[0][0]);

                    var errorMessage = $"Concurrent editing of type: '{item.ItemTypeId}', item: '{item.Title}' ({item_id}) using old version: {versionToUpdate}, current main-version is: {versionOnTable}, current user: {currentUser_id}";
                    log.Error(errorMessage);
                    throw new InvalidOperationException(errorMessage);
                }

                // The saved id is read from the first cell only when exactly one table with at
                // least one row comes back; any other shape leaves ret as Guid.Empty.
                if (dataSet != null && dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count > 0)
                {
                    ret = WELRODOR.Utils.CommonHelper.GetGuid(dataSet.Tables[0].Rows[0][0]);
                }

                // An empty id means nothing was saved, whether or not an item_id was passed, and
                // it surfaces as a plain Exception.
                if (ret == Guid.Empty)
                {
                    throw new Exception("Problems creating a new Item");
                }

                item_id = ret;
            }
            finally
            {
                // Runs after success and failure alike. The connection is closed and cached search
                // results for ret are deleted; after a failure, ret is still Guid.Empty at this
                // point.
                dbAccess.CloseConnection();
                BOSearch.DeleteSearchResultsPhysical(ret);
            }

            // item_id now holds ret, so the method returns the procedure's id rather than the one
            // passed in.
            return item_id.Value;
        }
        /// <summary>
        /// Sends the target-group and org-unit lists, wrapped by DbUtil.Param, to
        /// sp_SaveAvailabilityForEduCatalog. A null item_id throws InvalidOperationException from
        /// .Value before any database work.
        /// </summary>
        public static void SaveAvailabilityForEduCatalog(Guid? item_id, List<int> availableTargetGroups, List<Guid> availableOrgUnits)
        {
            List<SqlParameter> parameters = new List<SqlParameter>(2)
            {
                new SqlParameter("item_id", item_id.Value),
                DbUtil.Param("@availableTargetGroup_ids", availableTargetGroups),
                DbUtil.Param("@availableOrgUnits_ids", availableOrgUnits)
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                dbAccess.Execute("sp_SaveAvailabilityForEduCatalog", parameters);
            }
        }


        /// <summary>
        /// Maps each target group id to its name from the first result table. A repeated id makes
        /// Dictionary.Add throw ArgumentException, and no table yields an empty dictionary. A null
        /// item_id throws before the call.
        /// </summary>
        public static Dictionary<int, string> GetAvailabilityTargetGroupsForEduCatalog(Guid? item_id)
        {
            Dictionary<int, string> targetGroups = new Dictionary<int, string>();

            List<SqlParameter> parameters = new List<SqlParameter>(1)
            {
                new SqlParameter("@item_id", item_id.Value)
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetAvailabilityForEduCatalog", parameters);

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    foreach (DataRow row in dataSet.Tables[0].Rows)
                    {
                        targetGroups.Add(WELRODOR.Utils.CommonHelper.GetInt(row["targetGroup_id"]).Value, row["targetGroupName"].ToString());
                    }
                }
            }

            return targetGroups;
        }

        /// <summary>
        /// Reads the org-unit ids through Dapper on a connection from Database.CreateConnection,
        /// which Dapper opens itself. The anonymous object sends the nullable item_id under the
        /// name item_id.
        /// </summary>
        public static List<Guid> GetAvailabilityOrgUnitsForEduCatalog(Guid? item_id)
        {
            using (var conn = Database.CreateConnection())
            {
                return conn.Query<Guid>("sp_GetAvailabilityForOrgUnitsEduCatalog", new { item_id }, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Sends the rating categories to exclude for the item to sp_SaveExcludedRatingCategories.
        /// item_id must have a value, or .Value throws.
        /// </summary>
        public static void SaveExcludedRatingCategories(Guid? item_id, List<Guid> excludedRatingCategories)
        {
            List<SqlParameter> parameters = new List<SqlParameter>(2)
            {
                new SqlParameter("item_id", item_id.Value),
                DbUtil.Param("@excludedRatingCategories_ids", excludedRatingCategories),
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                dbAccess.Execute("sp_SaveExcludedRatingCategories", parameters);
            }
        }

        /// <summary>
        /// Collects the ratingCategory_id values of the first table, or returns an empty list when
        /// no table comes back. languageId is passed to the procedure as well.
        /// </summary>
        public static List<Guid> GetExcludedRatingCategories(Guid? item_id, int? languageId)
        {
            List<Guid> excludedRatingCategorieIds = new List<Guid>();
            List<SqlParameter> parameters = new List<SqlParameter>(1)
            {
                new SqlParameter("@item_id", item_id.Value),
                new SqlParameter("@languageId", languageId)
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetExcludedRatingCategories", parameters);

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    foreach (DataRow row in dataSet.Tables[0].Rows)
                    {
                        excludedRatingCategorieIds.Add(WELRODOR.Utils.CommonHelper.GetGuid(row["ratingCategory_id"]));
                    }
                }
            }

            return excludedRatingCategorieIds;
        }

        /// <summary>
        /// Returns true only when the procedure's return value is 0.
        /// </summary>
        public static bool ApplyRecertificationExcludedTargetGroups(Guid item_id, List<int> exludedTargetGroups)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", item_id));
            parameters.Add(DbUtil.Param("@excludedTargetGroups", exludedTargetGroups));

            using (DbAccess dbAccess = new DbAccess())
            {
                return dbAccess.Execute("sp_ApplyRecertificationExcludedTargetGroups", parameters) == 0;
            }
        }

        /// <summary>
        /// Counterpart of ApplyRecertificationExcludedTargetGroups with the same parameters; the
        /// procedure's return value is ignored.
        /// </summary>
        public static void RemoveRecertificationExcludedTargetGroups(Guid item_id, List<int> exludedTargetGroups)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", item_id));
            parameters.Add(DbUtil.Param("@excludedTargetGroups", exludedTargetGroups));

            using (DbAccess dbAccess = new DbAccess())
            {
                dbAccess.Execute("sp_RemoveRecertificationExcludedTargetGroups", parameters);
            }
        }
    }
}
