using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// Sorts the cells of a row by column.
	/// </summary>
	internal class CellOrderComparer<T> : IComparer<T> where T : IndexedCell
	{
		public int Compare(T x, T y)
		{
			if (x == null) return y == null ? 0 : -1;
			if (y == null) return 1;
			return x.Column.CompareTo(y.Column);
		}
	}
}
