namespace XlsRecords
{
	/// <summary>
	/// SORT record: the last sort of a sheet.
	/// </summary>
	internal class SortRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read, and this class parses none of it.
		/// </summary>
		internal SortRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
