namespace XlsRecords
{
	/// <summary>
	/// BITMAP record: the background picture of a sheet.
	/// </summary>
	internal class BackgroundRecord : BiffRecord2
	{
		internal BackgroundRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
