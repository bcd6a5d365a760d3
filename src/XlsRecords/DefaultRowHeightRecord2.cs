namespace XlsRecords
{
	/// <summary>
	/// DEFAULTROWHEIGHT record: the height of the rows of a sheet with no ROW record.
	/// </summary>
	internal class DefaultRowHeightRecord2 : BiffRecord2
	{
		internal DefaultRowHeightRecord2(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
