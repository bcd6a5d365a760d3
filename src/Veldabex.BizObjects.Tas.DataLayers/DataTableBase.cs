using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using Veldabex.BizObjects.Tas;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    /// <summary>
    /// base class for all DataTable classes.
    /// It provides basic access to DataTable implementation
    /// </summary>
    public abstract  class DataTableBase : IDataTable
    {

        /// <summary>
        /// Subclasses define the column schema here. The parameterless base constructor calls
        /// CreateTable(), so it runs before any subclass constructor body.
        /// </summary>
        public abstract DataTable CreateTable();
        public abstract IDataTable CreateTable(DataRow[] rows);
        public abstract void AddRow(DataRow row);

        protected DataTable _table;
        protected DataRow _currentRow;
        /// <summary>
        /// -1 means there is no positioned row. MoveNext treats it as a request to start at the
        /// first row.
        /// </summary>
        protected int _currentRowIndex = -1;
        protected bool _textIsResourceId = true;
       

        #region construction

        public DataTableBase()
        {
            // This is a virtual call from the constructor; the override must not depend on state
            // set in subclass constructor bodies.
            _table = CreateTable(); ;
        }

        /// <summary>
        /// The given table is wrapped, not copied, so later changes show up in both.
        /// </summary>
        public DataTableBase(DataTable table)
        {
            _table = table;
        }

        #endregion

        #region data access

        public DataTable Table
        {
            get { return _table; }
        }

        public bool IsTextResourceId
        {
            get { return _textIsResourceId; }
            set { _textIsResourceId = value; }
        }

        public bool HasRows
        {
            get
            {
                return (_table.Rows.Count > 0);
            }
        }

        public int Length
        {
            get
            {
                return _table.Rows.Count;
            }
        }

        #endregion


        #region table operations

        /// <summary>
        /// adds a new row to the datatable and makes it the current row
        /// </summary>
        /// <returns></returns>
        public bool NewRow()
        {
            _currentRow = _table.NewRow();
            // After NewRow the current row is set but the index is -1, so a following MoveNext
            // restarts at row 0 instead of continuing.
            _currentRowIndex = -1;
            // The row is attached immediately, so property setters called afterwards write
            // straight into the table.
            _table.Rows.Add(_currentRow);
            return true;
        }

        /// <summary>
        /// resets internal current record pointer and moves to the next record in given order, 
        /// set MoveFirst to true if the first record should be selectable as well.
        /// if false will be returned, current record is undefined then.
        /// if the data set is emppty false will be returned as well.
        /// if MoveNext is called when MoveFirst has not been called, the result is identical as calling Movefirst
        /// </summary>
        /// <returns></returns>
        public bool MoveFirst()
        {
            // On an empty table the cursor is cleared and false is returned; accessing the current
            // row after that fails.
            if (!HasRows)
            {
                _currentRowIndex = -1;
                _currentRow = null;
                return false;
            }
            _currentRowIndex = 0;
            _currentRow = _table.Rows[_currentRowIndex];
            return true;
        }

        /// <summary>
        /// sets internal current record pointer to the next record in given order, 
        /// set MoveFirst to true if the first record should be selectable as well.
        /// if false (eof) will be returned, current record is undefined then.
        /// if the data set is empty false will be returned as well.
        /// if MoveNext is called when MoveFirst has not been called, the result is identical as calling Movefirst
        /// </summary>
        /// <returns></returns>
        public bool MoveNext()
        {
            if (_currentRowIndex < 0)
            {
                return MoveFirst();
            }
            // Reaching the end resets the cursor. With 3 rows, MoveNext at index 2 returns false,
            // and the next call returns row 0 again.
            if (_currentRowIndex >= (Length - 1))
            {
                _currentRowIndex = -1;
                _currentRow = null;
                return false;
            }
            _currentRowIndex++;
            _currentRow = _table.Rows[_currentRowIndex];
            return true;
        }

        /// <summary>
        /// generic select using the underlying datatable
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public IDataTable Select(string filter, string order)
        {
            // filter and order use DataTable.Select expression syntax. The matching rows are
            // copied into a new wrapper built by the subclass.
            DataRow[] rows = _table.Select(filter, order);
            return CreateTable(rows);
        }

        /// <summary>
        /// adds all rows
        /// </summary>
        /// <param name="rows"></param>
        public void AddRows(DataRow[] rows)
        {
            if (_table == null) CreateTable();
            foreach (DataRow d in rows)
                AddRow(d);
        }

        /// <summary>
        /// adds all rows in the given table
        /// </summary>
        /// <param name="dt"></param>
        public void AddRows(IDataTable dt)
        {
            // A null wrapper or a wrapper without a table is ignored.
            if (dt != null && dt.Table != null) AddRows(dt.Table);
        }

        /// <summary>
        /// adds all rows in the given table
        /// </summary>
        /// <param name="dt"></param>
        public void AddRows(DataTable dt)
        {
            if (_table == null) CreateTable();
            // Each row goes through the subclass AddRow, which copies values into new rows, so
            // rows may come from another table.
            foreach (DataRow d in dt.Rows)
                AddRow(d);
        }



        #endregion

        #region xml operations
        public string ToXml()
        {
            try
            {
                var sb = new StringBuilder();
                var xmlOut = new XmlTextWriter(new StringWriter(sb));
                _table.WriteXml(xmlOut);
                // Flush is required before reading the builder; otherwise buffered output would be
                // missing.
                xmlOut.Flush();
                return sb.ToString();
            }
            catch
            {
                // Any failure yields an empty string, so callers cannot tell an empty result from
                // an error.
                return string.Empty;
            }
        }

        public bool FromXml(string xml)
        {
            try
            {
                // DTD processing is prohibited and no resolver is set, so external entities and
                // DTDs are not loaded. ReadXml fills the existing table.
                XmlReader xmlIn = new XmlTextReader(new StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                _table.ReadXml(xmlIn);
                return true;
            }
            catch
            {
                // Any exception is reduced to false.
                return false;
            }
        }

        #endregion


    }
}
