namespace XlsRecords
{
	/// <summary>
	/// The gridline record of a chart axis block.
	/// </summary>
	internal class GridRecord : BiffRecord2
	{
		internal GridRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
