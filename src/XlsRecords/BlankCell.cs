/*
 * Represents a cell that carries only a format index (xf) and no value; it is built either from
 * record data or from a column and xf under record id 513. Blanks in adjacent columns can share
 * one multi-cell record. That record has an opening part with the header, row and first column,
 * middle parts of one xf each, and a closing part that adds this cell's column after its xf.
 * WriteXml writes nothing for a blank.
 */
using System;

namespace XlsRecords
{
    internal class BlankCell : CellRecord
    {
        internal BlankCell(int id, byte[] data, SharedStringTable2 strings) : base(id, data, strings)
        {
        }

		internal BlankCell(int column, int xf) : base(513, column, xf)
		{
		}

        internal override bool IsContiguousWith(CellRecord other, int lastColumn)
        {
			// A blank joins a run only with another blank in the very next column that does not
			// pass lastColumn. For example, column 5 followed by a blank at 6 with lastColumn 6 is
			// contiguous.
			BlankCell next = other as BlankCell; return next != null && next.ColumnIndex == this.ColumnIndex + 1 && (next.ColumnIndex <= lastColumn);
        }

        internal override void WriteMulBlank(IBinaryWriter writer, RecordWriteContext context, int row, int totalSize)
        {
			// The stored length is totalSize minus 4.
			writer.WriteKeyedPair(190, (UInt16)(totalSize - 4));
			// Packs the row into the low 16 bits and this column into the high 16 bits; for
			// example, row 3 and column 2 give 0x00020003.
			writer.WriteUInt32((UInt16)row + ((uint)(UInt16)this.ColumnIndex << 16));
			writer.WriteUInt16(context.GetBiffXf(this.XfIndex));
        }

        internal override void WriteBlankBody(IBinaryWriter writer, RecordWriteContext context)
        {
			
			writer.WriteUInt16(context.GetBiffXf(this.XfIndex));
        }

        internal override void WriteBlankTrailer(IBinaryWriter writer, RecordWriteContext context)
        {
			writer.WriteUInt16(context.GetBiffXf(this.XfIndex));
			writer.WriteUInt16((UInt16)this.ColumnIndex);
        }

        internal override int GetStandaloneRecordSize()
        {
            return GetRecordSize();
        }

        internal override int GetHeaderSize()
        {
            return 2;
        }

        internal override int GetTrailerSize()
        {
		  return 4;
        }

        internal override void WriteBiff(BiffWriter writer, int row, WorkbookHelper workbook)
        {
            base.WriteBiff(writer, row, workbook);
            if (!CanWriteBiff(row)) return;

            writer.WriteByteValue(0x1);
			writer.WriteUInt16((UInt16)row);
			writer.WriteByteValue((Byte)this.ColumnIndex);
			writer.WriteUInt16(workbook.ClampSheetIndex(this.XfIndex));
        }

        internal override void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool extra)
        {
        }
    }
}
