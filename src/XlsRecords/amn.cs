namespace XlsRecords
{
	/// <summary>
	/// SCENMAN record: the scenario manager settings of a sheet.
	/// </summary>
	internal class amn : BiffRecord2
	{
		internal amn(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
