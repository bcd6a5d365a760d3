namespace XlsRecords
{
	/// <summary>
	/// CHARTFRTINFO record: the versions of the application that wrote the chart.
	/// </summary>
	internal class ChartFrtInfoRecord : BiffRecord2
	{
		/// <summary>
		/// Keeps the record's bytes as read; nothing here takes them apart.
		/// </summary>
		internal ChartFrtInfoRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
