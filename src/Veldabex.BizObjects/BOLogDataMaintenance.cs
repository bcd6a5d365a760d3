/*
 * Purges old login-session and action-log records for one mandator and records each run in the
 * daily deletion log. Each public method reads a month count from the mandator's data-deletion
 * settings and skips the run when that count is below 1. Otherwise it fetches candidate rows from
 * a stored procedure into DeleteEntryReference objects and deletes each one through
 * DBDeletionManager with its own list of table-entry actions. Failures are caught per entry, so
 * one bad row does not stop the others; each is logged, appended to the run log and raises the
 * failure flag. Finally SavePreDeletionDailyLog stores the time span, count, text and flag, and
 * the deleted ids are returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using Dapper;
using log4net;
using WELRODOR.Utils;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Deletion;
using Veldabex.BizObjects.Deletion.Database;
using Veldabex.BizObjects.Deletion.EntryActions;
using Veldabex.BizObjects.Deletion.Interfaces;
using Veldabex.Core;
using Veldabex.DataAccess;
using static Veldabex.BizObjects.Configuration.LogDataDeletionSettings;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BOLogDataMaintenance
    {
        #region Log4Net definition

        private static readonly ILog log =
            LogManager.GetLogger(typeof (BOLogDataMaintenance));

        #endregion

        /// <summary>
        /// Dapper fills this row shape from the stored procedures' columns by property name. T is
        /// the type of the primary id, which is Guid for both queries here. A nullable id that is
        /// null adds no deletion action.
        /// </summary>
        class DeleteEntryReference<T>
        {
            public int UserId { get; set; }
            public string UserName { get; set; }
            public T Id { get; set; }
            public Guid? ExchangerLogId { get; set; }
            public Guid? ErrorFileId { get; set; }
            public Guid? FileId { get; set; }
            public Guid? LogFileId { get; set; }
            public Guid? ActionLogFileId { get; set; }
        }

        /// <summary>
        /// Both retrieve methods pass the month count through unchanged, and the stored procedure
        /// decides which rows it selects.
        /// </summary>
        static List<DeleteEntryReference<Guid>> RetrieveLoginData(Guid mandator_id, int deleteAfterMonths)
        {
            using (var cn = Database.CreateConnection())
            {
                cn.Open();

                return cn.Query<DeleteEntryReference<Guid>>(
                        "sp_GetUserLoginToBeDeleted", new {mandator_id, deleteAfterMonths},
                        commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                    .ToList();
            }
        }
        static List<DeleteEntryReference<Guid>> RetrieveActionLogData(Guid mandator_id, int deleteAfterMonths)
        {
            using (var cn = Database.CreateConnection())
            {
                cn.Open();

                return cn.Query<DeleteEntryReference<Guid>>(
                        "sp_GetActionLogToBeDeleted", new {mandator_id, deleteAfterMonths},
                        commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                    .ToList();
            }
        }

        public static List<Guid> DeleteLoginData(Mandator mandator)
        {
            // The start time comes from the database clock, like the end time saved with the log
            // entry.
            var startDateTime = Database.GetDatabaseTime();
            var deleteLog = "";
            var deletedData = new List<Guid>();
            // Set to 1 once any entry fails and passed as the status of the saved log entry; it
            // stays 0 when no exception was caught.
            int IsErrorCheck = 0;
            var loginMonths = mandator.VeldabexSettings.Jobs.DataDeletion.LogsTimeFrameMonths(LogDataEnum.Login);
            // A month count of 0 or less disables the purge: nothing is deleted and no daily log
            // entry is written.
            if (loginMonths < 1)
            {
                log.Info(
                    $"DeleteLogDataJob -> Mandator '{mandator.Name}' will be ignored for deleting '{LogDataEnum.Login.ToString().ToUpper()}' data due of configuration value!");
                return deletedData;
            }
            var itemsToBeDeleted = RetrieveLoginData(mandator.Id, loginMonths);

            // An empty list still falls through and writes a daily log entry that reports 0 from
            // 0.
            if (itemsToBeDeleted.Count == 0)
            {
                log.Info($"DeleteLogDataJob -> Mandator '{mandator.Name}' no items to be deleted!");
            }

            foreach (var deleteEntry in itemsToBeDeleted)
            {
                try
                {
                    // A login entry maps to a single session row, matched by its id.
                    var actions = new List<IEntryAction<string>>
                    {
                        new DeleteTableEntryAction("tblStatsPlatformSessions", null,
                            new List<string> {$"id='{deleteEntry.Id}'"}),
                    };
                    var result = new DBDeletionManager(actions).Execute();

                    if (result.Success)
                    {
                        log.InfoFormat("LOGIN data '{0}' for user '{1}' deleted!", deleteEntry.Id,
                            deleteEntry.UserName);
                        deletedData.Add(deleteEntry.Id);
                    }
                    else
                    {
                        // Turning a failed result into an exception sends it to the same catch as
                        // a thrown error, so both are logged and flagged the same way.
                        throw new Exception(result.Error);
                    }
                }
                catch (Exception ex)
                {
                    log.Warn(
                        $"Could not delete LOGIN data {deleteEntry.Id} in mandator {mandator.Name} for user {deleteEntry.UserName} ({deleteEntry.UserId})",
                        ex);
                    // The run log line keeps only the user id, while the warning above also names
                    // the user.
                    deleteLog +=
                        $"Could not delete LOGIN data {deleteEntry.Id} in mandator {mandator.Name} for user ({deleteEntry.UserId}). Exception: {ex.Message}{Environment.NewLine}";
                    IsErrorCheck = 1;
                }
            }

            var endDateTime = Database.GetDatabaseTime();
            // The summary line reads, for example, "<time> - 8 from 10 user login entries deleted"
            // when two entries failed. The timestamp uses the mandator's export date format
            // resource.
            deleteLog +=
                $"{Database.GetDatabaseTime().ToString(mandator.ResourceString("AdminTool.Grid.ExportDateFormatString"))} - {deletedData.Count} from {itemsToBeDeleted.Count} user login entries deleted";
            BODailyDeletionLog.SavePreDeletionDailyLog(mandator.Id, BODailyDeletionLog.DeletionType.LoginLog,
                startDateTime, endDateTime, deletedData.Count, deleteLog,IsErrorCheck);
            return deletedData;
        }
        public static List<Guid> DeleteActionLogData(Mandator mandator)
        {
            var startDateTime = Database.GetDatabaseTime();
            // A StringBuilder collects the run log here; the resulting text has the same layout as
            // the string concatenation in DeleteLoginData.
            var deleteLog = new System.Text.StringBuilder();
            var deletedData = new List<Guid>();
            int IsErrorCheck = 0;
            var actionLogMonths = mandator.VeldabexSettings.Jobs.DataDeletion.LogsTimeFrameMonths(LogDataEnum.ActionLog);
            if (actionLogMonths < 1)
            {
                log.Info(
                    $"DeleteActionLogData -> Mandator '{mandator.Name}' will be ignored for deleting '{LogDataEnum.ActionLog.ToString().ToUpper()}' data due of configuration value!");
                return deletedData;
            }
            var itemsToBeDeleted = RetrieveActionLogData(mandator.Id, actionLogMonths);

            if (itemsToBeDeleted.Count == 0)
            {
                log.Info($"DeleteActionLogData -> Mandator '{mandator.Name}' no items to be deleted!");
            }

            foreach (var deleteEntry in itemsToBeDeleted)
            {
                try
                {
                    // Actions are added in this order: the exchanger log row, then the action-log
                    // row, then up to four file rows. The deletion manager receives them in that
                    // order.
                    var actions = new List<IEntryAction<string>>();

                    if (deleteEntry.ExchangerLogId != null)
                        actions.Add(new DeleteTableEntryAction("tblQualificationExchangerLogs", null,
                            new List<string> {$"id='{deleteEntry.ExchangerLogId}'"}));

                    actions.Add(new DeleteTableEntryAction("tblActionLog", null,
                        new List<string> {$"id='{deleteEntry.Id}'"}));

                    // Each non-null file reference adds its own tblFiles deletion, so one entry
                    // removes between zero and four file rows. For example, a row with FileId and
                    // LogFileId set yields the tblActionLog action plus two tblFiles actions.
                    if (deleteEntry.FileId != null)
                        actions.Add(new DeleteTableEntryAction("tblFiles", null,
                            new List<string> {$"id='{deleteEntry.FileId}'"}));
                    if (deleteEntry.LogFileId != null)
                        actions.Add(new DeleteTableEntryAction("tblFiles", null,
                            new List<string> {$"id='{deleteEntry.LogFileId}'"}));
                    if (deleteEntry.ErrorFileId != null)
                        actions.Add(new DeleteTableEntryAction("tblFiles", null,
                            new List<string> {$"id='{deleteEntry.ErrorFileId}'"}));
                    if (deleteEntry.ActionLogFileId != null)
                        actions.Add(new DeleteTableEntryAction("tblFiles", null,
                            new List<string> {$"id='{deleteEntry.ActionLogFileId}'"}));

                    var result = new DBDeletionManager(actions).Execute();

                    if (result.Success)
                    {
                        log.InfoFormat("ACTION_LOG data '{0}' for user '{1}' deleted!", deleteEntry.Id,
                            deleteEntry.UserName);
                        deletedData.Add(deleteEntry.Id);
                    }
                    else
                    {
                        throw new Exception(result.Error);
                    }
                }
                catch (Exception ex)
                {
                    log.Warn(
                        $"Could not delete ACTION_LOG data {deleteEntry.Id} in mandator {mandator.Name} for user {deleteEntry.UserName} ({deleteEntry.UserId})",
                        ex);
                    // AppendLine after each failure keeps one failure per line ahead of the final
                    // summary.
                    deleteLog.AppendFormat(
                        "Could not delete ACTION_LOG data {0} in mandator {1} for user ({2}). Exception: {3}",
                        deleteEntry.Id, mandator.Name, deleteEntry.UserId, ex.Message).AppendLine();
                    IsErrorCheck = 1;
                }
            }
            var endDateTime = Database.GetDatabaseTime();
            deleteLog.AppendFormat("{0} - {1} from {2} action log entries deleted",
                Database.GetDatabaseTime().ToString(mandator.ResourceString("AdminTool.Grid.ExportDateFormatString")),
                deletedData.Count, itemsToBeDeleted.Count);
            // The entry is saved even when every item failed; the status flag tells such runs
            // apart from clean ones.
            BODailyDeletionLog.SavePreDeletionDailyLog(mandator.Id, BODailyDeletionLog.DeletionType.ActionLog,
                startDateTime, endDateTime, deletedData.Count, deleteLog.ToString(), IsErrorCheck);
            return deletedData;
        }
    }
}
