namespace XlsRecords
{
	/// <summary>
	/// Record 0x013F of the workbook stream.
	/// </summary>
	internal class ams : BiffRecord2
	{
		internal ams(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
