namespace XlsRecords
{
	/// <summary>
	/// FEATURE11 and FEATURE12 records: a table of a sheet.
	/// </summary>
	internal class TableFeatureRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read, and this class parses none of it.
		/// </summary>
		internal TableFeatureRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
