namespace XlsRecords
{
	/// <summary>
	/// FILTERMODE record: the sheet has filtered rows.
	/// </summary>
	internal class FilterModeRecord : BiffRecord2
	{
		/// <summary>
		/// Passes the raw record id and bytes to the base unchanged; nothing is parsed here.
		/// </summary>
		internal FilterModeRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
