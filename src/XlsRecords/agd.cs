namespace XlsRecords
{
	/// <summary>
	/// DV record: a data validation rule of a sheet.
	/// </summary>
	internal class agd : BiffRecord2
	{
		internal agd(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
