using System.Collections.Generic;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The pivot caches of a workbook or the pivot tables of a sheet; hands range changes on to each of them.
	/// </summary>
	internal class PivotCollectionList<TItem, TCollection> where TItem : PivotElement where TCollection : PivotCacheCollection<TItem>
	{
		private List<TCollection> list = new List<TCollection>();

		/// <summary>
		/// Returns the live list, not a copy, so adding or removing entries changes what the
		/// forwards below reach.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		internal List<TCollection> get_List()
		{
			return list;
		}

		internal void ForwardCellInserted(TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
		{
			// Visits the collections in list order. With an empty list nothing happens.
			foreach (TCollection item in list) item.ForwardCellInserted(cellRange, rowCount, columnCount, link);
		}

		internal void ForwardCellDeleted(TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
		{
			foreach (TCollection item in list) item.ForwardCellDeleted(cellRange, rowCount, columnCount, link);
		}

		internal void lhs(int fromIndex, int toIndex, ChangeNotice notice)
		{
			foreach (TCollection item in list) item.ForwardRowColumnShift(fromIndex, toIndex, notice);
		}
	}
}
