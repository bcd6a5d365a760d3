namespace XlsRecords
{
	/// <summary>
	/// The axis record of a chart axis block.
	/// </summary>
	internal class AxisRecord : BiffRecord2
	{
		internal AxisRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
