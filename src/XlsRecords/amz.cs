namespace XlsRecords
{
	/// <summary>
	/// DCONNAME record: a named source range of a data consolidation.
	/// </summary>
	internal class amz : BiffRecord2
	{
		internal amz(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
