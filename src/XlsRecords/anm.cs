namespace XlsRecords
{
	/// <summary>
	/// CRTMLFRT record: the Excel 2007 chart properties as XML.
	/// </summary>
	internal class anm : BiffRecord2
	{
		internal anm(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
