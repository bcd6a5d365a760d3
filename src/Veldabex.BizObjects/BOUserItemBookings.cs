/*
 * Runs stored procedures and one scalar function that read and write users' booking requests for
 * items. The reads cover paged request lists, request history, per-item booking overviews, title
 * filter values and capacity checks; the writes save a request or its status. Most reads use
 * Dapper on a connection from Database.CreateConnection, pass lists as table-valued parameters and
 * read a @totalRecords output parameter once the rows are loaded. The save, state and history
 * methods go through DbAccess with explicit SqlParameter lists. A caught SqlException is logged
 * through the shared logger and returned as a failed Result with a total of zero, while the save
 * methods report success only when Execute returns 0.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using WELRODOR.Utils.DateFormatting;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
	[ComVisible(true)]
	public class BOUserItemBookings
	{
		/// <summary>
		/// One logger for the whole class; every caught SQL failure is logged here with the
		/// procedure or function name and the exception.
		/// </summary>
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(BOUserItemBookings));

		/// <summary>
		/// Kinds of booking actions, from a plain request through curriculum-level booking, cancel
		/// and restart.
		/// </summary>
		public enum ActionType
		{
			REQUEST,
			DENY,
			APPROVE,
			REMOVE,
			DIRECT_ASSIGNMENT,
			CANCEL,
			CURRICULUM_BOOKING,
			CURRICULUM_CANCEL_BOOKING,
			CURRICULUM_RESTART_BOOKING,
		};

		/// <summary>
		/// Seven item types; because this is a mutable public static list, any change made at run
		/// time is seen by every caller in the process.
		/// </summary>
		public static List<Core.Enums.ItemType> AllowedItemTypes = new List<Core.Enums.ItemType> {
			Core.Enums.ItemType.EduOffer,
			Core.Enums.ItemType.Document,
			Core.Enums.ItemType.Theme,
			Core.Enums.ItemType.Module,
			Core.Enums.ItemType.Test,
			Core.Enums.ItemType.Training,
			Core.Enums.ItemType.Video
		};

		/// <summary>
		/// Column names as they appear in returned tables; StateId and State are separate columns,
		/// "state" and "stateString".
		/// </summary>
		public static class Columns
		{
			public static readonly string StateId = "state";
			public static readonly string State = "stateString";
			public static readonly string Reason = "reason";
			public static readonly string Expectations = "expectations";
			public static readonly string OvernightOption = "overnightString";
			public static readonly string CreatedBy = "createdBy";
			public static readonly string CreatedDate = "created";
			public static readonly string ModifiedBy = "modifiedBy";
			public static readonly string ModifiedDate = "modified";
			public static readonly string LastModifiedBy = "lastModifiedBy";
			public static readonly string LastModifiedDate = "lastModified";
		}

		/// <summary>
		/// Get user item booking requests
		/// </summary>
		public static Result<DataTable> GetBookingRequests(
            int user_id,
            string globalSearchValue,
            List<Guid> orgUnitIds,
            List<int> targetGroupIds,
            string division,
            Guid? itemId,
            string tag,
            List<int> itemTypes,
            List<int> states,
            string lastModifiedBy,
            string sortField,
            bool sortAscending,
            int cursorPos,
			int? recordsPerPage,
            out int totalRecords)
		{
            var spName = "sp_GetUserItemBookingRequests";

            // Each split yields a pair whose two parts are passed as separate procedure parameters
            // (pattern1/pattern2, lastModifiedBy1/lastModifiedBy2).
            var globalSearchValues = DbUtil.SplitSeachPattern(globalSearchValue);
            var lastModifiedByValues = DbUtil.SplitSeachPattern(lastModifiedBy);

            DataTable result = new DataTable();
            // Dapper takes parameter names from the anonymous object's property names, so each
            // must match the procedure's parameter. Lists go as table-valued parameters of
            // dbo.typeGuidList or dbo.typeIntList, and a null itemId or recordsPerPage is sent as
            // a database null.
            var p = new DynamicParameters(new
            {
                user_id,

                pattern1 = globalSearchValues.Item1,
                pattern2 = globalSearchValues.Item2,

                orgUnitIds = DbUtil.ConvertToDataTable(orgUnitIds, "value").AsTableValuedParameter("dbo.typeGuidList"),
                targetGroupIds = DbUtil.ConvertToDataTable(targetGroupIds, "value").AsTableValuedParameter("dbo.typeIntList"),
                division = DbUtil.WildcardSearch(division),

                itemTypes = DbUtil.ConvertToDataTable(itemTypes, "value").AsTableValuedParameter("dbo.typeIntList"),
                tag = DbUtil.WildcardSearch(tag),
                itemId,
                states = DbUtil.ConvertToDataTable(states, "value").AsTableValuedParameter("dbo.typeIntList"),

                lastModifiedBy1 = lastModifiedByValues.Item1,
                lastModifiedBy2 = lastModifiedByValues.Item2,

                sortField,
                sortAscending,
                cursorPos,
                recordsPerPage,
			});
            // The output parameter is added separately because an anonymous object cannot declare
            // a parameter direction.
            string totalRecordParam = "@totalRecords";
            p.Add(totalRecordParam, dbType: DbType.Int32,
                    direction: ParameterDirection.Output);

			using (var conn = Database.CreateConnection())
			{
				conn.Open();

				try
				{
					// Load reads the reader through to its end, and only then can the output value
					// be read, so p.Get has to follow Load.
					result.Load(conn.ExecuteReader(spName, p, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout));
					totalRecords = p.Get<int>(totalRecordParam);
					return Result.Ok(result);
				}
				catch (SqlException ex)
				{
					var message = $"SQL Exception occurred when executing '{spName}'";

					Log.Error(message, ex);

					// The out parameter must be set on every path; a failure reports zero records.
					totalRecords = 0;
					return Result.Fail<DataTable>(message);
				}
			}
		}

		/// <summary>
		/// Save user item request.
		/// </summary>
		/// <param name="createdByUserId">To which user id we have to set 'createdBy'</param>
		/// <returns>True if 'sp_SaveUserItemRequest' returns 0</returns>
		public static bool SaveUserItemRequest(int userId, Guid itemId, Core.Enums.BookingState state, string reason, string expectations, BOTraining.OvernightOption overnightOption, int createdByUserId)
		{
			// The procedure receives the booking state as its numeric value and stamps createdBy
			// with createdByUserId, which can differ from the booked userId.
			var spname = "sp_SaveUserItemRequest";
			var paramList = new List<SqlParameter>()
			{
				new SqlParameter("@user_id", SqlDbType.Int) { Value = userId },
				new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId },
				new SqlParameter("@status", SqlDbType.Int) { Value = state.GetHashCode() },
				new SqlParameter("@reason", SqlDbType.NVarChar) { Value = reason },
				new SqlParameter("@expectations", SqlDbType.NVarChar) { Value = expectations },
				new SqlParameter("@overnightOption", SqlDbType.Int) { Value = (int)overnightOption },
				new SqlParameter("@createdBy_user_id", SqlDbType.Int) { Value = createdByUserId }
			};

			using (var clsDo = new DbAccess())
			{
				// Any nonzero result from Execute is reported as false; only 0 counts as success.
				if (clsDo.Execute(spname, paramList) != 0)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}

		/// <summary>
		/// Save status of user item booking 
		/// </summary>
		/// <param name="modifiedBy_user_id">To which user id we have to set 'modifiedBy'</param>
		/// <returns>True if 'sp_SaveUserItemBookingStatus' returns 0</returns>
		public static bool SaveUserItemBookingStatus(int userId, Guid itemId, Core.Enums.BookingState state, string reason, string expectations, BOTraining.OvernightOption overnightOption, int modifiedBy_user_id)
		{
			// Takes the same parameters as SaveUserItemRequest, except that the acting user goes
			// into @modifiedBy_user_id instead of @createdBy_user_id.
			var spname = "sp_SaveUserItemBookingStatus";
			var paramList = new List<SqlParameter>()
			{
				new SqlParameter("@user_id", SqlDbType.Int) { Value = userId },
				new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId },
				new SqlParameter("@status", SqlDbType.Int) { Value = state.GetHashCode() },
				new SqlParameter("@reason", SqlDbType.NVarChar) { Value = reason },
				new SqlParameter("@expectations", SqlDbType.NVarChar) { Value = expectations },
				new SqlParameter("@overnightOption", SqlDbType.Int) { Value = (int)overnightOption },
                new SqlParameter("@modifiedBy_user_id", SqlDbType.Int) { Value = modifiedBy_user_id },
			};

			using (var clsDo = new DbAccess())
			{
				if (clsDo.Execute(spname, paramList) != 0)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}

		/// <summary>
		/// Returns id and display-title pairs for a title filter, one page at a time through offset
		/// and batchSize, limited to items whose bookings have one of validStatuses.
		/// </summary>
		public static List<Tuple<Guid, string>> GetItemTitleFilterValues (
			string filterText,
			int offset,
			int batchSize,
			List<int> validStatuses,
			int userId,
			Guid? mandatorId = null)
		{
			// Unlike the other calls here, WildcardSearch is given three explicit option flags for
			// the title pattern.
			filterText = DbUtil.WildcardSearch(filterText, false, true, true);
			var validStatusesVal = DbUtil.ConvertToDataTable(validStatuses, "value");

			using (SqlConnection conn = Database.CreateConnection())
			{
				conn.Open();
			   
                // splitOn cuts each row at title, startDate and endDate, so Dapper hands the four
                // columns to the lambda as separate arguments. A dated item such as "Course" with
                // both dates becomes "Course (<formatted range>)", while a row missing either date
                // keeps its bare title. ToList runs the query before the connection is disposed.
                return conn.Query(
                    "sp_GetItemTitlesForUserItemBookingApprovalsFilter",
                    (Guid id, string title, DateTime? startDate, DateTime? endDate) =>
                        new Tuple<Guid, string>(
                            id, 
                            startDate.HasValue && endDate.HasValue
                                ? $"{title} ({DateRangeFormatter.FormatDateRange(startDate, endDate, null)})"
                                : title),
                    new
                    {
                        user_id = userId,
                        mandator_id = mandatorId,
                        title = filterText,
                        validStatuses = validStatusesVal.AsTableValuedParameter("dbo.typeIntList"),
                        offset,
                        batchSize
                    },
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure,
                    splitOn: "title,startDate,endDate").ToList();
			}
		}

		/// <summary>
		/// Reads the state from a scalar SQL function and falls back to BookingState.None on any
		/// exception, not only SQL errors.
		/// </summary>
		public static Core.Enums.BookingState GetBookingRequestState(Guid itemId, int userId)
		{
			var spName = "[dbo].[fn_GetBookingRequestState]";
			var paramList = new List<SqlParameter>() {
				new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId },
				new SqlParameter("@user_id", SqlDbType.Int) { Value = userId }
			};

			using (DbAccess dbAccess = new DbAccess())
			{
				try
				{
					// The result is unboxed as int before the enum cast, so a result that is not a
					// boxed int throws here and ends in the None fallback.
					return (Core.Enums.BookingState)(int)dbAccess.ExecuteScalarFunction(spName, paramList);
				}
				catch (Exception ex)
				{
					var message = $"SQL Exception occurred when executing '{spName}'";
					Log.Error(message, ex);
				}
			}

			return Core.Enums.BookingState.None;
		}

		/// <summary>
		/// Get user item booking request history
		/// </summary>
		public static Result<DataTable> GetUserItemBookingRequestHistory(
            Guid? itemId, 
            string globalSearchValue,   
            List<Guid> orgUnitIds,
            List<int> targetGroupIds,
            List<int> statuses,
            DateTime? created,
            string reason,
            int cursorPos,
			int? recordsPerPage,
            out int totalRecords)
		{
			var spName = "sp_GetUserItemBookingRequestHistory";

            // This DbAccess is not in a using block; the finally block closes its connection on
            // both success and failure.
            DbAccess dbAccess = new DbAccess();
			DataSet ds = null;
			try
			{
                var globalSearchValues = DbUtil.SplitSeachPattern(globalSearchValue);

                // The output parameter is kept in a variable so its value can be read after the
                // call.
                SqlParameter param = new SqlParameter("@totalRecords", SqlDbType.Int) { Direction = ParameterDirection.Output };
				var paramList = new List<SqlParameter>() {
                    new SqlParameter("@itemId", SqlDbType.UniqueIdentifier) { Value = itemId },
                    new SqlParameter("@pattern1", SqlDbType.VarChar) { Value = globalSearchValues.Item1 },
                    new SqlParameter("@pattern2", SqlDbType.VarChar) { Value = globalSearchValues.Item2 },
					DbUtil.Param("@orgUnitIds",orgUnitIds),
					DbUtil.Param("@targetGroupIds", targetGroupIds),
					DbUtil.Param("@statuses", statuses),
					new SqlParameter("@created", SqlDbType.DateTime) { Value = created },
					new SqlParameter("@reason", SqlDbType.NVarChar, 255) { Value = DbUtil.WildcardSearch(reason) },
					new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursorPos },
					new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = recordsPerPage },
                    param
				};

				ds = dbAccess.GetDataSetRows(spName, paramList);
				totalRecords = Convert.ToInt32(param.Value);
				// Only the first table of the returned DataSet is handed back.
				return Result.Ok(ds.Tables[0]);
			}
			catch (SqlException ex)
			{
				var message = $"SQL Exception occurred when executing '{spName}'";

				Log.Error(message, ex);

				totalRecords = 0;
				return Result.Fail<DataTable>(message);
			}
			finally
			{
				if (ds != null) { ds.Dispose(); }
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// One row of the capacity check result, mapped by Dapper from columns with matching names.
		/// </summary>
		[Serializable]
		public class ParticipantsLimitInfo
		{
			public Guid ItemId { get; set; }

			public string ItemTitle { get; set; }

			/// <summary>
			/// Nullable, so a NULL column maps to null instead of failing the mapping.
			/// </summary>
			public int? PlacesLeft { get; set; }

			public int PlacesLeftOnWaitlist { get; set; }

			public bool WaitlistPossible { get; set; }

			public int RequestsCount { get; set; }
		}

		/// <summary>
		/// Period data with start, end and latest booking date; the non-nullable DateTime
		/// properties need a value in each mapped row.
		/// </summary>
		[Serializable]
		public class ExpiredPeriodInfo
		{
			public Guid Id { get; set; }

			public string Title { get; set; }

			public DateTime StartDate { get; set; }

			public DateTime EndDate { get; set; }

			public DateTime LatestBookingDate { get; set; }
		}

		public static Result<List<ParticipantsLimitInfo>> CheckItemsMaxParticipantsLimit(Dictionary<Guid, int> requestsPerItem)
		{
			var spName = "sp_CheckItemsMaxParticipantsLimit";

			using (SqlConnection conn = Database.CreateConnection())
			{
				try
				{
					// Each dictionary entry becomes one key/value row of dbo.typeGuidIntPairs; for
					// example {itemA: 3} sends a single row holding itemA and 3.
					var requestsData = DbUtil.ConvertPairsToDataTable(requestsPerItem.ToList(), "key", "value").AsTableValuedParameter("dbo.typeGuidIntPairs");
					// The connection is not opened here; Dapper opens a closed connection for the
					// query and closes it again. The positional arguments set no transaction,
					// buffered reading, the shared timeout and the stored-procedure command type.
					return Result.Ok(conn.Query<ParticipantsLimitInfo>(spName, new { requestsData }, null, true, Database.CommandTimeout, CommandType.StoredProcedure).ToList());
				}
				catch (SqlException ex)
				{
					var message = $"SQL Exception occurred when executing '{spName}'";
					Log.Error(message, ex);
					return Result.Fail<List<ParticipantsLimitInfo>>(message);
				}
			}
		}

		/// <summary>
		/// Get a list of EduOffers and Trainings overview information about their Bookings
		/// (counts for Requested, Approved and Denied)
		/// </summary>

		public static Result<DataTable> GetItemBookingsOverview(
			Guid mandator_id,
			bool multiMandator,
			int currentUser_id,
			string globalSearchValue,
			List<int> itemTypes,
			bool? withParticipantsLimit,
			string sortField, bool sortAscending,
			int recordsPerPage, int cursorPos, 
			out int totalRecords)
		{
			// Unlike GetBookingRequests, the search text goes through WildcardSearch as a single
			// pattern rather than being split in two.
			var spName = "sp_GetItemBookingsOverview";

            DataTable result = new DataTable();
            var p = new DynamicParameters(new
			{
				mandator_id,
                multiMandator,
                currentUser_id,

				pattern = DbUtil.WildcardSearch(globalSearchValue),
				itemTypes = DbUtil.ConvertToDataTable(itemTypes, "value").AsTableValuedParameter("dbo.typeIntList"),
				withParticipantsLimit,

				sortField,
				sortAscending,

				recordsPerPage,
				cursorPos
			});
            string totalRecordParam = "@totalRecords";
            p.Add(totalRecordParam, dbType: DbType.Int32,
                    direction: ParameterDirection.Output);

			// The connection is left closed; Dapper's ExecuteReader opens it for the command
			// itself.
			using (SqlConnection conn = Database.CreateConnection())
			{
				try
				{
                    // As in GetBookingRequests, the table must be loaded before the output total
                    // can be read.
                    result.Load(conn.ExecuteReader(spName, p, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout));
			
					totalRecords = p.Get<int>(totalRecordParam);
					return Result.Ok(result);
				}
				catch (SqlException ex)
				{
					var message = $"SQL Exception occurred when executing '{spName}'";

					Log.Error(message, ex);

					totalRecords = 0;
					return Result.Fail<DataTable>(message);
				}
			}
		}

		/// <summary>
		/// Get a last history booking request
		/// </summary>
		public static Result<DataRow> GetBookingRequestData(Guid itemId, int userId)
		{
			// Returns only the first row the procedure gives back, taken as the latest request for
			// this item and user.
			var spName = "sp_GetBookingRequestData";
			var result = new DataTable();

			var p = new DynamicParameters(new
			{
                itemId,
                userId
			});

			using (SqlConnection conn = Database.CreateConnection())
			{
				conn.Open();
				try
				{
					result.Load(conn.ExecuteReader(spName, p, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout));
					// An empty result becomes a failed Result and is not logged, unlike a SQL
					// exception.
					if (result.Rows.Count == 0)
					{
						return Result.Fail<DataRow>($"No data returned when executing '{spName}'");
					}
					return Result.Ok(result.Rows[0]);
				}
				catch (SqlException ex)
				{
					var message = $"SQL Exception occurred when executing '{spName}'";

					Log.Error(message, ex);

					return Result.Fail<DataRow>(message);
				}
			}
		}
	}
}
