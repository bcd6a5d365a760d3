namespace XlsRecords
{
	/// <summary>
	/// ITERATION record: iterative calculation is on.
	/// </summary>
	internal class IterationRecord : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal IterationRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
