namespace XlsRecords
{
	/// <summary>
	/// EOF record: closes the records of the globals or of a sheet. It has no data.
	/// </summary>
	internal class afa : BiffRecord2
	{
		internal afa(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal afa() : base((int)TokenKind.Eof, new byte[0])
		{
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.eew(this);
		}
	}
}
