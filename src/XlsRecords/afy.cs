namespace XlsRecords
{
	/// <summary>
	/// QSISXTAG record: the pivot table or query table settings of a PivotTable view.
	/// </summary>
	internal class afy : BiffRecord2
	{
		internal afy(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
