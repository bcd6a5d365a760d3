namespace XlsRecords
{
	/// <summary>
	/// RECALCID record: the calculation engine that last recalculated the workbook.
	/// </summary>
	internal class RecalcIdRecord : BiffRecord2
	{
		internal RecalcIdRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
