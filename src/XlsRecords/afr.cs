namespace XlsRecords
{
	/// <summary>
	/// DOCROUTE record: the routing slip of the workbook.
	/// </summary>
	internal class afr : BiffRecord2
	{
		internal afr(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
