namespace XlsRecords
{
	/// <summary>
	/// AUTOFILTER12 record: an Excel 2007 filter of an autofilter column.
	/// </summary>
	internal class AutoFilter12Record : BiffRecord2
	{
		/// <summary>
		/// Keeps the bytes as read; BiffRecord2 writes them back unchanged.
		/// </summary>
		internal AutoFilter12Record(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
