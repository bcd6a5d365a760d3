namespace XlsRecords
{
	/// <summary>
	/// REALTIMEDATA record: a real time data topic the workbook reads.
	/// </summary>
	internal class afv : BiffRecord2
	{
		internal afv(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
