namespace XlsRecords
{
	/// <summary>
	/// MSODRAWING record: the drawing data of a sheet.
	/// </summary>
	internal class MsoDrawingRecord : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal MsoDrawingRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
