/*
 * Holds a cell whose text is stored inline in its own record bytes instead of the shared string
 * table. The raw buffer is kept whole: reads and XML output decode the string from it each time,
 * while binary writing copies it back unchanged after the header.
 */
using FlexCel.Core;

namespace XlsRecords
{
	internal class InlineStringCell : CellRecord
	{
		private byte[] buf;

		internal InlineStringCell(int id, byte[] data, SharedStringTable2 sst)
			: base(id, data, sst)
		{
			buf = data;
		}

		internal override object GetValue(ISheetAccess sheet)
		{
			BiffRecord2 reader = new BiffRecord2(RecordId, buf);
			// The string begins at byte 6 because the first six bytes are the common cell header
			// that the base class reads and writes.
			int offset = 6;
			XlsString s = new XlsString(ScopeKind.UnicodeNoCch, ref reader, ref offset);

			return s.Text;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			base.WriteTo(writer, context, row);
			// Bytes 0 to 5 are already emitted by the base class, so only the rest is copied;
			// GetDataLength adds the same buf.Length - 6 so the declared size matches.
			writer.Write(buf, 6, buf.Length - 6);
		}

		internal override int GetDataLength()
		{
			return base.GetDataLength() + buf.Length - 6;
		}

		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase writer, ref SheetEntry entry)
		{
			// Rebuilding the sheet turns the inline text into a table-backed cell that takes a
			// reference to a shared entry.
			SharedStringCell cell = new SharedStringCell(Col, XF, writer.config, writer.FontList, GetValue(context.Cells.GetSheet()));
			context.Cells.SetCell(cell, row, writer.virtualReader);
		}

		internal override void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool isSparse)
		{
            BiffRecord2 reader = new BiffRecord2(RecordId, buf);
            int offset = 6;
            XlsString s = new XlsString(ScopeKind.UnicodeNoCch, ref reader, ref offset);

			writer.WriteAttributeString("t", "inlineStr");

			writer.StartElement("is");
			writer.WriteString(s, formatting.Workbook);
			writer.EndElement();
		}
	}
}
