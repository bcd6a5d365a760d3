namespace XlsRecords
{
	/// <summary>
	/// QSISXTAG record: the pivot table or query table settings of a PivotTable view.
	/// </summary>
	internal class QsiSxTagRecord : BiffRecord2
	{
		/// <summary>
		/// Declares nothing beyond the constructor; all behavior comes from BiffRecord2.
		/// </summary>
		internal QsiSxTagRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
