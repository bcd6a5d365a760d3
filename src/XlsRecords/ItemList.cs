/*
 * List type holding the SortRow entries that RangeSorter sorts.
 */
using System.Collections.Generic;

namespace XlsRecords
{
    internal class SortRowList: List<SortRow>
    {
		public SortRowList()
			: base()
		{
		}
    }
}
