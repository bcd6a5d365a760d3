namespace XlsRecords
{
	/// <summary>
	/// CALCMODE record: manual, automatic or automatic except tables calculation.
	/// </summary>
	internal class amd : BiffRecord2
	{
		internal amd(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
