namespace XlsRecords
{
	/// <summary>
	/// STYLEEXT record: the Excel 2007 properties of a cell style.
	/// </summary>
	internal class wo : BiffRecord2
	{
		internal wo(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
