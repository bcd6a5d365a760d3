namespace XlsRecords
{
	/// <summary>
	/// The watermark picture printed behind the pages of a sheet.
	/// </summary>
	internal class WatermarkRecord : BiffRecord2
	{
		internal WatermarkRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
