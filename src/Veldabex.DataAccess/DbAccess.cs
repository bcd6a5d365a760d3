/*
 * Runs stored procedures and scalar functions over one connection and returns their return value,
 * result sets, a reader or a scalar. Every call goes through CreateCommand, which first settles
 * any pending reader, opens the connection if needed, binds the caller's parameters and appends a
 * return-value parameter. After execution Finish copies the output values into _outParams and
 * clears the command's parameters. Output values therefore stay readable through GetOutParam only
 * until the next command runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

using log4net;

namespace Veldabex.DataAccess
{
    /// <summary>
    /// Executes stored procedures and functions on the connection of <see cref="Database"/>.
    /// The return value of a procedure is the result of Execute / GetDataSetRows (0 = ok).
    /// </summary>
    [ComVisible(true)]
    public class DbAccess : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DbAccess));

        /// <summary>
        /// Name of the parameter CreateCommand appends to every command and that Finish and
        /// ExecuteScalarFunction read back.
        /// </summary>
        private const string RETURNVALUE = "@RETURN_VALUE";

        private readonly SqlConnection _connection;
        private readonly SqlTransaction _transaction;
        /// <summary>
        /// True only when the parameterless constructor made the connection; only then does
        /// CloseConnection close it.
        /// </summary>
        private readonly bool _ownsConnection;
        private readonly Dictionary<string, object> _outParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Command behind a reader from GetDataRows, kept so its outputs can be collected later;
        /// null when no reader is pending.
        /// </summary>
        private SqlCommand _readerCommand;

        public int CommandTimeout { get; set; }

        public DbAccess()
        {
            // Created but not opened; CreateCommand opens it on first use.
            _connection = Database.CreateConnection();
            _ownsConnection = true;
            CommandTimeout = Database.CommandTimeout;
        }

        /// <summary>works inside the given (open) connection and transaction, which stay open on CloseConnection</summary>
        public DbAccess(SqlConnection connection, SqlTransaction transaction)
        {
            _connection = connection;
            // Each command joins this transaction, so the connection must be the one the
            // transaction belongs to.
            _transaction = transaction;
            CommandTimeout = Database.CommandTimeout;
        }

        #region execute

        /// <returns>the return value of the stored procedure</returns>
        public int Execute(string storedProcedure, List<SqlParameter> parameters)
        {
            using (SqlCommand cmd = CreateCommand(storedProcedure, parameters))
            {
                cmd.ExecuteNonQuery();
                return Finish(cmd);
            }
        }

        /// <returns>the return value of the stored procedure (0 for a text command), the result sets in dataSet</returns>
        public int GetDataSetRows(out DataSet dataSet, string storedProcedure, List<SqlParameter> parameters, CommandType commandType = CommandType.StoredProcedure)
        {
            dataSet = new DataSet();
            using (SqlCommand cmd = CreateCommand(storedProcedure, parameters, SqlDbType.Int, commandType))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
            {
                // The connection is already open, so Fill leaves it open afterwards.
                adapter.Fill(dataSet);
                // For a text command the return-value parameter stays unset, so Finish yields 0.
                return Finish(cmd);
            }
        }

        public DataSet GetDataSetRows(string storedProcedure, List<SqlParameter> parameters)
        {
            DataSet dataSet;
            GetDataSetRows(out dataSet, storedProcedure, parameters);
            return dataSet;
        }

        /// <summary>the reader must be closed before the out parameters can be read</summary>
        public SqlDataReader GetDataRows(string storedProcedure, List<SqlParameter> parameters)
        {
            // Not disposed here because the reader needs it; FinishReader records its outputs and
            // disposes it later.
            SqlCommand cmd = CreateCommand(storedProcedure, parameters);
            _readerCommand = cmd;
            return cmd.ExecuteReader();
        }

        /// <returns>first column of the first row of the result</returns>
        public object ExecuteScalar(string storedProcedure, List<SqlParameter> parameters)
        {
            using (SqlCommand cmd = CreateCommand(storedProcedure, parameters))
            {
                object result = cmd.ExecuteScalar();
                // Called only to record output parameters; its return value is discarded.
                Finish(cmd);
                return result;
            }
        }

        /// <returns>the value a scalar function returns</returns>
        public object ExecuteScalarFunction(string function, List<SqlParameter> parameters)
        {
            // Variant lets a function result of any SQL type come back as an object.
            using (SqlCommand cmd = CreateCommand(function, parameters, SqlDbType.Variant))
            {
                cmd.ExecuteNonQuery();
                // Read before Finish clears the parameter collection.
                object result = cmd.Parameters[RETURNVALUE].Value;
                Finish(cmd);
                return result;
            }
        }

        /// <returns>the int a scalar function returns, null for NULL</returns>
        public int? ExecuteNullableResult(string function, List<SqlParameter> parameters)
        {
            object result = ExecuteScalarFunction(function, parameters);
            // A function returning NULL gives DBNull, so null; a returned 5 gives 5.
            if (result == null || result == DBNull.Value)
            {
                return null;
            }
            return Convert.ToInt32(result);
        }

        /// <returns>value of an output parameter of the last command</returns>
        public object GetOutParam(string parameterName)
        {
            // Settles a pending reader first, so outputs of a GetDataRows call are included; an
            // unknown name yields null.
            FinishReader();
            object value;
            return _outParams.TryGetValue(parameterName, out value) ? value : null;
        }

        #endregion

        #region connection

        public void CloseConnection()
        {
            if (_ownsConnection && _connection != null)
            {
                _connection.Close();
            }
        }

        public void Dispose()
        {
            CloseConnection();
        }

        /// <summary>sets the session options for each opened connection (configuration: UseSqlSetOptions)</summary>
        public static void SqlConnection_StateChange(object sender, StateChangeEventArgs e)
        {
            // Only the change to Open matters; closing also raises this event.
            if (e.CurrentState != ConnectionState.Open)
            {
                return;
            }
            using (SqlCommand cmd = new SqlCommand("SET ARITHABORT ON; SET ANSI_NULLS ON; SET QUOTED_IDENTIFIER ON;", (SqlConnection)sender))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private SqlCommand CreateCommand(string storedProcedure, List<SqlParameter> parameters, SqlDbType returnType = SqlDbType.Int, CommandType commandType = CommandType.StoredProcedure)
        {
            // Records a pending reader's outputs before this command overwrites _outParams.
            FinishReader();
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }
            SqlCommand cmd = new SqlCommand(storedProcedure, _connection, _transaction);
            cmd.CommandType = commandType;
            cmd.CommandTimeout = CommandTimeout;
            if (parameters != null)
            {
                foreach (SqlParameter parameter in parameters)
                {
                    // Added by reference, so the caller's SqlParameter objects receive the output
                    // values directly.
                    cmd.Parameters.Add(parameter);
                }
            }
            cmd.Parameters.Add(new SqlParameter(RETURNVALUE, returnType) { Direction = ParameterDirection.ReturnValue });
            log.Debug("execute " + storedProcedure);
            return cmd;
        }

        private void FinishReader()
        {
            if (_readerCommand != null)
            {
                SqlCommand cmd = _readerCommand;
                // Cleared before Finish, so if Finish throws, the command is not left pending for
                // the next call.
                _readerCommand = null;
                Finish(cmd);
                cmd.Dispose();
            }
        }

        /// <summary>keeps the out parameters and frees the caller's parameters for the next command</summary>
        private int Finish(SqlCommand cmd)
        {
            // Cleared first so outputs of an earlier command never mix with this one's.
            _outParams.Clear();
            foreach (SqlParameter parameter in cmd.Parameters)
            {
                if (parameter.Direction != ParameterDirection.Input)
                {
                    _outParams[parameter.ParameterName] = parameter.Value;
                }
            }
            object ret = cmd.Parameters[RETURNVALUE].Value;
            cmd.Parameters.Clear();
            // Any non-int value, such as an unset return value, becomes 0.
            return ret is int ? (int)ret : 0;
        }

        #endregion
    }
}
