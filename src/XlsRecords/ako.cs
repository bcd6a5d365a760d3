namespace XlsRecords
{
	/// <summary>
	/// HEADER record: the page header of a sheet.
	/// </summary>
	internal class ako : BiffRecord2
	{
		internal ako(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
