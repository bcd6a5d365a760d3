namespace XlsRecords
{
	/// <summary>
	/// SIINDEX record: the kind of the data of the series that follow.
	/// </summary>
	internal class anp : BiffRecord2
	{
		internal anp(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
