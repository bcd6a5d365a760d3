namespace XlsRecords
{
	/// <summary>
	/// FEATHDR11 record: the next table id of a sheet.
	/// </summary>
	internal class FeatHdr11Record : BiffRecord2
	{
		/// <summary>
		/// Passes the raw record id and bytes to the base unchanged; nothing is parsed here.
		/// </summary>
		internal FeatHdr11Record(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
