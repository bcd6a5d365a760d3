namespace XlsRecords
{
	/// <summary>
	/// SAVERECALC record: the workbook is recalculated before it is saved.
	/// </summary>
	internal class amg : BiffRecord2
	{
		internal amg(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
