namespace XlsRecords
{
	/// <summary>
	/// CONDFMT record: the cell ranges of a conditional format.
	/// </summary>
	internal class ajt : BiffRecord2
	{
		internal ajt(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
