namespace XlsRecords
{
	/// <summary>
	/// SYNC record: the scroll synchronization of the windows of a sheet.
	/// </summary>
	internal class SyncRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read, and this class parses none of it.
		/// </summary>
		internal SyncRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
