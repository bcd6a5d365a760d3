namespace XlsRecords
{
	/// <summary>
	/// FORMAT record: a number format of the workbook.
	/// </summary>
	internal class FormatRecord : BiffRecord2
	{
		internal FormatRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>
		/// A FORMAT record for a number format and the index it goes by.
		/// </summary>
		internal FormatRecord(string format, int formatIndex) : base((int)TokenKind.Format, null)
		{
			XlsString text = new XlsString(ScopeKind.TwoByte, format, null, false);
			// Layout: a 2-byte index, then the string from byte 2, as FormatList reads it back.
			fData = new byte[2 + text.GetByteCount()];
			SetWord(0, formatIndex);
			text.WriteTo(fData, 2, true);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetFormatTable().Add(this);
		}
	}
}
