/*
 * Wraps a DataTable of tests for learners, with one row per test. Each row holds the test id, an
 * optional module, the mode, an order text, an execution limit, an execution count and a title for
 * the learner, and typed properties read and write the row that the base class cursor marks as
 * current. CreateTable builds the empty column layout. CreateTable(rows) and AddRow copy rows from
 * another table and accept source tables that lack the order or execution columns.
 */
using Veldabex.BizObjects.Tas.Tests;
using System;
using System.Data;
using System.Linq;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public class DataTableTests : DataTableBase
    {
        public const string COLNAME_TEST_ID = "id";
        private const string COLNAME_MODULE_ID = "module_id";
        private const string COLNAME_MODE = "mode";
        private const string COLNAME_ORDER = "order";
        public const string COLNAME_MAXIMUM_EXECUTIONS = "maximum_executions";
        public const string COLNAME_EXECUTION_COUNT = "testExecutionCount";
        public const string COLNAME_TITLE_FOR_LEARNER = "titleForLearner";

        public DataTableTests()
        {
        }

        public DataTableTests(DataTable table) : base(table)
        {
        }

        public Guid TestID
        {
            get => (Guid) _currentRow[COLNAME_TEST_ID];
            set => _currentRow[COLNAME_TEST_ID] = value;
        }

        public Guid? ModuleID
        {
            // DBNull maps to null and null maps back to DBNull, so a test without a module
            // round-trips as null.
            get => _currentRow[COLNAME_MODULE_ID] != DBNull.Value ? (Guid?) _currentRow[COLNAME_MODULE_ID] : null;
            set => _currentRow[COLNAME_MODULE_ID] = value == null ? DBNull.Value : value;
        }

        public Test.TestMode Mode
        {
            // Mode is stored as its int value and cast back to the TestMode enum on read.
            get => (Test.TestMode) (int) _currentRow[COLNAME_MODE];
            set => _currentRow[COLNAME_MODE] = (int) value;
        }

        public string Order
        {
            get => (string) _currentRow[COLNAME_ORDER];
            set => _currentRow[COLNAME_ORDER] = value;
        }
        
        public int? MaximumExecutions
        {
            get => _currentRow[COLNAME_MAXIMUM_EXECUTIONS] != DBNull.Value ? (int) _currentRow[COLNAME_MAXIMUM_EXECUTIONS] : null;
            // Assigning null leaves the cell unchanged. On a row fresh from NewRow that cell is
            // still DBNull, so the getter then returns null.
            set
            {
                if (value != null)
                    _currentRow[COLNAME_MAXIMUM_EXECUTIONS] = value.Value;
            }
        }

        public int? ExecutionCount
        {
            get => _currentRow[COLNAME_EXECUTION_COUNT] != DBNull.Value ? (int) _currentRow[COLNAME_EXECUTION_COUNT] : null;
            set
            {
                if (value != null)
                    _currentRow[COLNAME_EXECUTION_COUNT] = value.Value;
            }
        }

        public string TitleForLearner
        {
            // ToString turns a DBNull cell into an empty string instead of throwing.
            get => _currentRow[COLNAME_TITLE_FOR_LEARNER].ToString();
            set => _currentRow[COLNAME_TITLE_FOR_LEARNER] = value;
        }

        public override DataTable CreateTable()
        {
            // This only builds and returns the table; the base constructor is what stores it in
            // _table.
            var dt = new DataTable
            {
                Columns =
                {
                    { COLNAME_TEST_ID, typeof(Guid) },
                    { COLNAME_MODULE_ID, typeof(Guid) },
                    { COLNAME_MODE, typeof(int) },
                    { COLNAME_ORDER, typeof(string) },
                    { COLNAME_MAXIMUM_EXECUTIONS, typeof(int) },
                    { COLNAME_EXECUTION_COUNT, typeof(int) },
                    { COLNAME_TITLE_FOR_LEARNER, typeof(string)}
                }
            };

            return dt;
        }

        public override IDataTable CreateTable(DataRow[] rows)
        {
            var dt = new DataTableTests();

            foreach (var r in rows)
            {
                dt.NewRow();

                dt.TestID = (Guid) r[COLNAME_TEST_ID];
                dt.ModuleID = !r.IsNull(COLNAME_MODULE_ID) ? (Guid?) r[COLNAME_MODULE_ID] : null;
                dt.Mode = (Test.TestMode) (int) r[COLNAME_MODE];
                // Order and the two execution values are copied only when the source table has the
                // column and the cell is not null.
                if (r.Table.Columns.Contains(COLNAME_ORDER) && !r.IsNull(COLNAME_ORDER))
                    dt.Order = (string) r[COLNAME_ORDER];
                if(r.Table.Columns.Contains(COLNAME_MAXIMUM_EXECUTIONS) && !r.IsNull(COLNAME_MAXIMUM_EXECUTIONS))
                    dt.MaximumExecutions = (int) r[COLNAME_MAXIMUM_EXECUTIONS];
                if (r.Table.Columns.Contains(COLNAME_EXECUTION_COUNT) && !r.IsNull(COLNAME_EXECUTION_COUNT))
                    dt.ExecutionCount = (int)r[COLNAME_EXECUTION_COUNT];
                // The title column must exist in the source, and a null title becomes an empty
                // string.
                dt.TitleForLearner = r[COLNAME_TITLE_FOR_LEARNER].ToString();
            }

            return dt;
        }

        public override void AddRow(DataRow row)
        {
            if (_table == null) CreateTable();
                
            if (row != null)
            {
                NewRow();
                    
                TestID = (Guid) row[COLNAME_TEST_ID];
                ModuleID = !row.IsNull(COLNAME_MODULE_ID) ? (Guid?) row[COLNAME_MODULE_ID] : null;
                Mode = (Test.TestMode)(int) row[COLNAME_MODE];
                if (row.Table.Columns.Contains(COLNAME_ORDER) && !row.IsNull(COLNAME_ORDER))
                    Order = (string) row[COLNAME_ORDER];
                // Unlike CreateTable(rows), this path takes the execution values through text. A
                // cell holding 3 gives "3" and parses to 3, while DBNull gives an empty string,
                // fails to parse and leaves the cell unset.
                if (row.Table.Columns.Contains(COLNAME_MAXIMUM_EXECUTIONS) && int.TryParse(row[COLNAME_MAXIMUM_EXECUTIONS].ToString(), out int me))
                    MaximumExecutions = me;
                if (row.Table.Columns.Contains(COLNAME_EXECUTION_COUNT) && int.TryParse(row[COLNAME_EXECUTION_COUNT].ToString(), out int ec))
                    ExecutionCount = ec;
                TitleForLearner = row[COLNAME_TITLE_FOR_LEARNER].ToString();
            }
        }

    }
}
