namespace XlsRecords
{
	/// <summary>
	/// GRIDSET record: the gridline print option was changed by the user.
	/// </summary>
	internal class amh : BiffRecord2
	{
		internal amh(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
