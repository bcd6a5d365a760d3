namespace XlsRecords
{
	/// <summary>
	/// RIGHTMARGIN record: the right page margin of a sheet, in inches.
	/// </summary>
	internal class akw : BiffRecord2
	{
		internal akw(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
