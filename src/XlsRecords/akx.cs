namespace XlsRecords
{
	/// <summary>
	/// TOPMARGIN record: the top page margin of a sheet, in inches.
	/// </summary>
	internal class akx : BiffRecord2
	{
		internal akx(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
