namespace XlsRecords
{
	/// <summary>
	/// OLESIZE record: the visible range of a workbook embedded as an OLE object.
	/// </summary>
	internal class OleSizeRecord : BiffRecord2
	{
		/// <summary>
		/// Holds the record id and its raw bytes without parsing them.
		/// </summary>
		internal OleSizeRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
