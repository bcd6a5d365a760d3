/*
 * Deletes the resigned users that a stored procedure selects for the mandator's configured month
 * count, and records the run in the daily deletion log. Each returned user id is removed by
 * running sp_DeleteUser through DBDeletionManager, and after a successful deletion the
 * waiting-list advancement for that user is triggered. Per-user failures are caught, logged and
 * added to the run log. That log is saved with the time span, the count and a failure flag, and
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
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Deletion;
using Veldabex.BizObjects.Deletion.EntryActions;
using Veldabex.BizObjects.Deletion.Interfaces;
using Veldabex.BizObjects.WaitingListAdvancement;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    [ComVisible(true)]
    public class BOResignedUsersMaintenance
    {
        #region Log4Net definition

        private static readonly ILog log =
            LogManager.GetLogger(typeof (BOResignedUsersMaintenance));

        #endregion

        static List<int> RetrieveResignedUsers(Guid mandator_id, int deleteAfterMonths)
        {
            using (var cn = Database.CreateConnection())
            {
                cn.Open();

                return cn.Query<int>(
                        "sp_GetResignedUsersToBeDeleted", new {mandator_id, deleteAfterMonths},
                        commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                    .ToList();
            }
        }

        public static List<int> DeleteResignedUsers(Mandator mandator)
        {
            var startDateTime = Database.GetDatabaseTime();
            var deleteLog = "";
            var deletedData = new List<int>();
            int IsErrorCheck = 0;
            var userMonths = mandator.VeldabexSettings.Jobs.DataDeletion.UserTimeFrameMonths();
            // A month count below 1 skips the whole run, and no daily log entry is written.
            if (userMonths < 1)
            {
                log.Info(
                    $"DeleteResignedUsers -> Mandator '{mandator.Name}' will be ignored for deleting resigned users due of configuration value!");
                return deletedData;
            }
            var itemsToBeDeleted = RetrieveResignedUsers(mandator.Id, userMonths);

            // An empty list still reaches the save step below and records 0 from 0.
            if (itemsToBeDeleted.Count == 0)
            {
                log.Info($"DeleteResignedUsers -> Mandator '{mandator.Name}' no items to be deleted!");
            }
            foreach (var userId in itemsToBeDeleted)
            {
                try
                {
                    // The settings are read again for every user, and the flag is sent to the
                    // procedure as 1 or 0.
                    int trainerTeamsLinkFeatureEnabled = new VeldabexSettings(mandator.GetSetting).AdminTool.DefaultValues.TrainerTeamsLinkEnabled ? 1 : 0;
                    var actions = new List<IEntryAction<string>>
                    {
                        new CustomSqlEntryAction($"EXEC sp_DeleteUser  @user_id = {userId}, @trainerTeamsLinkFeatureEnabled = {trainerTeamsLinkFeatureEnabled}"),
                    };
                    var result = new DBDeletionManager(actions, true).Execute();

                    if (result.Success)
                    {
                        // This runs only after the deletion reports success. If it throws, the
                        // catch counts the user as failed, even though the deletion itself went
                        // through.
                        WaitingListAdvancementBooking.ExecuteForDeletedUser(userId, mandator.Id);
                        log.InfoFormat("Resigned user '{0}' deleted", userId);
                        deletedData.Add(userId);
                    }
                    else
                    {
                        throw new Exception(result.Error);
                    }
                }
                catch (Exception ex)
                {
                    log.Warn($"Could not delete resigned user {userId} in mandator {mandator.Name}.", ex);
                    deleteLog +=
                        $"Could not delete resigned user {userId} in mandator {mandator.Name}. Exception: {ex.Message}{Environment.NewLine}";
                    // A single failure marks the whole run with status 1.
                    IsErrorCheck = 1;
                }
            }

            var endDateTime = Database.GetDatabaseTime();
            // The summary line reads, for example, "<time> - 3 from 4 resigned users deleted"
            // after one failed user, and it follows any failure lines already collected.
            deleteLog +=
                $"{Database.GetDatabaseTime().ToString(mandator.ResourceString("AdminTool.Grid.ExportDateFormatString"))} - {deletedData.Count} from {itemsToBeDeleted.Count} resigned users deleted";
            BODailyDeletionLog.SavePreDeletionDailyLog(mandator.Id, BODailyDeletionLog.DeletionType.UserDeletion,
                startDateTime, endDateTime, deletedData.Count, deleteLog, IsErrorCheck);
            return deletedData;
        }
    }
}
