namespace XlsRecords
{
	/// <summary>
	/// EOF record: closes the records of the globals or of a sheet. It has no data.
	/// </summary>
	internal class EofRecord : BiffRecord2
	{
		internal EofRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>
		/// An EOF with empty data, for writing.
		/// </summary>
		internal EofRecord() : base((int)TokenKind.Eof, new byte[0])
		{
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			// The workbook keeps this record as its end marker.
			workbook.SetEof(this);
		}
	}
}
