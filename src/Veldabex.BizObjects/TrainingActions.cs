/*
 * Models an action on a training's participants. The caller turns its users into a table with
 * ConvertToDataTable and builds a TrainingActionContext from it and the training, executing user
 * and mandator. TrainingActionByActionType then creates the concrete action for an ActionType, and
 * that action keeps the context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.TrainingActions.Actions;

namespace Veldabex.BizObjects
{
    /// <summary>the actions on the participants of a training</summary>
    [ComVisible(true)]
    public class BOTrainingAction
    {
        public enum ActionType
        {
            /// <summary>
            /// The only value; TrainingActionByActionType maps it to an admin booking.
            /// </summary>
            BOOK = 0
        }
    }
}

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>the training an action runs on: its title and dates</summary>
    [ComVisible(true)]
    public class TrainingActionContextData
    {
        public string Title { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    /// <summary>a user as a training action sees him: the organisation unit he would be booked for</summary>
    [ComVisible(true)]
    public class TrainingActionUserStatus
    {
        public int UserId { get; set; }
        /// <summary>
        /// Not copied into the table by ConvertToDataTable.
        /// </summary>
        public string StatusCode { get; set; }
        public Guid? BookingOrganisationUnitId { get; set; }
    }

    [ComVisible(true)]
    public static class TrainingActionHelper
    {
        /// <returns>the users as table (user_id, bookingOrganisationUnit_id) the actions hand to the database</returns>
        public static DataTable ConvertToDataTable(List<TrainingActionUserStatus> users)
        {
            // The list must not be null, since foreach would throw; an empty list gives a table
            // with both columns and no rows.
            var table = new DataTable();
            table.Columns.Add("user_id", typeof(int));
            table.Columns.Add("bookingOrganisationUnit_id", typeof(Guid));
            foreach (TrainingActionUserStatus user in users)
            {
                // Rows.Add fills by position, so the values must follow the column order above; a
                // missing organisation unit is stored as DBNull.
                table.Rows.Add(user.UserId, (object)user.BookingOrganisationUnitId ?? DBNull.Value);
            }
            return table;
        }
    }

    /// <summary>who does a training action for which users, and why</summary>
    [ComVisible(true)]
    public class TrainingActionContext
    {
        /// <summary>
        /// Stores the values as given, without checks; Reason and HybridParticipation are set
        /// afterwards.
        /// </summary>
        public TrainingActionContext(Guid trainingId, DataTable users, int executingUserId, string executingLogonName, Guid mandatorId, string comment, Guid itemId)
        {
            TrainingId = trainingId;
            Users = users;
            ExecutingUserId = executingUserId;
            ExecutingLogonName = executingLogonName;
            MandatorId = mandatorId;
            Comment = comment;
            ItemId = itemId;
        }

        public Guid TrainingId { get; }
        public DataTable Users { get; }
        public int ExecutingUserId { get; }
        public string ExecutingLogonName { get; }
        public Guid MandatorId { get; }
        public string Comment { get; }
        public Guid ItemId { get; }
        public string Reason { get; set; }
        public BOTraining.HybridParticipation HybridParticipation { get; set; }

        /// <summary>
        /// Each call creates a new action sharing this context; an action type with no case gives
        /// null, which callers must check.
        /// </summary>
        public TrainingActionBase TrainingActionByActionType(BOTrainingAction.ActionType actionType)
        {
            switch (actionType)
            {
                case BOTrainingAction.ActionType.BOOK:
                    return new TrainingActionAdminBooking(this);
                default:
                    return null;
            }
        }
    }
}

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    [ComVisible(true)]
    public abstract class TrainingActionBase
    {
        protected TrainingActionBase(TrainingActionContext context)
        {
            Context = context;
        }

        public TrainingActionContext Context { get; }
    }
}
