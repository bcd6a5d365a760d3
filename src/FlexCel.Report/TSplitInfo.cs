using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;

namespace  FlexCel.Report
{
	/// <summary>
	/// Class used to link a split counter with its parent data table.
	/// </summary>
	public class TSplitLink
	{
		///<summary>
		///The parent data table of the split.
		///</summary>
		internal VirtualDataTableState parentSource;

        ///<summary>
        ///Number of iterations for the parent table.
        ///</summary>
        private int splitCount;

		///<summary>
		/// A tag that links a split counter with a parent data table.
		/// </summary>
		/// <param name="aParentDataSource">The parent data table.</param>
		/// <param name="aSplitCount">The number of iterations for the parent table.</param>
		public TSplitLink(VirtualDataTableState aParentDataSource, int aSplitCount)
		{
			// No check is made: a null source or a zero or negative count is stored as given, and
			// neither can change after construction.
			parentSource = aParentDataSource;
            splitCount = aSplitCount;
        }

		/// <summary>
		/// Number of iterations for the parent table.
		/// </summary>
		public int SplitCount {get {return splitCount;}}

        /// <summary>
        /// The parent table, where the split is iterating.
        /// </summary>
        public VirtualDataTableState ParentDataSource { get { return parentSource; } }
	}
}
