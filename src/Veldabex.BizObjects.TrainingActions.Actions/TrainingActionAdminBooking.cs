/*
 * Books the context's users onto a training with one call to the stored procedure
 * sp_BookUsersOnTraining and returns the user ids it reports as booked. The training, users,
 * executing user, reason and hybrid participation all come from the TrainingActionBase context.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using Dapper;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    /// <summary>an administrator (or the script user) books the users of the context onto the training</summary>
    [ComVisible(true)]
    public class TrainingActionAdminBooking : TrainingActionBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TrainingActionAdminBooking));

        public TrainingActionAdminBooking(TrainingActionContext context)
            : base(context)
        {
        }

        public Result<ItemBookingActionResult> Execute()
        {
            try
            {
                // The using block closes the connection on return and on exception.
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    // Users travel as one table-valued parameter of type
                    // dbo.typeTrainingActionUsers, and each returned row is read as one booked
                    // user id.
                    var booked = connection.Query<int>("sp_BookUsersOnTraining", new
                    {
                        training_id = Context.TrainingId,
                        users = Context.Users.AsTableValuedParameter("dbo.typeTrainingActionUsers"),
                        current_user_id = Context.ExecutingUserId,
                        reason = Context.Reason,
                        hybridParticipation = (int)Context.HybridParticipation
                    }, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();
                    // An empty result gives a successful Result with no booked ids.
                    return Result.Ok(new ItemBookingActionResult { BookedUserIds = booked });
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is logged and turned into a failed Result; any other exception
                // reaches the caller.
                log.Error("sp_BookUsersOnTraining failed", ex);
                return Result.Fail<ItemBookingActionResult>("SqlException occurred calling sp_BookUsersOnTraining: {0}", ex.Message);
            }
        }
    }
}
