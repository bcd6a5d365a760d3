namespace XlsRecords
{
	/// <summary>
	/// SCENARIO record: a scenario of a sheet.
	/// </summary>
	internal class amo : BiffRecord2
	{
		internal amo(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
