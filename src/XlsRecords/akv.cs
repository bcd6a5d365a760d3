namespace XlsRecords
{
	/// <summary>
	/// LEFTMARGIN record: the left page margin of a sheet, in inches.
	/// </summary>
	internal class akv : BiffRecord2
	{
		internal akv(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
