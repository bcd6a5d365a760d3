/*
 * Reads the users' items due for a status reset for one mandator by calling
 * sp_UsersItemsForStatusReset with the two notification week counts and an optional current date,
 * returning the first result table or null when none comes back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.YearStatusReset
{
  [ComVisible(true)]
  public class YearStatusReset
  {
    public static DataTable GetUsersItemsForStatusReset(Guid mandatorId, int firstNotificationWeeks, int secondNotificationWeeks, DateTimeOffset? currentDate = null)
    {
      DbAccess dbAccess = new DbAccess();

      DataSet dataSet = null;

      try
      {
        // currentDate?.DateTime keeps the clock time and drops the offset; a null date stays null.
        var parameters = new List<SqlParameter>()
        {
          new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){ Value = mandatorId },
          new SqlParameter("@firstNotificationWeeks", SqlDbType.Int){ Value = firstNotificationWeeks },
          new SqlParameter("@secondNotificationWeeks", SqlDbType.Int){Value = secondNotificationWeeks },
          new SqlParameter("@currentDate", SqlDbType.DateTime) { Value = currentDate?.DateTime }
        };

        dataSet = dbAccess.GetDataSetRows("sp_UsersItemsForStatusReset", parameters);

        if (dataSet != null && dataSet.Tables.Count > 0)
          return dataSet.Tables[0];
      }
      finally
      {
        // Runs even when the call throws, so the connection is always closed.
        if (dataSet != null)
          dataSet.Dispose();
        dbAccess.CloseConnection();
      }
      return null;
    }
  }
}
