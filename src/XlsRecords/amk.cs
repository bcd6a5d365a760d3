namespace XlsRecords
{
	/// <summary>
	/// PLV record: the page layout view settings of a sheet.
	/// </summary>
	internal class amk : BiffRecord2
	{
		internal amk(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
