namespace XlsRecords
{
	/// <summary>
	/// FEAT record: a shared feature (protection, ignored errors, smart tags) of a sheet.
	/// </summary>
	internal class FeatRecord : BiffRecord2
	{
		/// <summary>
		/// Passes the raw record id and bytes to the base unchanged; nothing is parsed here.
		/// </summary>
		internal FeatRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
