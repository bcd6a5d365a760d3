using System.Collections.Generic;

namespace FlexCel.Core
{
	/// <summary>
	/// The ranges of a sheet that can still be edited when the sheet is protected.
	/// </summary>
	public class TProtectedRangeList
	{
		private readonly List<TXlsCellRange> ranges = new List<TXlsCellRange>();

		/// <summary>
		/// A copy of the list, with copies of its ranges.
		/// </summary>
		public TProtectedRangeList Clone()
		{
			TProtectedRangeList result = new TProtectedRangeList();
			foreach (TXlsCellRange range in ranges)
			{
				result.ranges.Add((TXlsCellRange)range.Clone());
			}
			return result;
		}
	}
}
