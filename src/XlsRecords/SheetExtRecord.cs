namespace XlsRecords
{
	/// <summary>
	/// SHEETEXT record: the extended sheet properties (tab color).
	/// </summary>
	internal class SheetExtRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read and is not parsed here.
		/// </summary>
		internal SheetExtRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
