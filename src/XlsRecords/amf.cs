namespace XlsRecords
{
	/// <summary>
	/// DELTA record: the maximum change of an iterative calculation.
	/// </summary>
	internal class amf : BiffRecord2
	{
		internal amf(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
