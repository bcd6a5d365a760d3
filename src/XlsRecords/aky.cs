namespace XlsRecords
{
	/// <summary>
	/// BOTTOMMARGIN record: the bottom page margin of a sheet, in inches.
	/// </summary>
	internal class aky : BiffRecord2
	{
		internal aky(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
