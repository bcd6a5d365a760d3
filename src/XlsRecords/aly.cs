namespace XlsRecords
{
	/// <summary>
	/// CRERR record: an error of a chart data range.
	/// </summary>
	internal class aly : BiffRecord2
	{
		internal aly(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
