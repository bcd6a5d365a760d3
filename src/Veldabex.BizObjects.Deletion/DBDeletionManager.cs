/*
 * Runs the SQL of a list of entry actions one after another on one connection inside one
 * transaction, committing only after the last command has run. Any exception is logged and
 * returned as a failed Result carrying its message instead of being thrown. The caller chooses
 * between the shared command timeout and no timeout.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using log4net;
using Veldabex.BizObjects.Deletion.Interfaces;
using Veldabex.Core;

namespace Veldabex.BizObjects.Deletion
{
    /// <summary>runs the commands of a deletion in one transaction: all or nothing</summary>
    [ComVisible(true)]
    public class DBDeletionManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DBDeletionManager));

        private readonly List<IEntryAction<string>> _actions;
        private readonly bool _noCommandTimeout;

        /// <param name="noCommandTimeout">the commands may run as long as they take (e.g. deleting a user)</param>
        public DBDeletionManager(List<IEntryAction<string>> actions, bool noCommandTimeout = false)
        {
            _actions = actions;
            _noCommandTimeout = noCommandTimeout;
        }

        public Result Execute()
        {
            try
            {
                using (SqlConnection connection = Veldabex.DataAccess.Database.CreateConnection())
                {
                    connection.Open();
                    // Disposing the transaction without reaching Commit rolls it back, so an
                    // exception in any command also undoes every command run before it.
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        // An empty action list commits an empty transaction and returns Ok.
                        foreach (IEntryAction<string> action in _actions)
                        {
                            using (var command = new SqlCommand(action.Command, connection, transaction))
                            {
                                // In ADO.NET, a timeout of 0 means no limit. Otherwise the shared
                                // database timeout applies to each command on its own, not to the
                                // deletion as a whole.
                                command.CommandTimeout = _noCommandTimeout ? 0 : Veldabex.DataAccess.Database.CommandTimeout;
                                command.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }
                }
                return Result.Ok();
            }
            catch (Exception ex)
            {
                // Catches every exception, including connection and timeout failures, so Execute
                // reports failure only through the Result.
                log.Error("Deletion failed", ex);
                return Result.Fail(ex.Message);
            }
        }
    }
}
