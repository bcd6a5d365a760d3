namespace XlsRecords
{
	/// <summary>
	/// RECALCID record: the calculation engine that last recalculated the workbook.
	/// </summary>
	internal class afn : BiffRecord2
	{
		internal afn(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
