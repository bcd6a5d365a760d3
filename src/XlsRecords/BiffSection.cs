using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// A section of a BIFF8 stream, the globals or a sheet: its records between a BOF and an EOF record.
	/// </summary>
	internal abstract class BiffSection
	{
		private BofRecord bof;
		private EofRecord eof;

		internal BofRecord GetBof()
		{
			return bof;
		}

		internal void SetBof(BofRecord value)
		{
			bof = value;
		}

		internal EofRecord GetEof()
		{
			return eof;
		}

		internal void SetEof(EofRecord value)
		{
			eof = value;
		}

		internal abstract void ReadRecords(XlsWriterBase reader, BofRecord first);
		internal abstract void Write(IBinaryWriter writer, RecordWriteContext context);
		internal abstract void WriteRange(IBinaryWriter writer, RecordWriteContext context, int sheet, TXlsCellRange range);
		internal abstract void WriteFormats(BiffWriter writer, WorkbookHelper helper);

		/// <summary>
		/// The base size counts only the BOF and EOF records; overrides add the records between
		/// them.
		/// </summary>
		internal virtual long GetTotalSize(PasswordHolder passwords, bool repeatable)
		{
			return bof.GetTotalSize() + eof.GetTotalSize();
		}

		/// <summary>
		/// Like GetTotalSize, only the BOF and EOF are counted here, whatever the range.
		/// </summary>
		internal virtual long GetRangeSize(int sheet, TXlsCellRange range, PasswordHolder passwords, bool repeatable)
		{
			return bof.GetTotalSize() + eof.GetTotalSize();
		}
	}
}
