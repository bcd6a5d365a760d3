namespace Veldabex.BizObjects.DTO
{
    using System;
    /// <summary>
    /// Page size and position are fixed at construction and neither is range checked; only
    /// TotalRecords can be set afterwards.
    /// </summary>
    [Serializable()]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Paging
    {
        #region Data Members
        /// <summary>
        /// The paging size
        /// </summary>
        private int _pageSize;
        /// <summary>
        /// The position within the data set
        /// </summary>
        private int _position = 1;
        #endregion

        /// <summary>
        /// Default Constructor
        /// </summary>
        private Paging() { }
        /// <summary>
        /// Constructor, setting the paging size.
        /// </summary>
        public Paging(int pageSize) 
        {
            this._pageSize = pageSize;
            // Position starts at 1.
            this._position = 1;
        }
        /// <summary>
        /// Constructor, setting page size and position within the data set.
        /// </summary>
        public Paging(int pageSize, int position)
            : this(pageSize)
        {
            // Runs after this(pageSize), replacing the default position of 1.
            this._position = position;
        }

        #region Properties
        /// <summary>
        /// Get the paging size.
        /// </summary>
        public int PageSize
        {
            get { return this._pageSize; }
        }
        /// <summary>
        /// Get the Position
        /// </summary>
        public int Position
        {
            get { return this._position; }
        }
        /// <summary>
        /// Get/Set the total records
        /// </summary>
        public int TotalRecords { get; set; }
        #endregion
    }
}
