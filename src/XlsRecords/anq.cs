namespace XlsRecords
{
	/// <summary>
	/// Record 0x0061 of the workbook stream.
	/// </summary>
	internal class anq : BiffRecord2
	{
		internal anq(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
