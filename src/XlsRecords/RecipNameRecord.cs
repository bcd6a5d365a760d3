namespace XlsRecords
{
	/// <summary>
	/// RECIPNAME record: a recipient of the routing slip.
	/// </summary>
	internal class RecipNameRecord : BiffRecord2
	{
		internal RecipNameRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
