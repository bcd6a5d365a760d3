namespace XlsRecords
{
	/// <summary>
	/// DVAL record: the data validation settings of a sheet.
	/// </summary>
	internal class agc : BiffRecord2
	{
		internal agc(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
