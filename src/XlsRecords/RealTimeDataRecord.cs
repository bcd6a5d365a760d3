namespace XlsRecords
{
	/// <summary>
	/// REALTIMEDATA record: a real time data topic the workbook reads.
	/// </summary>
	internal class RealTimeDataRecord : BiffRecord2
	{
		internal RealTimeDataRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
