namespace XlsRecords
{
	/// <summary>
	/// HEADER record: the page header of a sheet.
	/// </summary>
	internal class HeaderRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read; this class parses nothing.
		/// </summary>
		internal HeaderRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
