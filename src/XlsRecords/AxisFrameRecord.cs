namespace XlsRecords
{
	/// <summary>
	/// The frame record drawn around a chart axis block.
	/// </summary>
	internal class AxisFrameRecord : BiffRecord2
	{
		internal AxisFrameRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
