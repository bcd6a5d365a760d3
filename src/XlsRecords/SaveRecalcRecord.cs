namespace XlsRecords
{
	/// <summary>
	/// SAVERECALC record: the workbook is recalculated before it is saved.
	/// </summary>
	internal class SaveRecalcRecord : BiffRecord2
	{
		/// <summary>
		/// Nothing is parsed here; the id and data go straight to the base.
		/// </summary>
		internal SaveRecalcRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
