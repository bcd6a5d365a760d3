using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the credit points (education times) the users earn with items towards their qualifications</summary>
    [ComVisible(true)]
    public class BOCreditPoints
    {
        /// <summary>which education times an export takes (0: all)</summary>
        public enum ExportFilterEnum
        {
            All = 0
        }

        /// <returns>the education times of the user in the period towards the qualification</returns>
        public static DataTable GetUsersCreditPoints(int userId, DateTime? start, DateTime? end, Guid qualificationId, bool includeExternal, ExportFilterEnum filter)
        {
            return BOTraining.SelectTable("sp_GetUsersCreditPoints", new List<SqlParameter>
            {
                new SqlParameter("@user_id", userId),
                new SqlParameter("@startDate", SqlDbType.DateTime) { Value = (object)start ?? DBNull.Value },
                new SqlParameter("@endDate", SqlDbType.DateTime) { Value = (object)end ?? DBNull.Value },
                new SqlParameter("@qualification_id", qualificationId),
                new SqlParameter("@includeExternal", includeExternal),
                new SqlParameter("@exportFilter", (int)filter)
            });
        }

        /// <returns>the exports and acknowledgements of the education time (columns created, acknowledgementDate)</returns>
        public static DataTable GetScoreExportInfo(Guid educationTimeId, Guid qualificationId)
        {
            return BOTraining.SelectTable("sp_GetScoreExportInfo", new List<SqlParameter>
            {
                new SqlParameter("@educationTime_id", educationTimeId),
                new SqlParameter("@qualification_id", qualificationId)
            });
        }
    }
}
