namespace XlsRecords
{
	/// <summary>
	/// BOOKEXT record: the extended workbook properties.
	/// </summary>
	internal class BookExtRecord : BiffRecord2
	{
		internal BookExtRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
