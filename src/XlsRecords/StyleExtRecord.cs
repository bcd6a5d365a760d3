namespace XlsRecords
{
	/// <summary>
	/// STYLEEXT record: the Excel 2007 properties of a cell style.
	/// </summary>
	internal class StyleExtRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read, and this class parses none of it.
		/// </summary>
		internal StyleExtRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
