/*
 * Backs a user's notification center: a paged and filtered notification list, the details and
 * attachments of one mail, the read state and archiving. Each public method opens its own
 * connection, runs one stored procedure through Dapper and returns a Result. A SqlException thrown
 * during the call is logged and turned into a failed Result with a fixed message. Opening the
 * connection happens outside the try, so failures there, like any other exception type, propagate
 * to the caller. GetMailDetails uses FormatStringForIcsFile to rebuild line breaks in calendar
 * content before adding it as an attachment.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Veldabex.DataAccess;
using Veldabex.Web.ViewModel.DTO.React;
using Veldabex.Core;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BONotificationCenter
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BONotificationCenter));

        /// <summary>
        /// Numeric values that pair with the int filter parameters; All is -1, outside the 0/1 flag
        /// values.
        /// </summary>
        public enum ReadStatusFilter
        {
            All = -1,
            Unread = 0,
            Read = 1
        }

        public enum ArchivedStatusFilter
        {
            All = -1,
            NotArchived = 0,
            Archived = 1
        }

        /// <summary>
        /// All paging and filter values go to the procedure unchanged; the procedure alone
        /// interprets them. A null notificationType is sent as a database NULL.
        /// </summary>
        public static Result<List<NotificationData>> GetNotificationsForUser(int userId, int pageIndex, int notificationPerPage, int categoryFilterValue, int readStatusFilterValue, int archivedFilterValue, int? notificationType = null)
        {
            
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    var notifications = connection.Query<NotificationData>("sp_GetNotificationsForUser",
                                new
                                {
                                    userId = userId,
                                    pageIndex = pageIndex,
                                    notificationPerPage = notificationPerPage,
                                    categoryFilterValue = categoryFilterValue,
                                    readStatusFilterValue = readStatusFilterValue,
                                    archivedFilterValue = archivedFilterValue,
                                    notificationType = notificationType
                                },
                                commandType: System.Data.CommandType.StoredProcedure,
                                commandTimeout: Database.CommandTimeout).ToList();

                    return Result.Ok(notifications);
                }
                catch (SqlException ex)
                {
                    string error = "SQL Exception occurred when executing sp_GetNotificationsForUser";
                    log.Error(error, ex);
                    return Result.Fail<List<NotificationData>>(error);
                }
            }
        }

        /// <summary>
        /// Restores line breaks in iCalendar text where each property was joined by two spaces.
        /// Each keyword preceded by two spaces becomes a newline followed by the keyword, and
        /// StringBuilder.Replace replaces every occurrence. Example: "BEGIN:VCALENDAR
        /// METHOD:PUBLISH" becomes "BEGIN:VCALENDAR" + Environment.NewLine + "METHOD:PUBLISH". Text
        /// separated by a single space is left as it is.
        /// </summary>
        private static string FormatStringForIcsFile(string originalString)
        {
            List<string> parametersList = new List<string>();
            parametersList.Add("BEGIN");
            parametersList.Add("METHOD");
            parametersList.Add("PRODID");
            parametersList.Add("VERSION");
            parametersList.Add("DTSTAMP");
            parametersList.Add("SUMMARY");
            parametersList.Add("UID");
            parametersList.Add("LOCATION");
            parametersList.Add("DTSTART");
            parametersList.Add("DTEND");
            parametersList.Add("DESCRIPTION");
            parametersList.Add("STATUS");
            parametersList.Add("END");
            StringBuilder tmpString = new StringBuilder(originalString);
            foreach (string parameter in parametersList)
            {
                string oldValue = "  " + parameter;
                string newValue = Environment.NewLine + parameter;
                tmpString.Replace(oldValue, newValue);

            }
            return tmpString.ToString();
        }

        /// <summary>
        /// Reads two result sets in a fixed order, attachments first and mail details second, which
        /// must match the order the procedure returns them in.
        /// </summary>
        public static Result<MailDTO> GetMailDetails(Guid mailId)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    using (var results = connection.QueryMultiple("sp_GetMailDetails",
                            new
                            {
                                mailId = mailId
                            },
                            commandType: CommandType.StoredProcedure,
                            commandTimeout: Database.CommandTimeout))
                    {
                        var attachments = results.Read<AttachmentDTO>().ToList();
                        var mailDetails = results.Read<MailDetails>().FirstOrDefault();
                        // A missing mail still gives a successful Result, with empty details and a
                        // logged warning.
                        if (mailDetails == null)
                        {
                            mailDetails = new MailDetails();
                            log.Warn("No mail details found for mail id " + mailId.ToString());
                        }

                        // A calendar attachment named training.ics, with a null id, is added only
                        // when both the content and its MIME type are non-empty.
                        if (!string.IsNullOrEmpty(mailDetails.alternateViewContents) && !string.IsNullOrEmpty(mailDetails.alternateViewMIME))
                            attachments.Add(new AttachmentDTO
                            {
                                id = null,
                                fileName = "training.ics",
                                alternateViewContents = FormatStringForIcsFile(mailDetails.alternateViewContents),
                                alternateViewMIME = mailDetails.alternateViewMIME
                            });

                        return Result.Ok(new MailDTO
                        {
                            Attachments = attachments,
                            MailDetails = mailDetails

                        });
                    }
                }
                catch (SqlException ex)
                {
                    var error = "SQL Exception occurred when executing sp_GetAttachmentsForMail";
                    log.Error(error, ex);
                    return Result.Fail<MailDTO>(error);
                }
            }
        }

        /// <summary>
        /// The state value and the nullable notification id are passed unchanged; a null id is sent
        /// as a database NULL.
        /// </summary>
        public static Result SetNotificationReadState(int userId, Guid? notificationId, int state)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    connection.Execute("sp_SetNotificationReadState",
                            new
                            {
                                userId = userId,
                                notificationId = notificationId,
                                state = state
                            },
                            commandType: CommandType.StoredProcedure,
                            commandTimeout: Database.CommandTimeout);
                    return Result.Ok();
                }
                catch (SqlException ex)
                {
                    var error = "SQL Exception occurred when executing sp_SetNotificationReadState";
                    log.Error(error, ex);
                    return Result.Fail(error);
                }
            }
        }

        /// <summary>
        /// Archives one notification for one user through the procedure; a success Result does not
        /// report whether any row was changed.
        /// </summary>
        public static Result ArchiveNotificationForUser(Guid notificationId, int userId)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                try
                {
                    connection.Execute("sp_ArchiveNotificationForUser",
                            new
                            {
                                notificationId = notificationId,
                                userId = userId,
                            },
                            commandType: CommandType.StoredProcedure,
                            commandTimeout: Database.CommandTimeout);
                    return Result.Ok();
                }
                catch (SqlException ex)
                {
                    var error = "SQL Exception occurred when executing sp_ArchiveNotificationForUser";
                    log.Error(error, ex);
                    return Result.Fail(error);
                }
            }
        }
    }
}
