namespace XlsRecords
{
	/// <summary>
	/// SORTDATA record: the sort settings of a range.
	/// </summary>
	internal class SortDataRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read, and this class parses none of it.
		/// </summary>
		internal SortDataRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
