namespace Veldabex.BizObjects.DRO
{
    using System;
    using System.Data;
    /// <summary>
    /// Class stores query results TablenName Mapping information
    /// </summary>
    [Serializable()]
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class TableMapping
    {
        /// <summary>
        /// Gets index of the result set
        /// which has been returned by the stored procedure.
        /// </summary>
        public int Result { get { return 0; } }
    }

    /// <summary>
    /// Result set layout: the inherited Result is index 0 and Items is index 1.
    /// </summary>
    [Serializable()]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ItemsMapping : TableMapping
    {
        public ItemsMapping()
        {
        }

        public int Items { get { return 1; } }
    }

    [Serializable()]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ReCertificationOverview : ItemsMapping
    {
        /// <summary>
        /// Third result set; indexes 0 and 1 keep their meaning from the base classes.
        /// </summary>
        public int ExpiredYears { get { return 2; } }
    }

    /// <summary>
    /// Class stores trainings list results tablenname
    /// mapping information
    /// </summary>
    [Serializable()]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class TrainingsListMapping : TableMapping
    {
    }

    /// <summary>
    /// Class stores trainingevents filter results tablename
    /// mapping information
    /// </summary>
    [Serializable()]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class TrainingEventFilterMapping : TableMapping
    {
        /// <summary>
        /// Locations is also index 0, the same table the inherited Result names.
        /// </summary>
        public int Locations { get { return 0; }}
        public int Trainers { get { return 1; } }
        public int Modules { get { return 2; } }
        public int Organizers { get { return 3; } }
        public int Years { get { return 4; } }
    }
    /// <summary>
    /// Wraps either a DataSet or an Exception. T only supplies result set indexes through
    /// TableName.
    /// </summary>
    [Serializable()]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class QueryResult<T> where T : TableMapping
    {
        #region Private Data Members
        private Exception _ex;
        private int _totalRecords;
        private DataSet _ds;
        #endregion Private Data Members

        #region Properties
        /// <summary>
        /// Gets Table names mapping information
        /// </summary>
        public T TableName
        {
            get
            {
                // A new instance is created on every read, so T needs a public parameterless
                // constructor; Activator throws otherwise.
                return Activator.CreateInstance<T>();
            }
        }
        #endregion Properties

        #region Constructors
        private QueryResult() { }
        public QueryResult(DataSet result)
        {
            _ds = result;
            
            // Only a single table yields a default count; with zero or several tables it stays 0
            // unless a count is given.
            if (this.Tables == 1)
            { 
                //If only one result set has been returned
                //by the store procedure then return
                //the record count of the result set.
                _totalRecords = this.Result.Rows.Count;
            }
        }
        public QueryResult(DataSet result, int totalRecords)
            : this(result)
        {
            // Runs after this(result), so the given count replaces the single table row count.
            _totalRecords = totalRecords;
        }
        /// <summary>
        /// A null DataSet makes Tables 0, so no table is read and TotalRecords stays 0.
        /// </summary>
        public QueryResult(Exception ex) : this(null,0)
        {
            _ex = ex;
        }

        #endregion Constructors

        #region Public Methods
        /// <summary>
        /// Return total result record count
        /// </summary>
        public int TotalRecords 
        {
            get
            {
                return _totalRecords;
            }
        }
        /// <summary>
        /// Return actual result record count
        /// </summary>
        public int AffectedRecords
        {
            get
            {
                if (this.Tables == 1)
                {
                    //If only one result set has been returned
                    //by the store procedure then return
                    //the record count of the result set.
                    return this.Result.Rows.Count;
                }
                return 0;
            }
        }
        /// <summary>
        /// Return DataTable instance, works only if single
        /// result sets was returned by the stored procedure.
        /// </summary>
        /// <exception cref="System.Exception">Thrown if more
        /// result sets have been retun by the store procedure.
        /// Use property Results instance of getting each 
        /// result set.</exception>
        public DataTable Result
        {
            get
            {
                // Throws whenever the table count is not exactly one, including a null DataSet or
                // one with no tables.
                if (_ds != null && _ds.Tables.Count == 1)
                {
                    return _ds.Tables[0];
                }

                throw new Exception("More DataTables available! Use Results instead.");
            }
        }
        /// <summary>
        /// No of data sets returned by the stored procedure.
        /// </summary>
        public int Tables
        {
            get
            {
                if(_ds == null) { return 0;}

                return _ds.Tables.Count;
            }
        }
        /// <summary>
        /// A result set containing one by more result sets.
        /// </summary>
        public DataSet Results
        {
            get
            {
                return _ds;
            }
        }
        /// <summary>
        /// Return the each result set in the result set.
        /// </summary>
        /// <param name="index">Index of results set contains
        /// @ result sets.</param>
        /// <returns>DataTable instance / null.</returns>
        public DataTable this[int index]
        {
            get
            {
                // An index at or past Tables gives null; without a DataSet, any index from 0 up
                // gives null.
                if (index < this.Tables)
                {
                    return _ds.Tables[index];
                }
                return null;
            }
        }
        /// <summary>
        /// If an exception occurred while calling Store Procedure.
        /// </summary>
        public bool HasError
        {
            get
            {
                // Only the Exception constructor sets _ex.
                return _ex != null;
            }
        }
        /// <summary>
        /// Gets the Exception.
        /// </summary>
        public Exception Error
        {
            get { return _ex; }
        }
        #endregion Public
    }
}
