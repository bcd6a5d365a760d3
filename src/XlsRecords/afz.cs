namespace XlsRecords
{
	/// <summary>
	/// BOOKEXT record: the extended workbook properties.
	/// </summary>
	internal class afz : BiffRecord2
	{
		internal afz(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
