namespace XlsRecords
{
	/// <summary>
	/// COUNTRY record: the country of the user interface and of the system the file was saved with.
	/// </summary>
	internal class CountryRecord : BiffRecord2
	{
		internal CountryRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
