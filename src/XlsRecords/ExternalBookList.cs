/*
 * Sums GetRecordSize over every external book, so each book's attached external names are counted
 * too.
 */
namespace XlsRecords
{
	internal class ExternalBookList : ItemList<ExternalBookRecord>
	{
		internal override long TotalRecordSize()
		{
			long result = 0;
			for (int i = 0; i < Count; i++)
			{
				result += this[i].GetRecordSize();
			}
			return result;
		}
	}
}
