namespace XlsRecords
{
	/// <summary>
	/// TABID record: the ids of the sheets of the workbook, in tab order.
	/// </summary>
	internal class afw : BiffRecord2
	{
		internal afw(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
