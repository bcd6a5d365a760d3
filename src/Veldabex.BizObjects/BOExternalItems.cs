/*
 * Reads and writes items flagged as external, along with their extra fields (target, start and end
 * date, location, course units, organizer) and each user's record of them (dates, certificate,
 * pass status). Most methods build a list of SqlParameter objects, call one named stored procedure
 * through DbAccess, and close the connection in a finally block or a using block. Single-row reads
 * return the first row, and table reads return the first table; both give null when nothing comes
 * back. Saving runs in two steps: BOItems.SaveItem stores the general item and returns its id,
 * then sp_SaveExternalItem stores the external fields under that id. Paged searches pass the total
 * row count back through a ref argument, and the instance methods use Dapper or DbVersionData.
 */
using Dapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Core;
using Veldabex.Core.Constants.Database;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects {


    /// <summary>
    /// Mixes static helpers, used directly by callers, with instance members (GetExternalItem,
    /// CreateTempVersion, RemoveTempVersion) that serve the data interface it implements.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
	public class BOExternalItems : DataAccess.IExternalItemData
	{
		static readonly ILog log = LogManager.GetLogger(typeof(BOExternalItems));

		/// <summary>
		/// Column names of the rows returned by the external-item and user-assignment procedures,
		/// so callers can read DataRow and DataTable cells without repeating string literals.
		/// </summary>
		public static class Columns
		{
			public static readonly string StartDate = "startDate";
			public static readonly string EndDate = "endDate";
			public static readonly string LastModifiedBy = "lastModifiedBy";
			public static readonly string LastModified = "lastModified";
			public static readonly string DateInfo = "dateInfo";
			public static readonly string LearningTarget = "target";
			public static readonly string Organizer = "organizer";
			public static readonly string CourseUnits = "courseunits";
			public static readonly string Location = "location";
			public static readonly string CertificateFileId = "certificateFileId";

			public static readonly string UserId = "user_id";
			public static readonly string LastName = "lastname";
			public static readonly string FirstName = "firstname";
			public static readonly string Logon = "logon";
			public static readonly string OrganisationUnitTitles = "organisationUnitTitles";
			public static readonly string Division = "division";
			public static readonly string Status = "statusCode";
			public static readonly string StatusDate = "statusDate";
			public static readonly string Certificate = "certificate";
			public static readonly string CertificateToolTip = "certificateToolTip";

			public static readonly string IsReadOnly = "isReadOnly";
			public static readonly string EducationTime = "educationTime";
		}

		public enum Field
		{
			unknown = -1,
			title = 0,
			titleForLearnersAdmin = 2,
			createdBy = 4,
			itemType = 6,
			startDate = 8,
			endDate = 10,
			global = 12,
			lastModified = 14,
		}

		/// <summary>
		/// Column choices for user-assignment lists, numbered with the same even spacing and the
		/// same -1 for unknown as Field.
		/// </summary>
		public enum AssignFields
		{
			unknown = -1,
			lastname = 0,
			firstname = 2,
			logon = 4,
			division = 6,
			statusDate = 8,
			statusCode = 10,
			office = 12,
			startDate = 14,
			endDate = 16,
		}

		/// <summary>
		/// Carries the external-only fields between callers and the Save overload that takes a ref
		/// item. A null ID means the item is new, and after a successful save Save writes the
		/// generated id back into it.
		/// </summary>
		public class BOExternalItem
		{
			// Private variables definition

			// internal area
			private Guid? _id;

			public BOExternalItem()
			{
				IsReadOnly = false;
			}

			public bool IsReadOnly { get; set; }

			//---------------------------------------------------------------------------------------------------
			public Guid? ID
			{
				// Access Function for the id field
				get { return _id; }
				// Null is ignored rather than stored, so once an ID is set it cannot be cleared
				// through this property. Assigning Guid.Empty does store it, because Guid.Empty is
				// not null.
				set { if (value != null) _id = value.Value; }
			}

			//---------------------------------------------------------------------------------------------------
			public DateTime? StartDate { get; set; }
			public DateTime? EndDate { get; set; }
			public string LearningTarget { get; set; }
			public string Organizer { get; set; }
			public string CourseUnits { get; set; }
			public string Location { get; set; }
		}

		/// <summary>
		/// Returns the first table of sp_GetExternalItemFilterYears for the mandator, or null when
		/// the procedure returns no table or an empty table, so callers must check for null before
		/// binding.
		/// </summary>
		public static DataTable SelectFilterYears(Mandator mandator)
		{
			var db = new DbAccess();
			var Params = new List<SqlParameter>();

			Params.Add(new SqlParameter("@mandator_id", mandator.Id));

			try
			{
				var response = db.GetDataSetRows("sp_GetExternalItemFilterYears", Params);

				// An empty result counts as "no years" and falls through to the null return, not
				// an empty table.
				if (
						response != null &&
						response.Tables.Count > 0 &&
						response.Tables[0].Rows.Count > 0
					 )
				{
					return response.Tables[0];
				}
			}
			finally
			{
				db.CloseConnection();
			}
			return null;
		}

		/// <summary>
		/// Maps the model onto a BOExternalItem, saves it, then copies the new or existing id back
		/// into the model and resets its change tracking. The row-count return of the inner Save is
		/// dropped here, so callers only see exceptions.
		/// </summary>
		public static void Save(ExternalItemModel model, AppUser savingUser, bool isReadOnly = false)
		{
			var itemData = new BOExternalItem()
			{
				ID = model.Id,
				CourseUnits = model.CourseUnits,
				EndDate = model.EndDate,
				IsReadOnly = isReadOnly,
				LearningTarget = model.LearningTarget,
				Location = model.Location,
				Organizer = model.Organizer,
				StartDate = model.StartDate
			};

			// When the model has no language, the saving user's mandator fallback language is
			// used. The same isReadOnly flag goes both into the item and into the general item
			// record.
			Save(ref itemData, model.ItemType, model.LearningTypeId, model.LearningContent, model.LanguageId ?? savingUser.Mandator.FallbackLanguage, model.Title, model.TitleForLearners, model.Description, model.EducationTime,
				model.IsVisibleInEducationCard, isReadOnly, savingUser.MandantId, savingUser, model.Tag, model.DeleteAfterYears, model.Authorization, model.IsRateable, model.ShowRatingFromOthers);

			// For a new item this is the id created by BOItems.SaveItem. For an existing item it
			// is the same id that was passed in.
			model.Id = itemData.ID;
			model.ResetChanges();
		}

		/// <summary>
		/// Returns -1 when BOItems.SaveItem gives Guid.Empty, because the second step is then
		/// skipped. Otherwise it returns the value of sp_SaveExternalItem, and -1 from that
		/// procedure raises an exception. The item is passed by ref so a null item can be replaced
		/// by a new empty one, and so the new id reaches the caller.
		/// </summary>
		public static int Save(ref BOExternalItem item, ItemType itemType, int? learningType_id, string learningContent, int languageId, string title, string titleForLearners, string description, int educationTime, bool isVisibleInEducationCard, bool isReadOnly, Guid mandatorId, AppUser currentUser, string tag, int? deleteAfterYears = null, Authorization.Authorization authorization = null,
			bool isRateable = false, bool showRatingFromOthers = false)
		{
			int returnValue = -1;

			var db = new DbAccess();
			var action = EnumAction.ActNewExternalItem;
			List<SqlParameter> Params = new List<SqlParameter>();

			// A null item is treated as a new item with no external fields.
			if (item == null) {
				item = new BOExternalItem();
			}

			// preparing the wrapper item
			var wrapperItem = new Core.DTO.Item
			{
				ItemTypeId = (int)itemType,
				IsExternal = 1,
				LearningTypeId = learningType_id,
				LearningContent = learningContent,
				CertificateId = null,
				IsAvailableForLearners = 1,
				IsVisibleInEducationCard = (byte)(isVisibleInEducationCard ? 1 : 0),
				Title = title,
				TitleForLearners = titleForLearners,
				Tag = tag,
				Description = description,
				EducationTime = educationTime,
				CanRescore = 0,
				CanRescoreAfterExpiration = 0,
				Override2ndAlertSpanWeeks = 0,
				OverrideAlertSpanMonths = 0,
				OverrideInitialMonths = 0,
				OverrideSpanMonths = 0,
				RequalificationPeriodType = 0,
				RequalificationSpanMonths = 0,
				IsReadonly = (byte)(isReadOnly ? 1 : 0),
				RightGlobal = null,
				OwnerId = 0,
				IsLinkGenerated = false,
				IsInfoLinkGenerated = false,
				ImageFileId = null,
				TrainerInfo = null,
				IsRateable = isRateable,
				ShowRatingFromOthers = showRatingFromOthers,
				IsAvailableForEduCatalog = false,
				IsRestrictedByTargetGroup = false,
				Costs = null,
				CancellationPolicy = null,
				Requirements = null,
				ContactId = null,
				IsPermissionRequired = false,
				MaximumParticipants = null,
				DeleteAfterYears = deleteAfterYears
			};

			// An existing id turns the save into an edit. This changes both the id sent to
			// SaveItem and the action that is logged.
			if (item.ID != null)
			{
				action = EnumAction.ActEditExternalItem;
				wrapperItem.Id = item.ID.Value;
			}

			// Explicit authorization sets both the global right and the new owner. Without it, the
			// owner stays 0 and the global right comes from the user's configured default for this
			// item type.
			if (authorization != null)
			{
				wrapperItem.RightGlobal = (int)authorization.Global;
				wrapperItem.OwnerId = authorization.NewOwnerId;
			}
			else
			{
				var global = currentUser.VeldabexSettings.AdminTool.DefaultValues.ItemAuthorization.GetGlobalValue(itemType);
				currentUser.VeldabexSettings.AdminTool.DefaultValues.ItemAuthorization.GetOrgUnitValue(itemType);
				// Items of type UnknownScorable always get no global right when no authorization
				// is given, whatever the configured default says.
				if (itemType == ItemType.UnknownScorable)
					global = Right.none;

				wrapperItem.RightGlobal = (int)global;
			}

			// Runs first because sp_SaveExternalItem needs the id of the stored general item. For
			// a new item, item.ID is null here and the returned id replaces it.
			item.ID = BOItems.SaveItem(currentUser.UserId, mandatorId, item.ID, wrapperItem);

			// Each external field is sent only when it has a value, so an empty string or a
			// missing date is left out of the call rather than sent as null.
			if (item.ID.Equals(Guid.Empty) == false)
			{
				Params.Add(new SqlParameter("@id", item.ID));
				if (!String.IsNullOrEmpty(item.LearningTarget))
				{
					Params.Add(new SqlParameter("@target", item.LearningTarget));
				}

				if (item.StartDate.HasValue)
				{
					// A date with zero ticks (DateTime.MinValue, 0001-01-01) is treated as "not
					// set" and is not sent. Nullable and default-initialised dates therefore
					// behave the same.
					if (item.StartDate.Value.Ticks != 0)
					{
						Params.Add(new SqlParameter("@startdate", item.StartDate));
					}
				}
				
				if (item.EndDate.HasValue)
				{
					if (item.EndDate.Value.Ticks != 0)
					{
						Params.Add(new SqlParameter("@enddate", item.EndDate));
					}
				}

				if (!String.IsNullOrEmpty(item.Location))
				{
					Params.Add(new SqlParameter("@location", item.Location));
				}

				if (!String.IsNullOrEmpty(item.CourseUnits))
				{
					Params.Add(new SqlParameter("@courseunits", item.CourseUnits));
				}

				if (!String.IsNullOrEmpty(item.Organizer))
				{
					Params.Add(new SqlParameter("@organizer", item.Organizer));
				}

				try
				{
					var start = DateTime.Now;

					DataSet response;
					// The duration logged below includes only this procedure call, measured from
					// the start captured just before it.
					returnValue = db.GetDataSetRows(out response, "sp_SaveExternalItem", Params);
					// -1 SQl Error
					// 0 insert
					// 1 update
					if (returnValue == -1)
					{
						throw new Exception("Problems creating a new ExternalItem check BaseItem creation!!!");
					}

					// Logged only after the procedure succeeds. The message says "modified" for an
					// edit and "created" for a new item.
					currentUser.LogAction(action,
					string.Format("External Item was {0} successfully.", action == EnumAction.ActEditExternalItem ? "modified" : "created")
					, Convert.ToInt32(DateTime.Now.Subtract(start).TotalMilliseconds), item.ID);
				}
				finally
				{
					db.CloseConnection();
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Optional dates and certificate file are sent only when given, so a null argument leaves
		/// that value out of the call. Returns true only when the procedure returns 0, and any
		/// other value gives false rather than an exception.
		/// </summary>
		public static bool UpdateExternalItemForUser(Guid externalItemId, int userId, DateTime? startDate = null, DateTime? endDate = null, Guid? certificateFileId = null)
		{
			List<SqlParameter> Params = new List<SqlParameter>();
			Params.Add(new SqlParameter("@item_id", externalItemId));
			Params.Add(new SqlParameter("@user_id", userId));
			if (startDate != null) Params.Add(new SqlParameter("@startDate", startDate.Value));
			if (endDate != null) Params.Add(new SqlParameter("@endDate", endDate.Value));
			if (certificateFileId != null) Params.Add(new SqlParameter("@certificateFileId", certificateFileId.Value));

			var db = new DbAccess();
			try
			{
				DataSet response;
				var returnValue = db.GetDataSetRows(out response, "sp_UpdateExternalItemForUser", Params);
				// The returned DataSet is not used; only the procedure's return value decides the
				// result.
				return returnValue == 0;
			}
			finally
			{
				db.CloseConnection();
			}
		}

		/// <summary>
		/// Takes the same parameters as UpdateExternalItemForUser but calls the certificate-removal
		/// procedure. It returns nothing, and any non-zero return value is raised as a
		/// DatabaseException naming the procedure and the code.
		/// </summary>
		public static void DeleteCertificate(Guid externalItemId, int userId, DateTime? startDate = null, DateTime? endDate = null, Guid? certificateFileId = null)
		{
			List<SqlParameter> Params = new List<SqlParameter>();
			Params.Add(new SqlParameter("@item_id", externalItemId));
			Params.Add(new SqlParameter("@user_id", userId));
			if (startDate != null) Params.Add(new SqlParameter("@startDate", startDate.Value));
			if (endDate != null) Params.Add(new SqlParameter("@endDate", endDate.Value));
			if (certificateFileId != null) Params.Add(new SqlParameter("@certificateFileId", certificateFileId.Value));

			var db = new DbAccess();
			try
			{
				DataSet response;
				var returnValue = db.GetDataSetRows(out response, "sp_DeleteExternalItemUserCertificate", Params);
				if (returnValue != 0)
				{
					throw new DatabaseException("sp_DeleteExternalItemUserCertificate", returnValue);
				}
			}
			finally
			{
				db.CloseConnection();
			}
		}

		/// <summary>
		/// Returns the first row of sp_GetExternalItem for the id, or null when no row matches.
		/// </summary>
		public static DataRow SelectItem(Guid externalItemId)
		{
			var db = new DbAccess();
			List<SqlParameter> Params = new List<SqlParameter>();

			Params.Add(new SqlParameter("@id", externalItemId));

			try
			{
				var response = db.GetDataSetRows("sp_GetExternalItem", Params);
				if (
						response != null &&
						response.Tables.Count > 0 &&
						response.Tables[0].Rows.Count > 0
				   )
				{
					return response.Tables[0].Rows[0];
				}
			}
			finally
			{
				db.CloseConnection();
			}
			return null;
		}

		/// <summary>
		/// Returns the first row of the user's data for this item, or null when the user has none.
		/// </summary>
		public static DataRow GetUserExternalItemData(Guid externalItemId, int userId)
		{
			var db = new DbAccess();
			List<SqlParameter> Params = new List<SqlParameter>();

			Params.Add(new SqlParameter("@item_id", externalItemId));
			Params.Add(new SqlParameter("@user_id", userId));

			try
			{
				var response = db.GetDataSetRows("sp_GetUserExternalItemData", Params);
				if (
						response != null &&
						response.Tables.Count > 0 &&
						response.Tables[0].Rows.Count > 0
				   )
				{
					return response.Tables[0].Rows[0];
				}
			}
			finally
			{
				db.CloseConnection();
			}
			return null;
		}

		/// <summary>
		/// Calls the same procedure as SelectItemForUser but maps the first row onto an
		/// ExternalItem with Dapper. QueryFirstOrDefault gives null when there is no row, and the
		/// connection is disposed when the using block ends.
		/// </summary>
		public ExternalItem GetExternalItem(Guid id, IAppUser appUser, int? version)
		{
			using (var conn = Veldabex.DataAccess.Database.CreateConnection())
			{
				conn.Open();

				// The anonymous object's property names become the parameter names id, user_id and
				// version. A null version is still passed as a parameter.
				return conn.QueryFirstOrDefault<ExternalItem>(
					"sp_GetExternalItemForUser",
					new { id, user_id = appUser.UserId, version },
					null,
					Veldabex.DataAccess.Database.CommandTimeout,
					CommandType.StoredProcedure
				);
			}
		}

		/// <summary>
		/// Sends the item, the mandator and the whole user list in one call. Returns the first
		/// result table, or null when none of the users come back.
		/// </summary>
		public static DataTable CheckUserValidation(Guid externalItemId, string[] userList, Guid mandator_id)
		{
			DbAccess db = new DbAccess();
			List<SqlParameter> Params = new List<SqlParameter>();

			Params.Add(new SqlParameter("@item_id", externalItemId));
			Params.Add(new SqlParameter("@mandator_id", mandator_id));
			// The array is copied into a List because DbUtil.Param is called with a list here and
			// in the other list parameters below.
			Params.Add(DbUtil.Param("@userIDList", userList.ToList()));

			try
			{
				var response = db.GetDataSetRows("sp_GetUsersForExternalItemForValidation", Params);
				if (
						response != null &&
						response.Tables.Count > 0 &&
						response.Tables[0].Rows.Count > 0
				   )
				{
					return response.Tables[0];
				}
			}
			finally
			{
				db.CloseConnection();
			}
			return null;
		}
		/// <summary>
		/// Gets the user's view of one item. The version parameter is added only when a number is
		/// given, so a null version leaves it out of the call. Returns the first row, or null.
		/// </summary>
		public static DataRow SelectItemForUser(Guid externalItemId, AppUser user, int? versionNumber)
		{
			var db = new DbAccess();
			List<SqlParameter> Params = new List<SqlParameter>();

			Params.Add(new SqlParameter("@id", externalItemId));
			Params.Add(new SqlParameter("@user_id", user.UserId));
			if (versionNumber != null)
				Params.Add(new SqlParameter("@version", versionNumber.Value));

			try
			{
				var response = db.GetDataSetRows("sp_GetExternalItemForUser", Params);
				if (
						response != null &&
						response.Tables.Count > 0 &&
						response.Tables[0].Rows.Count > 0
				   )
				{
					return response.Tables[0].Rows[0];
				}
			}
			finally
			{
				db.CloseConnection();
			}
			return null;
		}

		/// <summary>
		/// Pages through the mandator's external items with filter, sort, year, item type and
		/// last-modified-by filters. The page goes into the returned table and the total match
		/// count goes into maxRecordsInDatabase. Any non-zero procedure result throws
		/// DatabaseException.
		/// </summary>
		public static DataTable SelectAll(Guid mandatorId, int languageId, Field globalSearchField, string globalSearchValue, int sortOrder, ItemType? itemType, int? year,
											int cursorPos, int? maxRecords, ref int maxRecordsInDatabase, AppUser requestingUser, string lastModifiedByFilter = null)
		{
			var Params = new List<SqlParameter>
			{
				new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId },
				new SqlParameter("@language_id", SqlDbType.Int) { Value = languageId },
				new SqlParameter("@filterText", SqlDbType.NVarChar, 255) { Value = globalSearchValue },
				new SqlParameter("@filterBy", SqlDbType.Int) { Value = (int)globalSearchField },
				new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = maxRecords },
				new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursorPos },
				new SqlParameter("@sortOrder", SqlDbType.Int) { Value = sortOrder },
				new SqlParameter("@year", SqlDbType.Int) { Value = year },
				new SqlParameter("@itemType", SqlDbType.Int) { Value = (itemType.HasValue ? (int?)itemType : null) },
				new SqlParameter("@lastModifiedByFilter", SqlDbType.NVarChar) { Value = lastModifiedByFilter },
				new SqlParameter("@requestingUser", SqlDbType.Int) { Value = requestingUser.UserId },
				new SqlParameter("@hasFullItemRight", SqlDbType.Bit) { Value = requestingUser.HasFunction(Function.FcnIsAuthorizedForAllItems) },
			};


			// InputOutput so that the procedure can overwrite the count passed in. It is read back
			// below after the call.
			SqlParameter maxRecordsInDatabaseParam = new SqlParameter("@recordsInDatabase", maxRecordsInDatabase);
			maxRecordsInDatabaseParam.Direction = ParameterDirection.InputOutput;
			Params.Add(maxRecordsInDatabaseParam);

			using (var db = new DbAccess())
			{
				var result = db.GetDataSetRows(out DataSet response, "sp_GetExternalItems", Params);

				if (result != 0)
				{
					throw new DatabaseException("sp_GetExternalItems", result);
				}

				// The output value is parsed from its string form. It is read only after a zero
				// return, so an error never overwrites the caller's count.
				maxRecordsInDatabase = int.Parse(maxRecordsInDatabaseParam.Value.ToString());
				return response.Tables[0];
			}
		}

		/// <summary>
		/// Returns false only when the procedure returns 1, and then nothing is logged. Any other
		/// return value is treated as success, logged as a delete action with the elapsed time, and
		/// gives true.
		/// </summary>
		[Obsolete("Delete from BOExternalItems is deprecated, use BOItems.DeleteItem instead.")]
		public static bool Delete(Guid id, AppUser currentUser)
		{
			var db = new DbAccess();
			List<SqlParameter> Params = new List<SqlParameter>();
			Params.Add(new SqlParameter("@id", id));
			Params.Add(new SqlParameter("@current_user_id", currentUser.UserId));

			try
			{
				var start = DateTime.Now;
				var returnValue = db.Execute("sp_DeleteExternalItem", Params);

				// return == 1 -> no rows affected
				if (returnValue == 1)
				{
					return false;
				}

				currentUser.LogAction(EnumAction.ActDeleteExternalItem,
					"External Item was deleted.", Convert.ToInt32(DateTime.Now.Subtract(start).TotalMilliseconds), id);
				return true;
			}
			finally
			{
				db.CloseConnection();
			}
		}

		/// <summary>
		/// Searches for an existing item by learning type, content, title, education time, period
		/// and mandator. Returns its id, or Guid.Empty when there is no single match.
		/// </summary>
		public static Guid UnknownScoreableItemExists(int learningTypeId, string learningContent, string title, int educationTime, DateTime start, DateTime end, Guid mandatorId)
		{
			var id = Guid.Empty;
			var db = new DbAccess();

			var Params = new List<SqlParameter>();
			Params.Add(new SqlParameter("@learningType", learningTypeId));
			Params.Add(new SqlParameter("@learningContent", learningContent));
			Params.Add(new SqlParameter("@title", title));
			Params.Add(new SqlParameter("@educationTime", educationTime));
			Params.Add(new SqlParameter("@start", start));
			Params.Add(new SqlParameter("@end", end));
			Params.Add(new SqlParameter("@mandator_id", mandatorId));

			try
			{
				
				DataSet response;
				// All three must hold: return value 1, exactly one table, and exactly one row.
				// Zero matches, several matches or any other return value all give Guid.Empty.
				if (
						(db.GetDataSetRows(out response, "sp_GetUnknownScorableItem", Params) == 1) &&
						(response.Tables.Count == 1) &&
						(response.Tables[0].Rows.Count == 1)
					)
				{
					// The id column is read as text and parsed, so a value that is not a GUID
					// would throw FormatException here.
					id = new Guid(response.Tables[0].Rows[0]["id"].ToString());
				}
			}
			finally
			{
				db.CloseConnection();
			}
			return id;
		}

		/// <summary>
		/// Stores a temporary version of the item's external fields through a procedure and returns
		/// the item with the version number the procedure gives back. A SqlException or a non-zero
		/// return becomes a failed Result instead of an exception.
		/// </summary>
		public Core.Result<ExternalItem> CreateTempVersion(ExternalItem item)
		{
			var sqlProcName = "sp_CreateExternalItemTempVersion";
			var Params = new List<SqlParameter>();
			Params.Add(new SqlParameter("id", SqlDbType.UniqueIdentifier) { Value = item.Id });

			if (!String.IsNullOrEmpty(item.Target))
			{
				Params.Add(new SqlParameter("@target", item.Target));
			}

			// Same rule as in Save: null dates and dates with zero ticks are not sent. Empty
			// strings are also left out below.
			if (item.StartDate != null)
			{
				if (item.StartDate.Value.Ticks != 0)
				{
					Params.Add(new SqlParameter("@startdate", item.StartDate));
				}
			}

			if (item.EndDate != null)
			{
				if (item.EndDate.Value.Ticks != 0)
				{
					Params.Add(new SqlParameter("@enddate", item.EndDate));
				}
			}

			if (!String.IsNullOrEmpty(item.Location))
			{
				Params.Add(new SqlParameter("@location", item.Location));
			}

			if (!String.IsNullOrEmpty(item.CourseUnits))
			{
				Params.Add(new SqlParameter("@courseunits", item.CourseUnits));
			}

			if (!String.IsNullOrEmpty(item.Organizer))
			{
				Params.Add(new SqlParameter("@organizer", item.Organizer));
			}

			// The category id is always sent, unlike the optional fields above.
			Params.Add(new SqlParameter("@externalItemCategory_id", item.ExternalItemCategoryId));

			// Passed in as the item's current version and overwritten by the procedure with the
			// version it created.
			var result = new SqlParameter("version", System.Data.SqlDbType.Int) { Value = item.Version, Direction = ParameterDirection.InputOutput };
			Params.Add(result);

			using (var db = new DbAccess())
			{
				var sqlResult = -1;
				try
				{
					sqlResult = db.Execute(sqlProcName, Params);
				}
				catch (SqlException)
				{
					// The exception is swallowed here, so the caller only gets the failure
					// message.
					return Core.Result.Fail<ExternalItem>($"SqlException occurred calling {sqlProcName}, check the log for details.");
				}
				if (sqlResult != 0)
				{
					return Core.Result.Fail<ExternalItem>($"Call to {sqlProcName} failed with return value {sqlResult}");
				}
			}

			// The version is updated only when the procedure set a non-null value. Otherwise the
			// item keeps the version it came in with, and it is still returned as Ok.
			if (result != default)
				if (result.Value != DBNull.Value)
					item.Version = int.Parse(result.Value.ToString());

			return Core.Result.Ok(item);
		}

		/// <summary>
		/// Deletes one temporary version of the item by id and version number. Returns whether the
		/// shared version helper reported success.
		/// </summary>
		public bool RemoveTempVersion(Guid id, int version)
		{
			// The table constant and the key column name "id" tell the shared helper which table
			// and key to delete from.
			var deleteResult = DataAccess.DbVersionData.DeleteTempVersion(id, version, TableConstants.ExternalItems, "id");
			return deleteResult.Success;
		}

		/// <summary>
		/// Pages through the users that can be assigned to the item, optionally only those already
		/// assigned, filtered by search text, logon, division and org units. It applies the
		/// requesting user's visibility rights and mandator. The total count is returned through
		/// maxRecordsInDatabase, and any non-zero result throws DatabaseException.
		/// </summary>
		public static DataTable SelectUsers(Guid externalItemId, string searchValue, bool? assignedUsersOnly, int sortField, int cursorPos, int? maxRecords,
													ref int maxRecordsInDatabase, AppUser currentUser, Field searchField = Field.unknown,
													string logon = null, List<Guid> orgUnitIds = null, string division = null)
		{
			#region INPUT PARAMETERS
			// The search value is split into two parts, passed as @pattern1 and @pattern2.
			var searchPattern = DbUtil.SplitSeachPattern(searchValue, true);
			// A null org-unit filter becomes an empty list, so @orgUnitIds is always sent with a
			// list value.
			orgUnitIds ??= new List<Guid>();

			SqlParameter maxRecordsInDatabaseParam = new SqlParameter("@recordsInDatabase", maxRecordsInDatabase);
			maxRecordsInDatabaseParam.Direction = ParameterDirection.InputOutput;

			var Params = new List<SqlParameter>
				{
					new SqlParameter("@itemId", externalItemId),
					new SqlParameter("@pattern1", searchPattern.Item1),
					new SqlParameter("@pattern2", searchPattern.Item2),
					new SqlParameter("@assignedUsersOnly", SqlDbType.Bit) { Value = assignedUsersOnly },
					new SqlParameter("@cursorPos", cursorPos),
					new SqlParameter("@sortOrder", sortField),
					new SqlParameter("@searchField", searchField),
					new SqlParameter("@requestingUserId", currentUser.UserId),
					new SqlParameter("@requestingUserCanSeeAllOus", currentUser.HasFunction(Function.FcnIsAuthorizedForExternalActionsOnAllOrgUnitUsers)),
				DbUtil.Param("@orgUnitIds", orgUnitIds),
					new SqlParameter("@requestingUserMandatorId", SqlDbType.UniqueIdentifier) { Value = currentUser.Mandator.Id },
					maxRecordsInDatabaseParam
				};

			// Logon and division are wrapped in % on both sides, the SQL LIKE wildcard, so the
			// value can match anywhere in the text. Empty values are not sent.
			if (!string.IsNullOrEmpty(logon))
			{
				Params.Add(new SqlParameter("@logon", "%" + logon + "%"));
			}
			if (!string.IsNullOrEmpty(division))
			{
				Params.Add(new SqlParameter("@division", "%" + division + "%"));
			}
			// A null or -1 page size leaves @recordsPerPage out of the call, so the page size is
			// left to the procedure.
			if (maxRecords != null && maxRecords != -1)
			{
				Params.Add(new SqlParameter("@recordsPerPage", maxRecords));
			}
			#endregion

			using (var db = new DbAccess())
			{
				var result = db.GetDataSetRows(out DataSet response, "sp_GetUsersForExternalItem", Params);

				if (result != 0)
				{
					throw new DatabaseException("sp_GetUsersForExternalItem", result);
				}

				// Read after the call, as in SelectAll, because the procedure writes the total
				// count into the InputOutput parameter.
				maxRecordsInDatabase = int.Parse(maxRecordsInDatabaseParam.Value.ToString());

				return response.Tables[0];
			}
		}

		/// <summary>
		/// Marks all listed users as having passed the item in one procedure call, with optional
		/// dates and certificate. Returns false on a non-zero result without logging. On success it
		/// logs one action per user and returns true, which also holds for an empty list, where
		/// nothing is logged.
		/// </summary>
		public static bool AssignUsers(Guid externalItemId, AppUser user, List<int> users, bool forceCreatingScores, DateTime? startDate = null, DateTime? endDate = null, Guid? certificateFileId = null)
		{
			DbAccess db = new DbAccess();
			var returnValue = false;

			List<SqlParameter> Params = new List<SqlParameter>();
			Params.Add(new SqlParameter("@createdBy_user_id", user.UserId));
			Params.Add(new SqlParameter("@item_id", externalItemId));
			Params.Add(new SqlParameter("@forceCreatingCreditPoints", forceCreatingScores ? 1 : 0));
			// GetHashCode of an int-backed enum equals its numeric value, so this sends the number
			// of ProgressState.Passed.
			Params.Add(new SqlParameter("@status", ProgressState.Passed.GetHashCode()));
			Params.Add(DbUtil.Param("@userList", users));
			Params.Add(new SqlParameter("@createdReason_id", 6));
			if (startDate != null) Params.Add(new SqlParameter("@startDate", startDate.Value));
			if (endDate != null) Params.Add(new SqlParameter("@endDate", endDate.Value));
			if (certificateFileId != null) Params.Add(new SqlParameter("@certificateFileId", certificateFileId.Value));

			try
			{
				var start = DateTime.Now;
				// One call handles the whole list. There is no per-user result, so either all
				// users are logged or none are.
				if (db.Execute("sp_UpdateStatsUserItemStatusCurrent", Params) != 0)
				{
					return false;
				}

				// Every entry measures its duration from the same start, so later entries also
				// include the time spent logging earlier ones.
				foreach (int userId in users)
				{
					user.LogAction(EnumAction.ActAssignExternalItemUser
						, $"User {userId.ToString()} was assigned to ExternalItem {externalItemId.ToString()}", Convert.ToInt32(DateTime.Now.Subtract(start).TotalMilliseconds), externalItemId);
				}

				returnValue = true;
			}
			finally
			{
				db.CloseConnection();
			}

			return returnValue;
		}

		// old signature compability
		public static bool AssignUsers(Guid externalItemId, AppUser user, List<int> users, DateTime? startDate = null, DateTime? endDate = null, Guid? certificateFileId = null)
		{
			// Keeps the earlier signature working by passing false for forceCreatingScores.
			return AssignUsers(externalItemId, user, users, false, startDate, endDate, certificateFileId);
		}

		/// <summary>
		/// Builds the choices of item types for external items: the optional first option, then the
		/// types the mandator allows both as external and as general item types, then
		/// UnknownScorable when credit points are enabled and a matching exchanger exists. Keys are
		/// the enum numbers and values are localized labels.
		/// </summary>
		public static Dictionary<int, string> GetItemTypes(Mandator mandator, AppUser user, KeyValuePair<int, string>? firstOption = null)
		{
			var itemTypes = new Dictionary<int, string>();

			// The first option is added first, so its key must not equal any item-type number
			// added later, or Dictionary.Add throws ArgumentException.
			if (firstOption != null)
				itemTypes.Add(firstOption.Value.Key, firstOption.Value.Value);
			
			// Module is always removed. Test is also removed when the mandator has NoTas set, and
			// Theme when it has TasOnly set.
			var remove = new List<ItemType>() { ItemType.Module };
			if (mandator.NoTas)
				remove.Add(ItemType.Test);
			if (mandator.TasOnly)
				remove.Add(ItemType.Theme);

			// Intersect and Except return distinct values, so each item type is added at most
			// once.
			foreach (var itemType in mandator.AvailableExternalItemTypes.Intersect(mandator.AvailableItemTypes).Except(remove))
			{
				itemTypes.Add(itemType.GetHashCode(), user.ResourceString($"AdminTool.General.ItemTypes.External.{itemType}"));
			}

			// UnknownScorable is added only when credit points are enabled and there is at least
			// one defined exchanger.
			if (mandator.FeatureCreditPoints && mandator.ExchangeManager.HasDefinedExchangers)
			{
				//Add UnknownScorable type if there is a GDV exchanger defined
				foreach (var exchanger in mandator.ExchangeManager.AvailableExchangers.Values)
				{
					if (exchanger.Logic == ExchangerType.ExchangeLogic.GDVIMPORTPOINT)
					{
						itemTypes.Add((int)ItemType.UnknownScorable, user.ResourceString("AdminTool.General.ItemTypes.External.UnknownScorable"));
						// The break stops the loop after the first match, so a second matching
						// exchanger cannot add the same key again and throw.
						break;
					}
				}
			}
			return itemTypes;
		}
	}
}
