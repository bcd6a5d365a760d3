namespace XlsRecords
{
	/// <summary>
	/// DCONBIN record: a built-in named source range of a data consolidation.
	/// </summary>
	internal class ana : BiffRecord2
	{
		internal ana(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
