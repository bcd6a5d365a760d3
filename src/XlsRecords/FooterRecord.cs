namespace XlsRecords
{
	/// <summary>
	/// FOOTER record: the page footer of a sheet. A record without data means the sheet has no footer.
	/// </summary>
	internal class FooterRecord : BiffRecord2
	{
		internal FooterRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal FooterRecord() : base((int)TokenKind.Footer, new byte[0])
		{
		}
	}
}
