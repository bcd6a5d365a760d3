/*
 * Keeps a load-balanced node's cache in step with other nodes through SQL Server query
 * notifications. SetHandler subscribes an SqlDependency to a query over rows in the
 * invalid-objects table that other nodes have written above the highest id already seen. When that
 * query's result changes, CachedObjectOnChanged calls the inherited InvalidateCache and subscribes
 * again. The node id, the last seen id and InvalidateCache come from the base class.
 */
using System;
using System.Data.SqlClient;
using log4net;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public class DataLayerCacheNLBSqlNotification : DataLayerCacheNLBbase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof (DataLayerCacheNLBSqlNotification));

        public DataLayerCacheNLBSqlNotification()
        {
            // Subscribes at construction, so notifications start as soon as the factory builds the
            // instance.
            SetHandler();
        }

        private void SetHandler()
        {
            bool changed = false;
            using (SqlConnection conn = Database.CreateConnection())
                using (SqlCommand cmd = new SqlCommand("SELECT Id FROM dbo.tblDataLayerCacheInvalidObjects where NodeId <> @NodeId and Id>@ObjectMaxId", conn))
                {
                    cmd.Parameters.AddWithValue("@NodeId", Convert.ToString((object)_nodeId));
                    cmd.Parameters.AddWithValue("@ObjectMaxId", _objectMaxId);
                    SqlDataReader dr = null;
                    try
                    {
                        // The dependency is created and its handler attached before the command
                        // runs; SqlDependency binds to the command at execution time.
                        SqlDependency dependency = new SqlDependency(cmd);
                        SqlDependency.Start(Database.SqlConnString);
                        dependency.OnChange +=
                            new OnChangeEventHandler(CachedObjectOnChanged);
                        conn.Open();
                        dr = cmd.ExecuteReader();
                        // Rows that already match were written before the subscription and would
                        // raise no notification, so they are recorded to be handled at once.
                        if (dr != null && dr.HasRows) changed = true; //records already changed!
                    }
                    catch (Exception exc)
                    {
                        // A failure is only logged; this node then receives no further change
                        // notifications from this subscription.
                        log.Error("DataLayerCacheNLBSqlNotification.SetHandler() failed!", exc);
                    }
                    finally
                    {
                        if (dr != null)
                            dr.Close();
                    }
                }
            // Calls the handler directly with an AlreadyChanged notice so pending rows are
            // processed outside the using blocks.
            if (changed) //records already changed!
                CachedObjectOnChanged(this, new SqlNotificationEventArgs(SqlNotificationType.Change, SqlNotificationInfo.AlreadyChanged, SqlNotificationSource.Database));

        }

        /// <summary>
        /// A query notification fires once per subscription, so a new one is needed to keep
        /// listening. It is made only when InvalidateCache returns a count above zero.
        /// </summary>
        private void CachedObjectOnChanged(object caller, SqlNotificationEventArgs e)
        {
            if (InvalidateCache() > 0)
                SetHandler();
        }
    }
}
