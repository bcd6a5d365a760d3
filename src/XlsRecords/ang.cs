namespace XlsRecords
{
	/// <summary>
	/// FEATHDR11 record: the next table id of a sheet.
	/// </summary>
	internal class ang : BiffRecord2
	{
		internal ang(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
