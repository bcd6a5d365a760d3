namespace XlsRecords
{
	/// <summary>
	/// AUTOFILTER12 record: an Excel 2007 filter of an autofilter column.
	/// </summary>
	internal class ani : BiffRecord2
	{
		internal ani(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
