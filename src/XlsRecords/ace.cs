namespace XlsRecords
{
	/// <summary>
	/// MSODRAWING record: the drawing data of a sheet.
	/// </summary>
	internal class ace : BiffRecord2
	{
		internal ace(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
