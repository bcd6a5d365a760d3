namespace XlsRecords
{
	/// <summary>
	/// MSODRAWINGGROUP record: the drawing group data shared by the drawings of the workbook.
	/// </summary>
	internal class MsoDrawingGroupRecord : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal MsoDrawingGroupRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
