namespace XlsRecords
{
	/// <summary>
	/// AUTOFILTER record: the filter of an autofilter column.
	/// </summary>
	internal class alh : BiffRecord2
	{
		internal alh(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
