namespace XlsRecords
{
	/// <summary>
	/// BIGNAME record and its CONTINUEBIGNAME records: a name with a value too large for one record.
	/// </summary>
	internal class BigNameRecord : BiffRecord2
	{
		internal BigNameRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
