namespace XlsRecords
{
	/// <summary>
	/// LABELRANGES record: the row and column label ranges of a sheet.
	/// </summary>
	internal class LabelRangesRecord : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal LabelRangesRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
