namespace XlsRecords
{
	/// <summary>
	/// PRINTSIZE record: the size of a chart printed on a page.
	/// </summary>
	internal class amx : BiffRecord2
	{
		internal amx(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
