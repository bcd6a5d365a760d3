namespace XlsRecords
{
	/// <summary>
	/// CALCMODE record: manual, automatic or automatic except tables calculation.
	/// </summary>
	internal class CalcModeRecord : BiffRecord2
	{
		/// <summary>
		/// Adds nothing to BiffRecord2; the id and payload go straight to the base class.
		/// </summary>
		internal CalcModeRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
