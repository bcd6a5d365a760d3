namespace XlsRecords
{
	/// <summary>
	/// OBNOMACROS record: the workbook has no macros for its objects.
	/// </summary>
	internal class ObNoMacrosRecord : BiffRecord2
	{
		/// <summary>
		/// Keeps only the raw id and data; this record has no behavior of its own.
		/// </summary>
		internal ObNoMacrosRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
