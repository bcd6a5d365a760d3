namespace XlsRecords
{
	/// <summary>
	/// ITERATION record: iterative calculation is on.
	/// </summary>
	internal class amc : BiffRecord2
	{
		internal amc(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
