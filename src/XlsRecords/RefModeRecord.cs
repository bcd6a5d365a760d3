namespace XlsRecords
{
	/// <summary>
	/// REFMODE record: the workbook shows A1 or R1C1 references.
	/// </summary>
	internal class RefModeRecord : BiffRecord2
	{
		/// <summary>
		/// Keeps the raw record bytes; nothing is parsed from them here.
		/// </summary>
		internal RefModeRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
