namespace XlsRecords
{
	/// <summary>
	/// CALCCOUNT record: the maximum number of iterations of a calculation.
	/// </summary>
	internal class CalcCountRecord : BiffRecord2
	{
		/// <summary>
		/// Adds nothing to BiffRecord2; the id and payload go straight to the base class.
		/// </summary>
		internal CalcCountRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
