using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// A section of a BIFF8 stream, the globals or a sheet: its records between a BOF and an EOF record.
	/// </summary>
	internal abstract class cm
	{
		private aez bof;
		private afa eof;

		internal aez eet()
		{
			return bof;
		}

		internal void eeu(aez value)
		{
			bof = value;
		}

		internal afa eev()
		{
			return eof;
		}

		internal void eew(afa value)
		{
			eof = value;
		}

		internal abstract void ReadRecords(XlsWriterBase reader, aez first);
		internal abstract void Write(IBinaryWriter writer, RecordWriteContext context);
		internal abstract void WriteRange(IBinaryWriter writer, RecordWriteContext context, int sheet, TXlsCellRange range);
		internal abstract void WriteFormats(BiffWriter writer, WorkbookHelper helper);

		internal virtual long GetTotalSize(PasswordHolder passwords, bool repeatable)
		{
			return bof.GetTotalSize() + eof.GetTotalSize();
		}

		internal virtual long GetRangeSize(int sheet, TXlsCellRange range, PasswordHolder passwords, bool repeatable)
		{
			return bof.GetTotalSize() + eof.GetTotalSize();
		}
	}
}
