namespace XlsRecords
{
	/// <summary>
	/// DCONREF record: a source range of a data consolidation.
	/// </summary>
	internal class anb : BiffRecord2
	{
		internal anb(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
