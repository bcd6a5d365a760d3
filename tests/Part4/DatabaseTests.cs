/*
 * Checks the static Database state, first with no connection string and then with an unreachable
 * SQL Server. Also reads a bool through VDataReader when the column type is reported as SQL
 * Server's bit. The connection string is reset at the end so later tests start with none.
 */
using Veldabex.DataAccess;
using Xunit;

namespace Program.Tests.Part4;

public class DatabaseTests
{
    [Fact]
    public void WithoutConnectionStringTheDatabaseIsOkAndAnUnreachableServerGivesAReason()
    {
        Assert.Equal("", Database.SqlConnString);
        Assert.True(Database.DBOk);
        Assert.Null(Database.DBVersion);
        Assert.Equal("%term%", Database.GetSearchFilter("term"));

        // Port 1 on localhost and a one-second timeout make the connection fail quickly.
        Database.SetSqlConnectionStringForTesting("Server=localhost,1;Database=lms;Integrated Security=true;Connect Timeout=1");
        Database.FetchDatabaseVersion();
        Assert.Null(Database.DBVersion);
        // The failed fetch does not throw; its error is recorded in FailureReason instead.
        Assert.Contains("SqlException", Database.FailureReason);
        using (var dbAccess = new DbAccess())
        {
            Assert.Throws<System.Data.SqlClient.SqlException>(() => dbAccess.Execute("sp_GetMandator", new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>()));
        }
        Database.SetSqlConnectionStringForTesting("");
    }

    [Fact]
    public void ABooleanIsReadByNameFromASqlServerBitColumn()
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("active", typeof(bool));
        table.Rows.Add(true);
        var rows = table.CreateDataReader();
        rows.Read();
        // The proxy wraps a real DataTable reader already positioned on its first row, so only the
        // reported type name differs from a SQL Server reader.
        var reader = new Veldabex.BizObjects.DataAccess.VDataReader((System.Data.IDataReader)new BitColumns(rows).GetTransparentProxy());
        Assert.True(reader.GetBoolean("active", false));
    }

    // SQL Server's reader names a bit column's type "bit"
    private class BitColumns : System.Runtime.Remoting.Proxies.RealProxy
    {
        private readonly System.Data.IDataReader rows;
        public BitColumns(System.Data.IDataReader rows) : base(typeof(System.Data.IDataReader)) { this.rows = rows; }
        public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage message)
        {
            var call = (System.Runtime.Remoting.Messaging.IMethodCallMessage)message;
            // Only GetDataTypeName is answered here, with "bit" for any column. Every other call
            // goes through reflection to the wrapped reader.
            object value = call.MethodName == "GetDataTypeName" ? "bit" : call.MethodBase.Invoke(rows, call.Args);
            // A ReturnMessage with no out arguments passes the value back to the caller of the
            // transparent proxy.
            return new System.Runtime.Remoting.Messaging.ReturnMessage(value, null, 0, call.LogicalCallContext, call);
        }
    }
}
