namespace XlsRecords
{
	/// <summary>
	/// FEATURE11 and FEATURE12 records: a table of a sheet.
	/// </summary>
	internal class anf : BiffRecord2
	{
		internal anf(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
