namespace XlsRecords
{
	/// <summary>
	/// DCON record: the data consolidation settings of a sheet.
	/// </summary>
	internal class amy : BiffRecord2
	{
		internal amy(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
