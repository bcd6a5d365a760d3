namespace XlsRecords
{
	/// <summary>
	/// LABELRANGES record: the row and column label ranges of a sheet.
	/// </summary>
	internal class amt : BiffRecord2
	{
		internal amt(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
