namespace XlsRecords
{
	/// <summary>
	/// LIST12 record: the style, block and display name of a table.
	/// </summary>
	internal class anh : BiffRecord2
	{
		internal anh(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
