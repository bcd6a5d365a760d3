using Veldabex.DataAccess;
using Xunit;

namespace Program.Tests.Part4;

public class DatabaseTests
{
    [Fact]
    public void WithoutConnectionStringTheDatabaseIsOkAndAnUnreachableServerGivesAReason()
    {
        // Without a connection string the database counts as OK and has no version.
        Assert.Equal("", Database.SqlConnString);
        Assert.True(Database.DBOk);
        Assert.Null(Database.DBVersion);
        Assert.Equal("%term%", Database.GetSearchFilter("term"));

        // Port 1 and a one-second timeout make the connection fail quickly.
        Database.SetSqlConnectionStringForTesting("Server=localhost,1;Database=lms;Integrated Security=true;Connect Timeout=1");
        // FetchDatabaseVersion records the SqlException in FailureReason, while DbAccess.Execute
        // below throws it.
        Database.FetchDatabaseVersion();
        Assert.Null(Database.DBVersion);
        Assert.Contains("SqlException", Database.FailureReason);
        using (var dbAccess = new DbAccess())
        {
            Assert.Throws<System.Data.SqlClient.SqlException>(() => dbAccess.Execute("sp_GetMandator", new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>()));
        }
        // Resets the static connection string so later tests see none.
        Database.SetSqlConnectionStringForTesting("");
    }
}
