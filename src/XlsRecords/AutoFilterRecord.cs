namespace XlsRecords
{
	/// <summary>
	/// AUTOFILTER record: the filter of an autofilter column.
	/// </summary>
	internal class AutoFilterRecord : BiffRecord2
	{
		/// <summary>
		/// Keeps the bytes as read; BiffRecord2 writes them back unchanged.
		/// </summary>
		internal AutoFilterRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
