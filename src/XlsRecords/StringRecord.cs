/*
 * Handles a record whose data is one string. Parsed records give their text through GetText and
 * are handed to the entry's layout in Accept. The static Write and GetSize build the same bytes
 * for any text, and use 4 bytes (the header alone) for null or empty text. The instance WriteTo
 * writes nothing and the instance sizes are 0, so the static Write is the only output path shown
 * here.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
namespace XlsRecords
{
	internal class StringRecord : BiffRecord2
	{
		internal StringRecord(int recordId, byte[] data) : base(recordId, data)
		{
		}
		internal StringRecord(string text) : base(519, null)
		{
			XlsString xlsString = new XlsString(ScopeKind.TwoByte, text, null, false);
			this.fData = new byte[xlsString.GetByteCount()];
			// fData is sized from the same XlsString before it is filled, so the buffer fits
			// exactly.
			xlsString.WriteTo(this.Data, 0, true);
		}
		/// <summary>Writes a record whose data is a string (HEADER, FOOTER); an empty string writes a record with no data.</summary>
		internal static void Write(IBinaryWriter writer, TokenKind recordId, string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				writer.WriteKeyedPair((ushort)recordId, 0);
				return;
			}
			XlsString xlsString = new XlsString(ScopeKind.TwoByte, text, null, false);
			byte[] data = new byte[xlsString.GetByteCount()];
			xlsString.WriteTo(data, 0, true);
			writer.WriteKeyedPair((ushort)recordId, (ushort)data.Length);
			writer.Write(data, data.Length);
		}
		internal static int GetSize(string text)
		{
			// Matches Write: 4 header bytes, plus the encoded string when it is not empty.
			if (string.IsNullOrEmpty(text)) return 4;
			return 4 + new XlsString(ScopeKind.TwoByte, text, null, false).GetByteCount();
		}
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
		}
		protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
		{
			return null;
		}
		internal override int GetRecordSize()
		{
			return 0;
		}
		internal override int GetDataSize()
		{
			return 0;
		}
		internal string GetText()
		{
			BiffRecord2 record = this;
			int position = 0;
			// Parses from offset 0 of this record through a record reference.
			XlsString xlsString = new XlsString(ScopeKind.TwoByte, ref record, ref position);
			return xlsString.Text;
		}
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			// The string has to arrive while a layout is active in the entry; otherwise it throws
			// ErrExcelInvalid.
			if (entry.Layout == null)
			{
				ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid, new object[0]);
			}
			entry.Layout.SetStringValue(this);
		}
	}
}
