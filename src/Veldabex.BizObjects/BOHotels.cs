using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the hotels the participants of a training event stay in</summary>
    [ComVisible(true)]
    public class BOHotels
    {
        /// <summary>the hotels of the training event (only the given one, when a hotel id is given; sp_GetHotelsForTrainingEvent)</summary>
        public static DataTable GetHotelsForTrainingEvent(Guid trainingId, int? hotelId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@training_id", trainingId),
                hotelId.HasValue ? new SqlParameter("@hotel_id", hotelId.Value) : new SqlParameter("@hotel_id", SqlDbType.Int)
            };
            using (var dbAccess = new DbAccess())
            {
                int result = dbAccess.GetDataSetRows(out DataSet ds, "sp_GetHotelsForTrainingEvent", parameters);
                if (result != 0)
                {
                    throw new DatabaseException("sp_GetHotelsForTrainingEvent", result);
                }
                return ds.Tables[0];
            }
        }
    }
}
