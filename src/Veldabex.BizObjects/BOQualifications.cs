using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>the qualifications: education times (minutes) the users reach within a period of years</summary>
    [ComVisible(true)]
    public class BOQualifications
    {
        /// <returns>the education time of the user in the period towards the qualification (actualTime, actualTimeWithTransitionalYear)</returns>
        public static DataTable GetUserQualificationDetails(int userId, Guid qualificationId, DateTime startDate, DateTime endDate)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@user_id", userId),
                new SqlParameter("@qualification_id", qualificationId),
                new SqlParameter("@startDate", startDate),
                new SqlParameter("@endDate", endDate)
            };
            using (var dbAccess = new DbAccess())
            {
                int retCode = dbAccess.GetDataSetRows(out DataSet ds, "sp_GetUserQualificationDetails", parameters);
                if (retCode != 0)
                    throw new DatabaseException("sp_GetUserQualificationDetails", retCode);
                return ds.Tables[0];
            }
        }

        /// <returns>the status of the user's qualification in the period beginning at periodeStart and lasting periodeDuration years:
        /// 0 grey (nothing to reach, or the period has not begun), 1 green (reached), 2 yellow (not yet reached, the period runs), 3 red (the period ended unreached)</returns>
        public static int CalculateUserQualificationStatus(DateTime periodeStart, int periodeDuration, int actualTime, int minimumTime, AppUser user)
        {
            DateTime today = DateTime.Today;
            if (minimumTime <= 0 || periodeStart.Date > today)
                return 0;
            if (actualTime >= minimumTime)
                return 1;
            return today < periodeStart.Date.AddYears(periodeDuration) ? 2 : 3;
        }
    }
}
