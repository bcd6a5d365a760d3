namespace XlsRecords
{
	/// <summary>
	/// SORT record: the last sort of a sheet.
	/// </summary>
	internal class amq : BiffRecord2
	{
		internal amq(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
