/*
 * Wraps a DataTable named TestSessions with three columns (session id, test id and status) and
 * exposes the current row's cells as typed properties. The properties read and write through the
 * cursor kept by the base class, so NewRow, MoveFirst or MoveNext must make a row current before
 * they are used. CreateTable(rows) and AddRow copy the three columns from rows of another table,
 * casting each cell to its column type.
 */
using Veldabex.BizObjects.Tas.Tests;
using System;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Tas.Organisations.Mandators;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// a wrapper for datatables retrieved from the data access layer, which contain toplevel testsessions and some other parameters
    /// </summary>
    [Serializable]
    public class DataTableTestSessions : DataTableBase
    {
        public const string COLNAME_TESTSESSION_ID = "id";
        public const string COLNAME_TEST_ID = "test_id";
        private const string COLNAME_STATUS = "status";

        private const string TABLE_NAME = "TestSessions";

        #region construction
        public DataTableTestSessions()
        {

        }

        public DataTableTestSessions(DataTable table)
            : base (table)
        {
            // A table passed in without a name is named TestSessions, while a name the caller
            // already gave it is kept.
            if (_table != null)
                if (_table.TableName == string.Empty) _table.TableName = TABLE_NAME;
        }
        #endregion

        #region access operations

        public Guid TestSessionID
        {
            get
            {
                // The cast throws if the cell holds DBNull, as a fresh row does until the id is
                // assigned.
                return (Guid)_currentRow[COLNAME_TESTSESSION_ID];
            }
            set
            {
                _currentRow[COLNAME_TESTSESSION_ID] = value;
            }
        }

        public Guid TestID
        {
            get
            {
                return (Guid)_currentRow[COLNAME_TEST_ID];
            }
            set
            {
                _currentRow[COLNAME_TEST_ID] = value;
            }
        }

        /// <summary>
        /// 0=not started yet
        /// 1=in processing
        /// 2=finished (complete, stopped, expired)
        /// </summary>
        public int Status
        {
            get
            {
                return (int)_currentRow[COLNAME_STATUS];
            }
            set
            {
                _currentRow[COLNAME_STATUS] = value;
            }
        }

        #endregion

        #region overrides

        public override DataTable CreateTable()
        {
            // Also stores the new table in _table, so calling this replaces any table the instance
            // held before.
            _table = new DataTable(TABLE_NAME);
            _table.Columns.Add(COLNAME_TESTSESSION_ID, typeof(Guid));
            _table.Columns.Add(COLNAME_TEST_ID, typeof(Guid));
            _table.Columns.Add(COLNAME_STATUS, typeof(int));
            return _table;
        }

        public override IDataTable CreateTable(DataRow[] rows)
        {
            // The rows go into a separate instance, and the current table is left untouched.
            DataTableTestSessions dtts = new DataTableTestSessions();
            foreach (DataRow r in rows)
            {
                dtts.NewRow();

                dtts.TestSessionID = (Guid)r[COLNAME_TESTSESSION_ID];
                dtts.TestID = (Guid)r[COLNAME_TEST_ID];
                dtts.Status = (int)r[COLNAME_STATUS];
            }

            return dtts;
        }

        public override void AddRow(DataRow row)
        {
            if (_table == null) CreateTable();

            // A null row is skipped without adding anything to the table.
            if (row != null)
            {
                NewRow();

                TestSessionID = (Guid)row[COLNAME_TESTSESSION_ID];
                TestID = (Guid)row[COLNAME_TEST_ID];
                Status = (int)row[COLNAME_STATUS];
            }
        }

        #endregion

    }
}
