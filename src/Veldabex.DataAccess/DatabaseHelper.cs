/*
 * Holds a static flag that, when set before Database is first used, stops its static constructor
 * from querying the version.
 */
using System.Data.SqlClient;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Linq.Expressions;

using Dapper;

namespace Veldabex.DataAccess
{
  [ComVisible(true)]
  public class DatabaseHelper
  {
    #region public static variables

    public static bool DoNotCheckDatabaseVersion;

    #endregion
  }
}
