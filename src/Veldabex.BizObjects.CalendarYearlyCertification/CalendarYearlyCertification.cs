/*
 * Reads the calendar-yearly certification data for one mandator: expirations, beginnings and
 * reminder notifications, each from its own stored procedure. Dapper multi-mapping attaches the
 * user part of each row to the result. GetStartAndEndOfCertification computes the year span a
 * certification covers from its start year and interval. GetManagerUsers groups user ids under the
 * managers to be notified about them. Every database method opens its own connection and returns a
 * failed Result on SqlException after logging it. The small classes below are the row shapes these
 * queries fill.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Dapper;
using log4net;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Comparers;

namespace Veldabex.BizObjects.CalendarYearlyCertification
{
    [ComVisible(true)]
    public class CalendarYearlyCertification
    {
        private static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static List<UserNotificationType> NotificationTypes = new List<UserNotificationType>()
            { UserNotificationType.CalendarYearlyBeginNotification, UserNotificationType.CalendarYearlyExpireNotification};

        /// <summary>
        /// runtime goes to the procedure as given, null when the caller omits it, unlike
        /// GetStartAndEndOfCertification, which substitutes DateTime.Now itself.
        /// </summary>
        public Result<List<CalendarYearlyCertificationExpiry>> GetExpiringCalendarYearlyCertifications(Guid mandatorId,
            DateTime? runtime = null)
        {
            try
            {
                using var connection = Database.CreateConnection();
                connection.Open();
                // Dapper splits each row at the user_id column: the columns before it fill the
                // expiry, and the columns from it onward fill a UserBasicDetails that the lambda
                // stores in User.
                return Result.Ok(connection
                    .Query<CalendarYearlyCertificationExpiry, UserBasicDetails, CalendarYearlyCertificationExpiry>(
                        "sp_GetCalendarYearlyCertificationExpirations", (expiry, user) =>
                        {
                            expiry.User = user;
                            return expiry;
                        },
                        new {mandatorId, runtime}, splitOn: "user_id",
                        commandTimeout: Database.CommandTimeout,
                        commandType: System.Data.CommandType.StoredProcedure
                    ).ToList());
            }
            // There are no notification of the types Expire or ManagerExpire for the CalendarYearlyCertifications pending to send
            catch (InvalidOperationException e)
            {
                // Dapper throws with this exact text when the procedure returns no result set, so
                // matching the message separates that case from other InvalidOperationExceptions.
                // Those are rethrown by a bare throw, which keeps their stack trace.
                if (e.Message == "No columns were selected")
                {
                    return Result.Ok(new List<CalendarYearlyCertificationExpiry>());
                }

                throw;
            }
            catch (SqlException ex)
            {
                Log.Error(ex);
                return Result.Fail<List<CalendarYearlyCertificationExpiry>>("Sql Exception Occurred");
            }
        }

        public Result<List<CalendarYearlyCertificationBegin>> GetBeginningCalendarYearlyCertifications(Guid mandatorId,
            DateTime? runtime = null)
        {
            try
            {
                using var connection = Database.CreateConnection();
                connection.Open();
                // Same user_id split as the expiry query, but only SqlException is caught here, so
                // an InvalidOperationException for a missing result set propagates to the caller.
                return Result.Ok(connection
                    .Query<CalendarYearlyCertificationBegin, UserBasicDetails, CalendarYearlyCertificationBegin>(
                        "sp_GetCalendarYearlyCertificationBeginnings", (begin, user) =>
                        {
                            begin.User = user;
                            return begin;
                        }, new {mandatorId, runtime},
                        splitOn: "user_id", commandTimeout: Database.CommandTimeout,
                        commandType: System.Data.CommandType.StoredProcedure
                    ).ToList());
            }
            catch (SqlException ex)
            {
                Log.Error(ex);
                return Result.Fail<List<CalendarYearlyCertificationBegin>>("Sql Exception Occurred");
            }
        }

        public Result<List<CalendarYearlyCertificationNotification>> GetCalendarYearlyCertificationNotifications(
            Guid mandatorId, DateTime? runtime = null)
        {
            try
            {
                using var connection = Database.CreateConnection();
                connection.Open();
                return Result.Ok(connection
                    .Query<CalendarYearlyCertificationNotification, UserBasicDetails,
                        CalendarYearlyCertificationNotification>(
                        "sp_GetCalendarYearlyCertificationNotifications", (notification, user) =>
                        {
                            notification.User = user;
                            return notification;
                        }, new {mandatorId, runtime},
                        splitOn: "user_id", commandTimeout: Database.CommandTimeout,
                        commandType: System.Data.CommandType.StoredProcedure
                    ).ToList());
            }
            catch (SqlException ex)
            {
                Log.Error(ex);
                return Result.Fail<List<CalendarYearlyCertificationNotification>>("Sql Exception Occurred");
            }
        }

        /// <summary>
        /// Returns the first and last day of the period a calendar-yearly certification covers; any
        /// other certification type throws ArgumentOutOfRangeException before any date is computed.
        /// </summary>
        public Tuple<DateTime, DateTime> GetStartAndEndOfCertification(CertificationType certificationType,
            short startYear, byte interval, DateTime? referenceDate = null)
        {
            // The current local time is used only by the recurrent case, to find the active
            // period.
            referenceDate = referenceDate ?? DateTime.Now;
            if (certificationType != CertificationType.CalendarYearlyOnce &&
                certificationType != CertificationType.CalendarYearlyRecurrent)
            {
                throw new ArgumentOutOfRangeException(nameof(certificationType),
                    "Only valid for calendar yearly certification types");
            }

            // A once certification always starts at startYear. For recurrent ones, integer
            // division rounds the years since startYear down to a multiple of interval: startYear
            // 2000, interval 3 and reference year 2007 give 2000 + 7 / 3 * 3 = 2006. Division
            // truncates toward zero, so reference year 1999 gives 2000 + (-1 / 3) * 3 = 2000. An
            // interval of 0 throws DivideByZeroException here.
            var fromYear = certificationType == CertificationType.CalendarYearlyOnce
                ? startYear
                : startYear + (referenceDate.Value.Year - startYear) / interval * interval;
            // The period ends on 31 December of fromYear + interval - 1, so interval 3 starting in
            // 2006 ends in 2008, and interval 1 ends in the start year itself.
            return new Tuple<DateTime, DateTime>(new DateTime(fromYear, 1, 1),
                new DateTime(fromYear + interval - 1, 12, 31));
        }

        /// <summary>
        /// Gets the Manager through the direct assignment of the user to a role or through an assigned group.
        /// Per manager the responsible users list is returned.
        /// </summary>
        /// <param name="userIds">List of all users that need a notification for their manager.</param>
        /// <param name="recipientType">Identifies the manager that get the assignment.</param>
        /// <returns>Returns a dictionary with the manager as a key and the responsible users of this manager.</returns>
        public Result<Dictionary<UserBasicDetails, List<int>>> GetManagerUsers(List<int> userIds,
            ManagerReCertNotificationRecipient recipientType)
        {
            try
            {
                using var connection = Database.CreateConnection();
                connection.Open();

                // splitOn marks where the user id, the manager id and the manager details start in
                // each row. The details part begins at Firstname, after managerId, so its UserId
                // is set from the separate managerId value for the grouping below to key on.
                var managerUsers = connection
                    .Query<int, int, UserBasicDetails, CalendarYearlyCertificationNotificationUsersGroup>(
                        "sp_GetGroupedUsersForItemNotification",
                        (userId, managerId, managerDetails) =>
                        {
                            managerDetails.UserId = managerId;
                            return new CalendarYearlyCertificationNotificationUsersGroup()
                            {
                                UserId = userId,
                                ManagerDetails = managerDetails
                            };
                        },
                        new
                        {
                            UserIds = DbUtil.ConvertToDataTable(userIds, "value")
                                .AsTableValuedParameter("typeIntList"),
                            RecipientType = recipientType
                        },
                        splitOn: "userId,managerId,Firstname", commandTimeout: Database.CommandTimeout,
                        commandType: System.Data.CommandType.StoredProcedure);
                 // Keys compare by UserId only, so rows naming the same manager through different
                 // detail objects collect into one list, and the details from that manager's first
                 // row become the key. Rows (5, 9), (6, 9) and (5, 12) as (user, manager) give {9:
                 // [5, 6], 12: [5]}. A user id returned twice for one manager is added twice,
                 // because nothing removes duplicates.
                 var managerGroup = new Dictionary<UserBasicDetails, List<int>>(UserBasicDetailsComparer.UserIdComparer);
                 foreach (var calendarGroup in managerUsers)
                 {
                     if (managerGroup.ContainsKey(calendarGroup.ManagerDetails))
                     {
                         managerGroup[calendarGroup.ManagerDetails].Add(calendarGroup.UserId);
                     }
                     else
                     {
                         managerGroup.Add(calendarGroup.ManagerDetails, new List<int>() {calendarGroup.UserId});
                     }
                 }

                return  Result.Ok(managerGroup);
            }
            catch (SqlException ex)
            {
                Log.Error(ex);
                return Result.Fail<Dictionary<UserBasicDetails, List<int>>>("Sql Exception Occurred");
            }
        }
    }

    /// <summary>
    /// Row shape of the expiration query: the columns before user_id map onto these properties by
    /// name, and User receives the split-off user part.
    /// </summary>
    [ComVisible(true)]
    public class CalendarYearlyCertificationExpiry
    {
        public UserBasicDetails User { get; set; }
        public Guid ItemId { get; set; }
        public ItemType ItemType { get; set; }
        public string ItemTitle { get; set; }
        public CertificationType CertificationType { get; set; }
        /// <summary>
        /// Interval and start year are nullable here, so they need values before they can be passed
        /// to GetStartAndEndOfCertification as interval and startYear.
        /// </summary>
        public byte? CertYearlyInterval { get; set; }
        public short? CertYearlyStartYear { get; set; }
        public string ExpiryVariantTemplateCodekey { get; set; }
    }

    /// <summary>
    /// Row shape of the beginnings query, split at user_id the same way.
    /// </summary>
    [ComVisible(true)]
    public class CalendarYearlyCertificationBegin
    {
        public UserBasicDetails User { get; set; }
        public Guid ItemId { get; set; }
        public string ItemName { get; set; }
        public CertificationType CertificationType { get; set; }
        public byte? CertYearlyInterval { get; set; }
        public short? CertYearlyStartYear { get; set; }
        public string BeginVariantTemplateCodekey { get; set; }

        public DateTime? LastOpenStatusDate { get; set; }
    }

    /// <summary>
    /// Row shape of the notifications query, carrying the reminder template keys and manager
    /// recipient settings next to the user part.
    /// </summary>
    [ComVisible(true)]
    public class CalendarYearlyCertificationNotification
    {
        public UserBasicDetails User { get; set; }
        public Guid ItemId { get; set; }
        public ItemType ItemType { get; set; }
        public string ItemTitle { get; set; }
        public CertificationType CertificationType { get; set; }
        public byte? CertYearlyInterval { get; set; }
        public short? CertYearlyStartYear { get; set; }
        public string FirstReminderVariantTemplateCodekey { get; set; }
        public string SecondReminderVariantTemplateCodekey { get; set; }
        public ManagerReCertNotificationRecipient? ManagerFirstReminderNotificationRecipients { get; set; }
        public string ManagerFirstReminderVariantTemplateCodekey { get; set; }
        public ManagerReCertNotificationRecipient? ManagerSecondReminderNotificationRecipients { get; set; }
        public string ManagerSecondReminderVariantTemplateCodekey { get; set; }
        public int ExpirationActions { get; set; }
        public ProgressState ProgressStatus { get; set; }
    }

    /// <summary>
    /// One row of the GetManagerUsers query, pairing one managed user id with the manager's details
    /// before the rows are grouped by manager.
    /// </summary>
    [ComVisible(true)]
    public class CalendarYearlyCertificationNotificationUsersGroup
    {
        public UserBasicDetails ManagerDetails { get; set; }
        public int UserId { get; set; }
    }
}
