namespace XlsRecords
{
	/// <summary>
	/// USERBVIEW record: the workbook settings of a custom view.
	/// </summary>
	internal class aft : BiffRecord2
	{
		internal aft(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
