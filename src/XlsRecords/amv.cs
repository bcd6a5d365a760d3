namespace XlsRecords
{
	/// <summary>
	/// FILTERMODE record: the sheet has filtered rows.
	/// </summary>
	internal class amv : BiffRecord2
	{
		internal amv(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
