namespace XlsRecords
{
	/// <summary>
	/// WEBPUB record: an item of the workbook published as a web page.
	/// </summary>
	internal class WebPubRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read, and this class parses none of it.
		/// </summary>
		internal WebPubRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
