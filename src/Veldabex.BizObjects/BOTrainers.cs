using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the trainers of trainings (own trainers or users of the platform)</summary>
    [ComVisible(true)]
    public class BOTrainers
    {
        /// <returns>the trainers of the mandator with the name</returns>
        public static DataTable GetTrainerByName(Guid mandatorId, string firstName, string lastName)
        {
            return BOTraining.SelectTable("sp_GetTrainerByName", new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@firstName", firstName),
                new SqlParameter("@lastName", lastName)
            });
        }

        /// <returns>the trainer (or the user who is the trainer), null if there is none</returns>
        public static DataRow GetTrainerOrUser(Guid trainerId)
        {
            DataTable trainers = BOTraining.SelectTable("sp_GetTrainerOrUser", new List<SqlParameter> { new SqlParameter("@trainer_id", trainerId) });
            return trainers.Rows.Count > 0 ? trainers.Rows[0] : null;
        }
    }
}
