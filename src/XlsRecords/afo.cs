namespace XlsRecords
{
	/// <summary>
	/// WEBPUB record: an item of the workbook published as a web page.
	/// </summary>
	internal class afo : BiffRecord2
	{
		internal afo(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
