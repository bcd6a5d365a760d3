namespace XlsRecords
{
	/// <summary>
	/// SYNC record: the scroll synchronization of the windows of a sheet.
	/// </summary>
	internal class ami : BiffRecord2
	{
		internal ami(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
