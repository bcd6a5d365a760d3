/*
 * Reads and writes trainings and their bookings through stored procedures, by two routes. The
 * DbAccess route (SelectRow, SelectTable and the inline calls) returns DataRows and DataTables and
 * turns a non-zero return code into a DatabaseException. The Dapper route, in the wait list
 * region, goes through Query; it maps rows to typed objects, wraps them in a Result, and logs a
 * SqlException and returns it as a failed Result instead of throwing. Absent values become DBNull
 * parameters, and GuidParam sends Guid.Empty as NULL. CreateTraining must run its stored procedure
 * first, because the item it then saves needs the new training id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using Dapper;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.WaitingListAdvancement;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>trainings (training events of a training title) and the bookings of their participants</summary>
    [ComVisible(true)]
    public class BOTraining
    {
        /// <summary>the booking status of a user on a training; the number is the status code</summary>
        public enum BookingStatus
        {
            /// <summary>
            /// The number in each name equals its value, so ParseBookingStatus accepts either form:
            /// "S30_BOOKED" by name and "30" by value both give S30_BOOKED.
            /// </summary>
            S20_BOOKABLE = 20,
            S25_EXPIRED = 25,
            S30_BOOKED = 30,
            S50_INVITED = 50,
            S55_INVITATION_ACKNOWLEDGED = 55,
            S60_CANCELLED = 60,
            S65_TRAINING_CANCELLED = 65,
            S68_HAS_WAITLIST = 68,
            S70_FULL = 70,
            S82_WAS_PRESENT = 82,
            S85_PARTICIPATED_NO_POLLS = 85,
            S90_PARTICIPATED = 90
        }

        /// <summary>how a participant takes part in a hybrid training (column hybridParticipation)</summary>
        /// <summary>a training as the database gives it</summary>
        public class Record
        {
            /// <summary>
            /// The wrapped row itself; Record keeps no copy, so reads always see the current
            /// contents of that DataRow.
            /// </summary>
            private readonly DataRow _row;

            public Record(DataRow row)
            {
                _row = row;
            }

            /// <summary>
            /// Returns the raw column value: DBNull.Value for a SQL NULL, and DataRow throws an
            /// ArgumentException for a column name the row does not have.
            /// </summary>
            public object this[string column]
            {
                get { return _row[column]; }
            }

            /// <summary>
            /// Lets a Record be passed wherever a DataRow is expected; a null Record converts to a
            /// null DataRow, so the result of Select can be handed on without a null check.
            /// </summary>
            public static implicit operator DataRow(Record record) => record?._row;
        }

        /// <returns>the training of the mandator, null if there is none</returns>
        public static Record Select(Guid mandatorId, Guid trainingId)
        {
            // SelectRow yields null when the procedure returns no row, for example for an unknown
            // id or another mandator's training.
            DataRow row = SelectRow("sp_GetTraining", new SqlParameter("@mandator_id", mandatorId), new SqlParameter("@training_id", trainingId));
            return row != null ? new Record(row) : null;
        }

        /// <returns>the training title, null if there is none</returns>
        public static DataRow SelectTitle(Guid trainingTitleId)
        {
            return SelectRow("sp_GetTrainingTitle", new SqlParameter("@trainingTitle_id", trainingTitleId));
        }

        /// <summary>
        /// Runs the procedure and returns the first row of the first result table, or null. The
        /// DbAccess is not in a using block, so the finally is what releases the connection, on an
        /// exception too.
        /// </summary>
        private static DataRow SelectRow(string storedProcedure, params SqlParameter[] parameters)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds = dbAccess.GetDataSetRows(storedProcedure, parameters.ToList());
                // Only the first row counts; any further rows the procedure returns are ignored.
                return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public enum HybridParticipation
        {
        }

        /// <summary>the overnight stay a participant books with a training (column overnightOption)</summary>
        public enum OvernightOption
        {
            /// <summary>
            /// The values are stored in the overnightOption column. Numerically 3 equals 1 plus 2,
            /// but the enum has no Flags attribute, and GetOvernightOptionValue picks 3 as a value
            /// of its own rather than combining the other two.
            /// </summary>
            None = 0,
            NightBefore = 1,
            EventNights = 2,
            NightBeforeAndEventNights = 3
        }

        /// <returns>the status of its name ("S30_BOOKED") or code ("30")</returns>
        public static BookingStatus ParseBookingStatus(string status)
        {
            BookingStatus result;
            // Trim and ignoreCase let " s30_booked " through. TryParse also accepts any numeric
            // string, so IsDefined is what rejects codes with no member: "31" parses to 31 but
            // fails here. A null or empty status fails before TryParse runs.
            if (string.IsNullOrEmpty(status) || !Enum.TryParse(status.Trim(), true, out result) || !Enum.IsDefined(typeof(BookingStatus), result))
            {
                throw new ArgumentException(string.Format("'{0}' is no booking status", status));
            }
            return result;
        }

        /// <summary>the training events of the training title the user may see (of the module, when given; sp_GetTrainingsForTrainingTitle)</summary>
        public static DataTable GetTrainingsForTrainingTitle(Guid mandatorId, bool includeExpired, Guid trainingTitleId, int userId, bool onlyBookable, Guid moduleId)
        {
            // A module id of Guid.Empty is sent as a typed NULL, meaning no module filter; the
            // explicit UniqueIdentifier type is needed because the value carries no type.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@includeExpired", includeExpired),
                new SqlParameter("@trainingTitle_id", trainingTitleId),
                new SqlParameter("@user_id", userId),
                new SqlParameter("@onlyBookable", onlyBookable),
                moduleId == Guid.Empty ? new SqlParameter("@module_id", SqlDbType.UniqueIdentifier) : new SqlParameter("@module_id", moduleId)
            };
            using (var dbAccess = new DbAccess())
            {
                // A non-zero return code becomes a DatabaseException with the procedure name and
                // the code, so callers never see a partial table.
                int result = dbAccess.GetDataSetRows(out DataSet ds, "sp_GetTrainingsForTrainingTitle", parameters);
                if (result != 0)
                {
                    throw new DatabaseException("sp_GetTrainingsForTrainingTitle", result);
                }
                // Only the first result table is returned; it stays attached to its DataSet.
                return ds.Tables[0];
            }
        }

        /// <summary>the participants of the trainings (filtered by training, event, title, trainer, department and period; sp_GetTrainingActiveParticipants)</summary>
        public static DataTable GetActiveParticipants(int userId, Guid? trainingId, Guid trainingEventId, Guid trainingTitleId, Guid trainerId, string department, DateTime? fromDate, DateTime? toDate,
            string searchPattern, bool includeCancelled, int? targetGroupId, bool onlyActiveUsers, bool onlyParticipated)
        {
            // Starts from the same seven filter parameters GetFeedbackSessions uses, so both
            // procedures filter trainings alike, and then adds the parameters only this procedure
            // takes.
            var parameters = TrainingFilter(trainingId, trainingEventId, trainingTitleId, trainerId, department, fromDate, toDate);
            parameters.Add(new SqlParameter("@user_id", userId));
            // Typed as NVarChar so that a null pattern still gets a parameter type when it is sent
            // as DBNull.
            parameters.Add(new SqlParameter("@searchPattern", SqlDbType.NVarChar) { Value = (object)searchPattern ?? DBNull.Value });
            parameters.Add(new SqlParameter("@includeCancelled", includeCancelled));
            // A null target group is sent as NULL; the explicit Int type matters for the same
            // reason as above.
            parameters.Add(new SqlParameter("@targetGroup_id", SqlDbType.Int) { Value = (object)targetGroupId ?? DBNull.Value });
            parameters.Add(new SqlParameter("@onlyActiveUsers", onlyActiveUsers));
            parameters.Add(new SqlParameter("@onlyParticipated", onlyParticipated));
            return SelectTable("sp_GetTrainingActiveParticipants", parameters);
        }

        /// <summary>the feedback test sessions of the trainings (test_id, user_id; sp_GetTrainingFeedbackSessions)</summary>
        public static DataTable GetFeedbackSessions(Guid? trainingId, Guid trainingEventId, Guid trainingTitleId, Guid trainerId, string department, DateTime? fromDate, DateTime? toDate)
        {
            // Takes exactly the shared filter and nothing else, so a change to TrainingFilter
            // changes this procedure's input too.
            return SelectTable("sp_GetTrainingFeedbackSessions", TrainingFilter(trainingId, trainingEventId, trainingTitleId, trainerId, department, fromDate, toDate));
        }

        /// <summary>
        /// Builds the shared training filter. A null trainingId is treated like Guid.Empty and sent
        /// as NULL, and an empty or null department is sent as NULL, so the procedures see no value
        /// for any filter that is not set.
        /// </summary>
        private static List<SqlParameter> TrainingFilter(Guid? trainingId, Guid trainingEventId, Guid trainingTitleId, Guid trainerId, string department, DateTime? fromDate, DateTime? toDate)
        {
            return new List<SqlParameter>
            {
                GuidParam("@training_id", trainingId ?? Guid.Empty),
                GuidParam("@trainingEvent_id", trainingEventId),
                GuidParam("@trainingTitle_id", trainingTitleId),
                GuidParam("@trainer_id", trainerId),
                new SqlParameter("@department", SqlDbType.NVarChar) { Value = string.IsNullOrEmpty(department) ? DBNull.Value : department },
                new SqlParameter("@fromDate", SqlDbType.DateTime) { Value = (object)fromDate ?? DBNull.Value },
                new SqlParameter("@toDate", SqlDbType.DateTime) { Value = (object)toDate ?? DBNull.Value }
            };
        }

        /// <summary>
        /// Maps Guid.Empty to a typed NULL parameter; every other id is sent as given.
        /// </summary>
        private static SqlParameter GuidParam(string name, Guid id)
        {
            return id == Guid.Empty ? new SqlParameter(name, SqlDbType.UniqueIdentifier) { Value = DBNull.Value } : new SqlParameter(name, id);
        }

        /// <summary>
        /// Internal, so BOCreditPoints and BOTrainers reuse it: it reads the first result table and
        /// throws a DatabaseException on a non-zero return code.
        /// </summary>
        internal static DataTable SelectTable(string storedProcedure, List<SqlParameter> parameters)
        {
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.GetDataSetRows(out DataSet ds, storedProcedure, parameters);
                if (result != 0)
                {
                    throw new DatabaseException(storedProcedure, result);
                }
                return ds.Tables[0];
            }
        }

        /// <returns>the option, of those offered, the booked overnight stay matches: a stay beginning before the event's first day
        /// is the night before (and the event's nights too when it lasts into the event); none without a required stay</returns>
        public static OvernightOption? GetOvernightOptionValue(DateTime? overnightStartDate, DateTime? overnightEndDate, bool? overnightRequired, DateTime startDate, DateTime endDate, List<OvernightOption> overnightOptions)
        {
            // The option is chosen by comparing calendar days only. With an event starting on day
            // 10, a stay from day 9 to day 11 gives NightBeforeAndEventNights, a stay from day 9
            // to day 10 gives NightBefore, and any stay from day 10 on gives EventNights. A
            // missing stay date, or overnightRequired null or false, gives None.
            OvernightOption option;
            if (!overnightStartDate.HasValue || !overnightEndDate.HasValue || overnightRequired != true)
                option = OvernightOption.None;
            else if (overnightStartDate.Value.Date < startDate.Date)
                option = overnightEndDate.Value.Date > startDate.Date ? OvernightOption.NightBeforeAndEventNights : OvernightOption.NightBefore;
            else
                option = OvernightOption.EventNights;
            // A null list accepts any option. Otherwise an option that is not offered gives null:
            // offered None and NightBefore, a computed EventNights returns null.
            return overnightOptions == null || overnightOptions.Contains(option) ? option : null;
        }

        /// <summary>creates the training (sp_CreateTraining) and saves its item</summary>
        /// <remarks>only mandatorId, item, location, startDate, endDate, state and currentUserId are named by the call's arguments; the names
        /// (and types) of the others, which the call passes as empty strings, null, true, false or 0, are not given by the code: they are taken
        /// from the training columns and stored procedure parameters used elsewhere</remarks>
        /// <returns>the id of the new training</returns>
        public static Guid CreateTraining(string mandatorId, Veldabex.Core.DTO.Item item, string location, string courseUnits, string trainerInfo, Guid? trainingTitleId,
            DateTime? startDate, DateTime? endDate, int? maximumParticipants, Guid? hotelId, int? overnightOption, string expectations, bool inheritEducationTime,
            bool isPublished, DateTime? availableFrom, DateTime? availableTo, decimal? costs, string cancellationPolicy, int state, int releasedSeatCount,
            string requirements, Guid? contactId, bool isPermissionRequired, bool isCancelled, string infoUrl, int currentUserId, bool showInAppointmentsCalendar,
            bool isRateable, string calendarColor, string organizerTitle, int? ratingReminderWeeks, int? deleteAfterYears, Guid? firstReminderVariantTemplateId,
            Guid? secondReminderVariantTemplateId, Guid? beginReminderVariantTemplateId, Guid? expirationReminderVariantTemplateId, int? notificationStartWeeks,
            int? notificationEndWeeks, int? repeatNotificationInWeeks, int? availableFromWeeks, int? availableToWeeks, bool notificationEnabled,
            Guid? managerFirstReminderNotificationVariantId, Guid? managerSecondReminderNotificationVariantId, string managerFirstReminderNotificationRecipients,
            bool availabilityNotificationEnabled, bool isRestrictedByTargetGroup, bool isAvailableForEduCatalog, int? targetGroupId)
        {
            // Optional values are sent as DBNull through the (object) cast. new Guid(mandatorId)
            // throws an ArgumentNullException for null and a FormatException for a malformed
            // string before any database call is made.
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", new Guid(mandatorId)),
                new SqlParameter("@location", (object)location ?? DBNull.Value),
                new SqlParameter("@courseUnits", (object)courseUnits ?? DBNull.Value),
                new SqlParameter("@trainerInfo", (object)trainerInfo ?? DBNull.Value),
                new SqlParameter("@trainingTitle_id", (object)trainingTitleId ?? DBNull.Value),
                new SqlParameter("@startDate", (object)startDate ?? DBNull.Value),
                new SqlParameter("@endDate", (object)endDate ?? DBNull.Value),
                new SqlParameter("@maximumParticipants", (object)maximumParticipants ?? DBNull.Value),
                new SqlParameter("@hotel_id", (object)hotelId ?? DBNull.Value),
                new SqlParameter("@overnightOption", (object)overnightOption ?? DBNull.Value),
                new SqlParameter("@expectations", (object)expectations ?? DBNull.Value),
                new SqlParameter("@inheritEducationTime", inheritEducationTime),
                new SqlParameter("@isPublished", isPublished),
                new SqlParameter("@availableFrom", (object)availableFrom ?? DBNull.Value),
                new SqlParameter("@availableTo", (object)availableTo ?? DBNull.Value),
                new SqlParameter("@costs", (object)costs ?? DBNull.Value),
                new SqlParameter("@cancellationPolicy", (object)cancellationPolicy ?? DBNull.Value),
                new SqlParameter("@state", state),
                new SqlParameter("@releasedSeatCount", releasedSeatCount),
                new SqlParameter("@requirements", (object)requirements ?? DBNull.Value),
                new SqlParameter("@contact_id", (object)contactId ?? DBNull.Value),
                new SqlParameter("@isPermissionRequired", isPermissionRequired),
                new SqlParameter("@isCancelled", isCancelled),
                new SqlParameter("@infoUrl", (object)infoUrl ?? DBNull.Value),
                new SqlParameter("@current_user_id", currentUserId),
                new SqlParameter("@showInAppointmentsCalendar", showInAppointmentsCalendar),
                new SqlParameter("@isRateable", isRateable),
                new SqlParameter("@calendarColor", (object)calendarColor ?? DBNull.Value),
                new SqlParameter("@organizerTitle", (object)organizerTitle ?? DBNull.Value),
                new SqlParameter("@ratingReminderWeeks", (object)ratingReminderWeeks ?? DBNull.Value),
                new SqlParameter("@deleteAfterYears", (object)deleteAfterYears ?? DBNull.Value),
                new SqlParameter("@firstReminderVariantTemplate_id", (object)firstReminderVariantTemplateId ?? DBNull.Value),
                new SqlParameter("@secondReminderVariantTemplate_id", (object)secondReminderVariantTemplateId ?? DBNull.Value),
                new SqlParameter("@beginReminderVariantTemplate_id", (object)beginReminderVariantTemplateId ?? DBNull.Value),
                new SqlParameter("@expirationReminderVariantTemplate_id", (object)expirationReminderVariantTemplateId ?? DBNull.Value),
                new SqlParameter("@notificationStartWeeks", (object)notificationStartWeeks ?? DBNull.Value),
                new SqlParameter("@notificationEndWeeks", (object)notificationEndWeeks ?? DBNull.Value),
                new SqlParameter("@repeatNotificationInWeeks", (object)repeatNotificationInWeeks ?? DBNull.Value),
                new SqlParameter("@availableFromWeeks", (object)availableFromWeeks ?? DBNull.Value),
                new SqlParameter("@availableToWeeks", (object)availableToWeeks ?? DBNull.Value),
                new SqlParameter("@notificationEnabled", notificationEnabled),
                new SqlParameter("@managerFirstReminderNotificationVariant_id", (object)managerFirstReminderNotificationVariantId ?? DBNull.Value),
                new SqlParameter("@managerSecondReminderNotificationVariant_id", (object)managerSecondReminderNotificationVariantId ?? DBNull.Value),
                new SqlParameter("@managerFirstReminderNotificationRecipients", (object)managerFirstReminderNotificationRecipients ?? DBNull.Value),
                new SqlParameter("@availabilityNotificationEnabled", availabilityNotificationEnabled),
                new SqlParameter("@isRestrictedByTargetGroup", isRestrictedByTargetGroup),
                new SqlParameter("@isAvailableForEduCatalog", isAvailableForEduCatalog),
                new SqlParameter("@targetGroup_id", (object)targetGroupId ?? DBNull.Value),
            };
            // An output parameter that sp_CreateTraining fills with the new id; it can only be
            // read after Execute has run.
            SqlParameter trainingId = new SqlParameter("@training_id", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.Output };
            parameters.Add(trainingId);
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.Execute("sp_CreateTraining", parameters);
                if (result != 0)
                {
                    throw new DatabaseException("sp_CreateTraining", result);
                }
            }
            // Casting DBNull to Guid throws an InvalidCastException, so this line depends on the
            // procedure setting the id whenever it returns 0.
            Guid id = (Guid)trainingId.Value;
            // The item takes the training's id, so the saved item and the training share one id.
            item.Id = id;
            // Runs after the DbAccess has been disposed. If SaveItem throws, sp_CreateTraining has
            // already run and returned 0, and the exception reaches the caller without the new id.
            BOItems.SaveItem(currentUserId, new Guid(mandatorId), id, item);
            return id;
        }

        #region wait list

        /// <summary>
        /// Used by Query alone, to log a failed stored procedure call together with its exception.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOTraining));

        public static Result<TrainingActionContextData> GetTrainingDataForActionContext(Guid trainingId)
        {
            // FirstOrDefault gives an Ok Result holding null when the procedure returns no row, so
            // callers must check the data as well as the Result.
            return Query("sp_GetTrainingDataForActionContext", new { training_id = trainingId }, rows => rows.Read<TrainingActionContextData>().FirstOrDefault());
        }

        /// <summary>the users on the wait list of the training (of the organisation unit sub tree, when given)</summary>
        public static Result<List<TrainingUsersOnWaitList>> GetUsersOnWaitlist(Guid trainingId, Guid? fromOUsubTree)
        {
            // A null sub tree is sent as NULL by Dapper, which returns the whole wait list.
            return Query("sp_GetUsersOnTrainingWaitList", new { training_id = trainingId, organisationUnit_id = fromOUsubTree }, rows => rows.Read<TrainingUsersOnWaitList>().ToList());
        }

        /// <summary>the users as a booking of the training would find them (the organisation unit they would be booked for)</summary>
        public static Result<List<TrainingActionUserStatus>> GetUsersForTrainingForValidation(Guid trainingId, List<int> userIds, bool multiMandator)
        {
            // The user ids are sent as one table-valued parameter of type dbo.typeIntList, a
            // single column named "value", so any number of users takes one call.
            return Query("sp_GetUsersForTrainingForValidation", new
            {
                training_id = trainingId,
                user_ids = DbUtil.ConvertToDataTable(userIds, "value").AsTableValuedParameter("dbo.typeIntList"),
                multimandator = multiMandator
            }, rows => rows.Read<TrainingActionUserStatus>().ToList());
        }

        /// <summary>the user's statuses of trainings that have not begun yet</summary>
        public static Result<List<UserTrainingStatus>> GetUserTrainingStatusesInTheFuture(int userId)
        {
            // Returns an Ok Result with an empty list when the user has no such statuses.
            return Query("sp_GetUserTrainingStatusesInTheFuture", new { user_id = userId }, rows => rows.Read<UserTrainingStatus>().ToList());
        }

        /// <summary>the wait list statuses of the users</summary>
        public static Result<List<UserTrainingStatus>> GetUsersTrainingWaitList(List<int> userIds)
        {
            // Uses the same table-valued parameter type as GetUsersForTrainingForValidation.
            return Query("sp_GetUsersTrainingWaitList", new { user_ids = DbUtil.ConvertToDataTable(userIds, "value").AsTableValuedParameter("dbo.typeIntList") }, rows => rows.Read<UserTrainingStatus>().ToList());
        }

        /// <summary>
        /// Opens its own connection and runs the procedure with the configured command timeout. The
        /// read delegate must finish reading inside this call, because the grid reader and the
        /// connection are disposed once it returns. Only a SqlException becomes a failed Result;
        /// any other exception, one thrown in read included, propagates to the caller.
        /// </summary>
        private static Result<T> Query<T>(string storedProcedure, object parameters, Func<SqlMapper.GridReader, T> read)
        {
            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    using (var rows = connection.QueryMultiple(storedProcedure, parameters, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure))
                    {
                        return Result.Ok(read(rows));
                    }
                }
            }
            catch (SqlException ex)
            {
                log.Error(storedProcedure + " failed", ex);
                // The failed Result names the procedure but not the exception details, which go
                // only to the log.
                return Result.Fail<T>("SqlException occurred calling {0}", storedProcedure);
            }
        }

        #endregion
    }
}
