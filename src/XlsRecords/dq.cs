namespace XlsRecords
{
	/// <summary>
	/// CLRTCLIENT record: the colors of a chart.
	/// </summary>
	internal class dq : BiffRecord2
	{
		internal dq(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
