namespace XlsRecords
{
	/// <summary>
	/// CHARTFRTINFO record: the versions of the application that wrote the chart.
	/// </summary>
	internal class ann : BiffRecord2
	{
		internal ann(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
