namespace XlsRecords
{
	/// <summary>
	/// DELTA record: the maximum change of an iterative calculation.
	/// </summary>
	internal class DeltaRecord : BiffRecord2
	{
		internal DeltaRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
