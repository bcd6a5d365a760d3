namespace XlsRecords
{
	/// <summary>
	/// AUTOFILTERINFO record: the number of autofilter columns of a sheet.
	/// </summary>
	internal class AutoFilterInfoRecord : BiffRecord2
	{
		/// <summary>
		/// Keeps the bytes as read; BiffRecord2 writes them back unchanged.
		/// </summary>
		internal AutoFilterInfoRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
