/*
 * Books waiting-list users onto a training through admin booking actions run as the mandator's
 * script user. ExecuteForNewSeats does this for one training; ExecuteForDeletedUser and
 * ExecuteForChangedUsers find the trainings affected by a user change and call it for each one
 * whose waiting list is advanced automatically. Failures of individual bookings are only logged,
 * never returned.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.TrainingActions.Actions;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.WaitingListAdvancement {

  [ComVisible(true)]
  public class WaitingListAdvancementBooking {

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(WaitingListAdvancementBooking));
    
    /// <summary>
    /// fromOUsubTree optionally narrows the waiting list read by GetUsersOnWaitlist; nothing is
    /// returned, so callers cannot see who was booked.
    /// </summary>
    public static void ExecuteForNewSeats(Guid trainingId, string reason, Guid mandatorId, Guid? fromOUsubTree = null) {
      Result<TrainingActionContextData> timeResult = BOTraining.GetTrainingDataForActionContext(trainingId);
      if (timeResult.Success) {
        DateTime? endDate = timeResult.Value.EndDate;
        DateTime databaseTime = Database.GetDatabaseTime();
        // A training that ended before the database's current time is skipped; when loading the
        // training data fails or there is no end date, processing goes on.
        if (endDate.HasValue && endDate < databaseTime) {
          log.InfoFormat("Skipped autobooking for finished training ({0})", timeResult.Value.Title);
          return;
        }

      }
      Result<List<TrainingUsersOnWaitList>> usersOnWaitList = BOTraining.GetUsersOnWaitlist(trainingId, fromOUsubTree);
      Mandator ma = BOMandator.GetMandator(mandatorId);
      AppUser scriptUser = ma.ScriptUser;

      if (usersOnWaitList.Success && usersOnWaitList.Value.Count() > 0) {
        foreach (TrainingUsersOnWaitList user in usersOnWaitList.Value) {
          // Each user is validated alone against the training using the mandator's multi-mandator
          // setting; only entries with a booking organisation unit go on to be booked.
          Result<List<TrainingActionUserStatus>> validationResult = BOTraining.GetUsersForTrainingForValidation(trainingId, new List<int>() { user.UserId }, ma.TrainingsMultiMandator);
          if (validationResult.Success) {
            var userwithbookinform = validationResult.Value;
            if (userwithbookinform.Where(u => u.BookingOrganisationUnitId != null).Count() > 0) {
              List<TrainingActionUserStatus> allowedUsers = userwithbookinform.Where(u => u.BookingOrganisationUnitId != null).ToList();
              // The context takes the allowed rows as a data table, the script user as actor and
              // the waiting user's hybrid participation; the cast gives null when the BOOK action
              // is not an admin booking, and then nothing is booked.
              TrainingActionAdminBooking autoBooking = new TrainingActionContext(trainingId, TrainingActionHelper.ConvertToDataTable(allowedUsers), scriptUser.UserId, scriptUser.LogonName, scriptUser.MandantId, null, trainingId)
              {
                Reason = "WaitingListAdvancementBooking " + reason,
                HybridParticipation = user.HybridParticipation
              }.TrainingActionByActionType(BOTrainingAction.ActionType.BOOK) as TrainingActionAdminBooking;

              if (autoBooking != null) {
                Result<Veldabex.BizObjects.ItemBooking.ItemBookingActionResult> result = autoBooking.Execute();
                if (result.Failure) {
                  log.Error(result.Error);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns the lookup's failure as is; otherwise Ok, even when single bookings failed, because
    /// ExecuteForNewSeats only logs those.
    /// </summary>
    public static Result ExecuteForDeletedUser(int userId, Guid mandatorId) {
      Result<List<UserTrainingStatus>> usersTrainingWaitList = BOTraining.GetUserTrainingStatusesInTheFuture(userId);
      if (usersTrainingWaitList.Failure) {
        return usersTrainingWaitList;
      }
      foreach (var info in usersTrainingWaitList.Value) {
        if (info.IsWaitingListAutomaticallyAdvanced) {
          ExecuteForNewSeats(info.Training_id, "deleted user", mandatorId);
        }
      }
      return Result.Ok();
    }

    public static Result ExecuteForChangedUser(int userId, Guid mandatorId) {
      return ExecuteForChangedUsers(new List<int>() { userId }, mandatorId);
    }

    public static Result ExecuteForChangedUsers(List<int> usersWithAddedOU, Guid mandatorId) {
      Result<List<UserTrainingStatus>> usersTrainingWaitList = BOTraining.GetUsersTrainingWaitList(usersWithAddedOU);
      if (usersTrainingWaitList.Failure) {
        return usersTrainingWaitList;
      }

      foreach (var info in usersTrainingWaitList.Value) {
        if (info.IsWaitingListAutomaticallyAdvanced) {
          ExecuteForNewSeats(info.Training_id, "changed user", mandatorId);
        }
      }
      return Result.Ok();
    }
  }
}
