namespace XlsRecords
{
	/// <summary>
	/// QSI record: the settings of a query table.
	/// </summary>
	internal class anc : BiffRecord2
	{
		internal anc(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
