using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Import
{
    /// <summary>base of the imported records: they save inside the connection and transaction of the import when one is set</summary>
    [Serializable]
    [ComVisible(true)]
    public class ImportBaseClass
    {
        /// <summary>
        /// Connection and transaction are not serialized. A deserialized record holds null for both
        /// until they are set again.
        /// </summary>
        [NonSerialized]
        private SqlConnection _connection;
        [NonSerialized]
        private SqlTransaction _transaction;

        public SqlConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        public SqlTransaction Transaction
        {
            get { return _transaction; }
            set { _transaction = value; }
        }
    }
}
