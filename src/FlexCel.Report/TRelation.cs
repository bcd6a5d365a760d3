using FlexCel.Render;
using FlexCel.Core;

namespace FlexCel.Report
{
	/// <summary>
	/// Stores the indices of columns that configure a relation between this and parent table.
	/// </summary>
	public class TRelation
	{
		private VirtualDataTable parentTable;
		private VirtualDataTable childTable;
		private int[] parentColumns;
		private int[] childColumns;

		///<summary>
		/// Stores the indices of columns that configure a relation between data tables.
		///</summary>
		///<param name="aParentTable">The parent table where active recordset is located.</param>
		///<param name="aChildTable">The child table that loads the data related to parent record.</param>
		///<param name="aParentColumns">The indices of the parent columns.</param>
		///<param name="aChildColumns">The indices of the child columns.</param>
		public TRelation(VirtualDataTable aParentTable, VirtualDataTable aChildTable, int[] aParentColumns, int[] aChildColumns)
		{
			parentTable = aParentTable;
			childTable = aChildTable;
			// The arrays are stored by reference, not copied, and the getters return the same
			// arrays, so a caller that changes an array it passed in or read back also changes
			// this relation.
			parentColumns = aParentColumns;
			childColumns = aChildColumns;
		}
	
		/// <summary>
		/// Indices of the parent columns.
		/// </summary>
		public int[] ParentColumns {get {return parentColumns;}}

		/// <summary>
		/// Indices of the child columns.
		/// </summary>
		public int[] ChildColumns {get {return childColumns;}}

        /// <summary>
		/// The parent table where active recordset is located.
		/// </summary>
		public VirtualDataTable ParentTable {get {return parentTable;}}
        
		/// <summary>
		/// The child table that loads the data related to parent record.
		/// </summary>
		public VirtualDataTable ChildTable {get {return childTable;}}
    }
}
