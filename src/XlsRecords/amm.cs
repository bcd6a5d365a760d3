namespace XlsRecords
{
	/// <summary>
	/// BIGNAME record and its CONTINUEBIGNAME records: a name with a value too large for one record.
	/// </summary>
	internal class amm : BiffRecord2
	{
		internal amm(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
