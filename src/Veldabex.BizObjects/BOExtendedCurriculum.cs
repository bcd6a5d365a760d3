/*
 * Loads the training events a learner can pick for one training title inside an
 * extended-curriculum module, then turns them into display records for a React view.
 * GetTrainingEvents reads the event rows from BOTraining, the learner's module assignment date
 * from GetBookingDate and hotel names from BOHotels. It drops events by date, copies each row's
 * columns into an ExtendedCurriculumTrainingEventData and sets isBlocked, partly through
 * IsBlocked. GetTrainingEventsDTOs must run after it, because it needs StartDate, EndDate and
 * TrainingEventUserStatus filled in; it builds texts, a seat-status circle and flags from the
 * user's resource strings. The other two lookups each run a single query.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using Veldabex.Web.ViewModel.DTO;
using Veldabex.Web.ViewModel.DTO.React;
using static Veldabex.BizObjects.BOTraining;
using Veldabex.Web.ViewModel.DTO.React.Enums;
using Veldabex.Core;
using DateFormatting = WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BOExtendedCurriculum
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(BOExtendedCurriculum));

        public static readonly string LearnerStateKey = "XtcLearnerState";

        /// <summary>
        /// Resource keys for the education time texts shown to learners.
        /// </summary>
        private class Resources
        {
            public const string NOEDUCATIONTIME = "LearnerDesktop.Stats.History.Display.NoEducationTime";
            public const string NOEDUCATIONTIMETOOLTIP = "LearnerDesktop.Stats.History.Display.NoEducationTime.ToolTip";
            public const string EDUCATIONTIME = "LearnerDesktop.Stats.History.EducationTimeFormat";
            public const string EDUCATIONTIMETOOLTIP = "LearnerDesktop.Stats.History.Caption.EducationTime.ToolTip";
            public const string TRAININGTITLEEDUCATIONTIME = "LearnerDesktop.TrainingTitleInfo.EducationTimeFormat";
        }

        /// <summary>
        /// Column names read from the DataTables returned by
        /// BOTraining.GetTrainingsForTrainingTitle and BOHotels.GetHotelsForTrainingEvent. They
        /// must match the result set exactly, because the DataRow string indexer throws
        /// ArgumentException for an unknown column. The names tested with Columns.Contains in
        /// GetTrainingEvents may be absent; all others must be present.
        /// </summary>
        internal static class Columns
        {
            public const string ItemId = "id";
            public const string Title = "title";
            public const string StartDate = "startDate";
            public const string EndDate = "endDate";
            public const string Location = "location";
            public const string TrainingId = "trainingId";
            public const string HotelName = "hotelName";
            public const string TitleForLearners = "titleForLearners";
            public const string TrainingEventUserStatus = "trainingUserStatus";
            public const string FreeSeatsCount = "freeSeatsCount";
            public const string WaitListCount = "waitListCount";
            public const string FreeWaitListCount = "freeWaitListCount";
            public const string CanReceiveScore = "canReceiveScore";
            public const string PotentialUserEducationTime = "potentialUserEducationTime";
            public const string LatestCancelation = "latestCancellation";
            public const string LatestBookingDate = "latestBookingDate";
            public const string HasOvernightInformation = "hasOvernightInformation";
            public const string OvernightStartDate = "overnightStartDate";
            public const string OvernightEndDate = "overnightEndDate";
            public const string OvernightRequired = "overnightRequired";
            public const string CancellationPolicy = "cancellationPolicy";
            public const string Requirements = "requirements";
            public const string IsExpectationMandatory = "expectationMandatory";
            public const string Expectations = "bookingExpectations";
        }

        /// <summary>
        /// Runs the stored procedure sp_GetTrainingTitleTabsForXtcModule for one module. Dapper
        /// maps each row to an XtcTrainingTitleTab by matching column names to properties. No rows
        /// gives an empty list, not null.
        /// </summary>
        public List<XtcTrainingTitleTab> GetTrainingTitleTabsForXtcModule(Guid moduleId)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                var result = connection.Query<XtcTrainingTitleTab>("sp_GetTrainingTitleTabsForXtcModule",
                    new { module_id = moduleId },
                    commandType: System.Data.CommandType.StoredProcedure,
                    commandTimeout: Database.CommandTimeout).ToList();
                return result;
            }
        }

        /// <summary>
        /// Calls the scalar SQL function dbo.fn_GetXtcIdForTrainingEvent with the user and training
        /// ids and turns its value into a nullable Guid, so callers must handle null.
        /// </summary>
        public static Guid? GetXtcIdForTrainingEvent(int userId, Guid training_id)
        {
            Guid? xtcId = null;
            var param = new List<SqlParameter>{
                     new SqlParameter("@userId", userId),
                      new SqlParameter("@training_id", training_id),
                };

            using (DbAccess dba = new DbAccess())
            {
                xtcId = CommonHelper.GetGuidNullable(dba.ExecuteScalarFunction("dbo.fn_GetXtcIdForTrainingEvent", param));
            }
            return xtcId;
        }

        /// <summary>
        /// Reads the assignedDate of this user's assignment to the module. SingleOrDefault returns
        /// null when there is no assignment row and throws when more than one row matches the user
        /// and item. A NULL assignedDate also comes back as null.
        /// </summary>
        public DateTime? GetBookingDate(Guid moduleId, int userId)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                var assignedDate = connection.Query<DateTime?>(
                    @"SELECT assignedDate FROM tblUsersItemsAssignments
                        WHERE user_id = @userId AND item_id = @moduleId",
                    new { moduleId = moduleId, userId = userId },
                    commandType: System.Data.CommandType.Text,
                    commandTimeout: Database.CommandTimeout).SingleOrDefault();
                return assignedDate;
            }
        }

        /// <summary>
        /// Builds one record per event row that survives the date filter. Fields whose column is
        /// NULL keep their defaults.
        /// </summary>
        public static List<ExtendedCurriculumTrainingEventData> GetTrainingEvents(Guid mandatorId, int userId, List<BOTraining.OvernightOption> overnightOptions, Guid moduleId, Guid trainingTitle_id)
        {
            var extendedCurriculumTrainingEvents = new List<ExtendedCurriculumTrainingEventData>();
            // The trainings for the title, limited to this module and user. The user's per-event
            // status comes back in trainingUserStatus.
            var trainings = BOTraining.GetTrainingsForTrainingTitle(mandatorId, false, CommonHelper.GetGuid(trainingTitle_id), userId, false, CommonHelper.GetGuid(moduleId));
            // The assignment date picks the date filter below. Without an assignment, only events
            // that have not yet started are kept. With one, events that ended before the
            // assignment are dropped.
            var bookingDate = new BOExtendedCurriculum().GetBookingDate(CommonHelper.GetGuid(moduleId), userId);

            foreach (System.Data.DataRow trainingRow in trainings.Rows)
            {
                var curriculumInfoData = new ExtendedCurriculumTrainingEventData();

                if (trainingRow[Columns.StartDate] != null
                    && trainingRow[Columns.StartDate] != DBNull.Value)
                {
                    curriculumInfoData.StartDate = CommonHelper.GetDate(trainingRow[Columns.StartDate]);
                }
                if (trainingRow[Columns.EndDate] != null
                    && trainingRow[Columns.EndDate] != DBNull.Value)
                {
                    curriculumInfoData.EndDate = CommonHelper.GetDate(trainingRow[Columns.EndDate]);
                }
                // Example: with no assignment, an event that started yesterday is skipped. A row
                // with no start date fails the lifted comparison, so it is kept.
                if (!bookingDate.HasValue && curriculumInfoData.StartDate < DateTime.Now)
                {
                    continue;
                }
                // Example: with an assignment on the 10th, an event ending on the 8th is skipped
                // and one ending on the 12th is kept. A missing EndDate makes the comparison
                // false, so the row is kept.
                if (bookingDate.HasValue && bookingDate.Value > curriculumInfoData.EndDate)
                {
                    continue;
                }
                if (trainingRow[Columns.ItemId] != null
                    && trainingRow[Columns.ItemId] != DBNull.Value)
                {
                    curriculumInfoData.ItemId = CommonHelper.GetGuid(trainingRow[Columns.ItemId]);
                }
                if (trainingRow[Columns.Title] != null
                    && trainingRow[Columns.Title] != DBNull.Value)
                {
                    curriculumInfoData.Title = trainingRow[Columns.Title].ToString();
                }

                if (trainingRow[Columns.Location] != null
                    && trainingRow[Columns.Location] != DBNull.Value)
                {
                    curriculumInfoData.Location = trainingRow[Columns.Location].ToString();
                }

                // Joins all hotels of the event into one string, using the learner-facing title
                // and falling back to the hotel name when that title is blank. Example: hotels
                // titled "A" and "B" give "A, B". No hotels give an empty string.
                var hotelsText = new StringBuilder();
                var trainingId = CommonHelper.GetGuid(trainingRow[Columns.TrainingId]);
                int? hotelId = null;
                var hotels = BOHotels.GetHotelsForTrainingEvent(trainingId, hotelId);
                for (var hotelIndex = 0; hotelIndex < hotels.Rows.Count; hotelIndex++)
                {
                    var hotelName = string.IsNullOrWhiteSpace(hotels.Rows[hotelIndex][Columns.TitleForLearners].ToString()) ? hotels.Rows[hotelIndex][Columns.HotelName].ToString() : hotels.Rows[hotelIndex][Columns.TitleForLearners].ToString();
                    hotelsText.Append(hotelName);
                    // The separator goes only between names, so there is no trailing comma.
                    if (hotelIndex != hotels.Rows.Count - 1)
                    {
                        hotelsText.Append(", ");
                    }
                }
                curriculumInfoData.Hotel = hotelsText.ToString();

                // Education time is set only when both columns hold values and canReceiveScore is
                // exactly 1. Otherwise EducationTime stays unset, and GetEducationTime then shows
                // the no-education-time text.
                if (trainingRow[Columns.CanReceiveScore] != null
                      && trainingRow[Columns.CanReceiveScore] != DBNull.Value
                      && trainingRow[Columns.PotentialUserEducationTime] != null
                      && trainingRow[Columns.PotentialUserEducationTime] != DBNull.Value
                      && CommonHelper.GetInt(trainingRow[Columns.CanReceiveScore], 0) == 1)
                {
                    curriculumInfoData.EducationTime = CommonHelper.GetInt(trainingRow[Columns.PotentialUserEducationTime]);
                }

                if (trainingRow[Columns.TrainingEventUserStatus] != null
                    && trainingRow[Columns.TrainingEventUserStatus] != DBNull.Value)
                {
                    curriculumInfoData.TrainingEventUserStatus = trainingRow[Columns.TrainingEventUserStatus].ToString();
                }

                if (trainingRow[Columns.FreeSeatsCount] != null
                    && trainingRow[Columns.FreeSeatsCount] != DBNull.Value)
                {
                    curriculumInfoData.FreeSeatsCount = CommonHelper.GetInt(trainingRow[Columns.FreeSeatsCount]);
                }

                if (trainingRow[Columns.WaitListCount] != null
                    && trainingRow[Columns.WaitListCount] != DBNull.Value)
                {
                    curriculumInfoData.WaitListCount = CommonHelper.GetInt(trainingRow[Columns.WaitListCount]);
                }

                if (trainingRow[Columns.FreeWaitListCount] != null
                    && trainingRow[Columns.FreeWaitListCount] != DBNull.Value)
                {
                    curriculumInfoData.FreeWaitListCount = CommonHelper.GetInt(trainingRow[Columns.FreeWaitListCount]);
                }

                if (trainingRow[Columns.LatestCancelation] != null
                    && trainingRow[Columns.LatestCancelation] != DBNull.Value)
                {
                    DateTime? latestCancelationDate = CommonHelper.GetDate(trainingRow[Columns.LatestCancelation]);
                    if (latestCancelationDate.HasValue)
                    { // Make DateTime cancellation time not correct when is exactly 00:00:00 (midnight) on the dat, but user must check before midnight (23:59:59) to achieve positive cancellation status
                        // IsBlocked compares this adjusted deadline with DateTime.Now, so the
                        // whole deadline day still counts as open.
                        latestCancelationDate = CommonHelper.GetDateTimeBeforeNextDayMidnight(latestCancelationDate.Value);
                    }
                    curriculumInfoData.LatestCancelation = latestCancelationDate;
                }

                if (trainingRow[Columns.LatestBookingDate] != null
                    && trainingRow[Columns.LatestBookingDate] != DBNull.Value)
                {
                    DateTime? lastBookingDate = CommonHelper.GetDate(trainingRow[Columns.LatestBookingDate]);
                    if (lastBookingDate.HasValue)
                    { // Make DateTime when booking deadline is not correct when is exactly 00:00:00 (midnight) on the dat, but user must check before midnight (23:59:59) to achieve positive booking status
                        // IsBlocked tests this adjusted value against DateTime.Now for bookable
                        // events.
                        lastBookingDate = CommonHelper.GetDateTimeBeforeNextDayMidnight(lastBookingDate.Value);
                    }

                    curriculumInfoData.LatestBookingDate = lastBookingDate;
                }

                // This and the following optional columns are read only when the result set
                // contains them. When they are absent, the flags keep their default values.
                if (trainings.Columns.Contains(Columns.HasOvernightInformation))
                {
                    curriculumInfoData.HasOvernightInformation = CommonHelper.GetBool(trainingRow[Columns.HasOvernightInformation]);
                }

                // An overnight option is computed only when all three overnight columns exist and
                // the event has both dates. A null result from GetOvernightOptionValue leaves
                // OvernightOption unchanged.
                if (trainings.Columns.Contains(Columns.OvernightStartDate)
                    && trainings.Columns.Contains(Columns.OvernightEndDate)
                    && trainings.Columns.Contains(Columns.OvernightRequired)
                    && curriculumInfoData.StartDate.HasValue
                    && curriculumInfoData.EndDate.HasValue)
                {
                    var overnightStartDate = CommonHelper.GetDate(trainingRow[Columns.OvernightStartDate]);
                    var overnightEndDate = CommonHelper.GetDate(trainingRow[Columns.OvernightEndDate]);
                    var overnightRequired = CommonHelper.GetBool(trainingRow[Columns.OvernightRequired]);
                    var overnightValue = BOTraining.GetOvernightOptionValue(overnightStartDate, overnightEndDate, overnightRequired, curriculumInfoData.StartDate.Value, curriculumInfoData.EndDate.Value, overnightOptions);
                    if (overnightValue.HasValue)
                    {
                        curriculumInfoData.OvernightOption = (int)overnightValue;
                    }
                }

                if (trainings.Columns.Contains(Columns.CancellationPolicy))
                {
                    // A NULL value gives false; IsNull is checked before GetBool reads the value.
                    curriculumInfoData.CancellationPolicy = !trainingRow.IsNull(Columns.CancellationPolicy) && CommonHelper.GetBool(trainingRow[Columns.CancellationPolicy], false);
                }

                if (trainings.Columns.Contains(Columns.Requirements))
                {
                    curriculumInfoData.Requirements = !trainingRow.IsNull(Columns.Requirements) && CommonHelper.GetBool(trainingRow[Columns.Requirements], false);
                }

                if (trainings.Columns.Contains(Columns.IsExpectationMandatory))
                {
                    curriculumInfoData.IsExpectationMandatory = !trainingRow.IsNull(Columns.IsExpectationMandatory) && CommonHelper.GetBool(trainingRow[Columns.IsExpectationMandatory], false);
                }

                if (trainings.Columns.Contains(Columns.Expectations) && !trainingRow.IsNull(Columns.Expectations))
                {
                    curriculumInfoData.Expectations = trainingRow[Columns.Expectations].ToString();
                }

                // id gets the training title id, shared by all records in the list. The event's
                // own id is ItemId, which GetTrainingEventsDTOs uses as the DTO id.
                curriculumInfoData.id = trainingTitle_id;
                curriculumInfoData.ModuleId = moduleId;

                // Statuses in which the learner already holds, or has used, a seat. For these, a
                // full event (FreeSeatsCount 0) does not block the learner.
                BookingStatus[] validBookingStatuses = {
                        BookingStatus.S30_BOOKED,
                        BookingStatus.S50_INVITED,
                        BookingStatus.S55_INVITATION_ACKNOWLEDGED,
                        BookingStatus.S82_WAS_PRESENT,
                        BookingStatus.S85_PARTICIPATED_NO_POLLS,
                        BookingStatus.S90_PARTICIPATED
                };
                // Every row needs a status that is a BookingStatus name. Enum.Parse throws
                // ArgumentNullException when the column was NULL and ArgumentException for an
                // unknown name.
                var learnerStatus = (BookingStatus)Enum.Parse(typeof(BookingStatus), curriculumInfoData.TrainingEventUserStatus);

                bool shouldMarkAsBlocked = curriculumInfoData.FreeSeatsCount == 0 && !validBookingStatuses.Contains(learnerStatus); ;
                // An event is blocked when it has ended, when it is full and the learner holds no
                // seat, when IsBlocked says so, or when the status is expired or cancelled.
                // Example: with 0 free seats, S20_BOOKABLE is blocked and S30_BOOKED is not.
                // Because || short-circuits, IsBlocked and its precondition query run only when
                // the first two tests are false.
                curriculumInfoData.isBlocked = curriculumInfoData.EndDate < DateTime.Now ||
                         shouldMarkAsBlocked ||
                         IsBlocked(curriculumInfoData, moduleId, trainingTitle_id, userId) ||
                         learnerStatus == BookingStatus.S25_EXPIRED ||
                         learnerStatus == BookingStatus.S60_CANCELLED ||
                         learnerStatus == BookingStatus.S65_TRAINING_CANCELLED;
                extendedCurriculumTrainingEvents.Add(curriculumInfoData);
            }
            return extendedCurriculumTrainingEvents;
        }

        /// <summary>
        /// Turns the records from GetTrainingEvents into DTOs in the same order. Texts come from
        /// the user's resource strings.
        /// </summary>
        public static List<ExtendedCurriculumTrainingEventReactData> GetTrainingEventsDTOs(List<ExtendedCurriculumTrainingEventData> trainingEventDatas, int userId)
        {
            var trainingEventReactDatas = new List<ExtendedCurriculumTrainingEventReactData>();
            // The user is loaded once and reused for every resource-string lookup in the loop.
            var appUser = AppUser.Get(userId, false);

            foreach (var curriculumInfoData in trainingEventDatas)
            {
                var trainingEventReactData = new ExtendedCurriculumTrainingEventReactData();
                trainingEventReactData.id = curriculumInfoData.ItemId;
                trainingEventReactData.title = curriculumInfoData.Title;
                trainingEventReactData.datesAndPlacesText = GetDatesAndPlaces(curriculumInfoData);
                trainingEventReactData.locationText = GetTrainingEventLocation(curriculumInfoData, appUser);
                trainingEventReactData.educationTimeText = GetEducationTime(curriculumInfoData, appUser);

                var bookingStatus = BOTraining.ParseBookingStatus(curriculumInfoData.TrainingEventUserStatus);

                // Only these four statuses set circleType; all other statuses keep the DTO's
                // default circle.
                switch (bookingStatus)
                {
                    case BookingStatus.S20_BOOKABLE:
                        trainingEventReactData.circleType = CircleType.FREE;
                        // The resource text gets the free seat count as placeholder {0}.
                        trainingEventReactData.infoText = string.Format(appUser.ResourceString("LearnerDesktop.Training.SeatsStatus.Free"), curriculumInfoData.FreeSeatsCount);
                        break;
                    case BookingStatus.S68_HAS_WAITLIST:
                        trainingEventReactData.circleType = CircleType.WAITLIST;
                        // Placeholder {0} is the free waitlist count and {1} is the waitlist
                        // count.
                        trainingEventReactData.infoText = string.Format(appUser.ResourceString("LearnerDesktop.Training.SeatsStatus.Waitlist"), curriculumInfoData.FreeWaitListCount, curriculumInfoData.WaitListCount);
                        break;
                    case BookingStatus.S25_EXPIRED:
                        trainingEventReactData.circleType = CircleType.FULL;
                        trainingEventReactData.infoText = appUser.ResourceString("LearnerDesktop.Trainings.BookingStatus.S25_EXPIRED");
                        break;
                    case BookingStatus.S70_FULL:
                        trainingEventReactData.circleType = CircleType.FULL;
                        trainingEventReactData.infoText = appUser.ResourceString("LearnerDesktop.Trainings.BookingStatus.S70_FULL");
                        break;
                    default:
                        // Other statuses use a key built from the enum name. Example: S30_BOOKED
                        // looks up "LearnerDesktop.Trainings.BookingStatus.S30_BOOKED".
                        trainingEventReactData.infoText = appUser.ResourceString(string.Format("LearnerDesktop.Trainings.BookingStatus.{0}", bookingStatus));
                        break;
                }

                trainingEventReactData.disabled = curriculumInfoData.isBlocked;
                trainingEventReactData.startDate = curriculumInfoData.StartDate;
                trainingEventReactData.endDate = curriculumInfoData.EndDate;
                trainingEventReactData.isExpectationMandatory = curriculumInfoData.IsExpectationMandatory;
                trainingEventReactData.isAccommodationRequested = curriculumInfoData.HasOvernightInformation;
                trainingEventReactData.cancellationPolicy = curriculumInfoData.CancellationPolicy;
                trainingEventReactData.requirements = curriculumInfoData.Requirements;
                // isBooked is true only for S30_BOOKED; invited or participated statuses give
                // false.
                trainingEventReactData.isBooked = curriculumInfoData.TrainingEventUserStatus.Equals(BookingStatus.S30_BOOKED.ToString());
                trainingEventReactData.expectations = curriculumInfoData.Expectations;

                trainingEventReactDatas.Add(trainingEventReactData);
            }

            return trainingEventReactDatas;
        }

        /// <summary>
        /// Both StartDate and EndDate must be set, because .Value throws on null. The result puts
        /// an HTML &lt;br/&gt; between the date and time parts.
        /// </summary>
        private static string GetDatesAndPlaces(ExtendedCurriculumTrainingEventData extendedCurriculumTrainingEventData)
        {
            var options = new DateFormatting.DateRangeFormatOptions { DateTimeSeparator = "<br/>" };
            string formattedDate = DateFormatting.DateRangeFormatter.FormatDateRange(extendedCurriculumTrainingEventData.StartDate.Value, extendedCurriculumTrainingEventData.EndDate.Value, options);
            return formattedDate;
        }

        /// <summary>
        /// Builds HTML text such as "Location: X&lt;br/&gt;Hotel: Y", with labels from resources.
        /// When both location and hotel are empty, it returns "-".
        /// </summary>
        private static string GetTrainingEventLocation(ExtendedCurriculumTrainingEventData extendedCurriculumTrainingEventData, AppUser appUser)
        {
            var trainingEventLocationText = "-";
            if (!String.IsNullOrEmpty(extendedCurriculumTrainingEventData.Location))
            {
                trainingEventLocationText = appUser.ResourceString("LearnerDesktop.TrainingInfo.Location") + ": " + extendedCurriculumTrainingEventData.Location;
            }
            if (!String.IsNullOrEmpty(extendedCurriculumTrainingEventData.Hotel))
            {
                // "-" marks that no location line was written yet, so the hotel line either
                // follows a <br/> or stands alone.
                if (trainingEventLocationText != "-")
                {
                    trainingEventLocationText = trainingEventLocationText + "<br/>" + appUser.ResourceString("LearnerDesktop.TrainingInfo.Hotel") + ": " + extendedCurriculumTrainingEventData.Hotel;
                }
                else
                {
                    trainingEventLocationText = appUser.ResourceString("LearnerDesktop.TrainingInfo.Hotel") + ": " + extendedCurriculumTrainingEventData.Hotel;
                }
            }
            return trainingEventLocationText;
        }

        /// <summary>
        /// A positive EducationTime gives the formatted duration. Null, zero or negative gives the
        /// no-education-time text.
        /// </summary>
        private static string GetEducationTime(ExtendedCurriculumTrainingEventData extendedCurriculumTrainingEventData, AppUser appUser)
        {
            var educationTimeText = "";
            if (extendedCurriculumTrainingEventData.EducationTime != null && extendedCurriculumTrainingEventData.EducationTime > 0)
            {
                if (extendedCurriculumTrainingEventData.EducationTime != null)
                {
                    educationTimeText = String.Format(appUser.ResourceString("LearnerDesktop.Stats.History.EducationTimeFormat"),
                    CommonHelper.GetDurationString(extendedCurriculumTrainingEventData.EducationTime.Value, true));
                }
            }
            else
            {
                educationTimeText = appUser.ResourceString("LearnerDesktop.Stats.History.Display.NoEducationTime");
            }

            return educationTimeText;
        }

        /// <summary>
        /// Extra blocking rules, tested in order; the first rule that matches decides. The
        /// precondition check depends only on module, title and user, so it gives the same answer
        /// for every event of the title.
        /// </summary>
        private static bool IsBlocked(ExtendedCurriculumTrainingEventData extendedCurriculumTrainingEventData, Guid moduleId, Guid trainingTitleId, int userId)
        {
            var isModuleItemBlockedByPrecondition = BOModules.Instance.IsModuleItemBlockedByPrecondition(moduleId, userId, trainingTitleId);

            // A null answer from the precondition check does not block.
            if (isModuleItemBlockedByPrecondition == true) return true;

            // A bookable event is blocked once its adjusted booking deadline has passed.
            if (!string.IsNullOrEmpty(extendedCurriculumTrainingEventData.TrainingEventUserStatus)
            && extendedCurriculumTrainingEventData.TrainingEventUserStatus.Equals(BOTraining.BookingStatus.S20_BOOKABLE.ToString())
            && extendedCurriculumTrainingEventData.LatestBookingDate.HasValue
            && extendedCurriculumTrainingEventData.LatestBookingDate.Value <= DateTime.Now)
            {
                return true;
            }

            // Any other status is blocked once the adjusted cancellation deadline has passed.
            // Example: booked, with a deadline adjusted to the end of yesterday, gives true.
            if (!string.IsNullOrEmpty(extendedCurriculumTrainingEventData.TrainingEventUserStatus)
            && !extendedCurriculumTrainingEventData.TrainingEventUserStatus.Equals(BOTraining.BookingStatus.S20_BOOKABLE.ToString())
            && extendedCurriculumTrainingEventData.LatestCancelation.HasValue
            && extendedCurriculumTrainingEventData.LatestCancelation.Value <= DateTime.Now)
            {
                return true;
            }

            // Booked or invited learners are blocked once the event has started. Without a start
            // date, the method falls through to false.
            if (!string.IsNullOrEmpty(extendedCurriculumTrainingEventData.TrainingEventUserStatus)
            && (extendedCurriculumTrainingEventData.TrainingEventUserStatus.Equals(BOTraining.BookingStatus.S30_BOOKED.ToString())
            || extendedCurriculumTrainingEventData.TrainingEventUserStatus.Equals(BOTraining.BookingStatus.S50_INVITED.ToString())
            || extendedCurriculumTrainingEventData.TrainingEventUserStatus.Equals(BOTraining.BookingStatus.S55_INVITATION_ACKNOWLEDGED.ToString())))
            {
                if (extendedCurriculumTrainingEventData.StartDate.HasValue)
                {
                    return extendedCurriculumTrainingEventData.StartDate.Value <= DateTime.Now;
                }
            }
            return false;
        }
    }
}
