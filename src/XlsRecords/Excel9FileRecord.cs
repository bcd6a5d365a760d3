namespace XlsRecords
{
	/// <summary>
	/// EXCEL9FILE record: the file was saved by Excel 2000 or later.
	/// </summary>
	internal class Excel9FileRecord : BiffRecord2
	{
		/// <summary>
		/// Nothing is parsed; the bytes go to the base unchanged.
		/// </summary>
		internal Excel9FileRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
