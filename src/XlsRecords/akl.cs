namespace XlsRecords
{
	/// <summary>
	/// DEFAULTROWHEIGHT record: the height of the rows of a sheet with no ROW record.
	/// </summary>
	internal class akl : BiffRecord2
	{
		internal akl(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
