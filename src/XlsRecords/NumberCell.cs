/*
 * Holds a numeric cell as a full 8-byte double, read from offset 6 of the record data or given
 * directly under record id 515. WriteTo and WriteBiff append the double's bytes after the base
 * fields, GetDataLength counts those 8 bytes, and WriteXml writes the value as a v element.
 */
namespace XlsRecords
{
    internal class NumberCell : CellRecord
    {
        private double cellValue;

        internal NumberCell(int id, byte[] data, SharedStringTable2 strings) : base(id, data, strings)
        {
            // Uses BitConverter's byte order, the same one WriteTo uses when writing the value
            // back.
            cellValue = System.BitConverter.ToDouble(data, 6);
        }

        internal NumberCell(int column, int xf, double num) : base(515, column, xf)
        {
            cellValue = num;
        }

        internal override object GetValue(ISheetAccess sheet)
        {
            return cellValue;
        }

        protected override BiffRecord Clone(ObjectLinkInfo link)
        {
            NumberCell copy = (NumberCell)base.Clone(link);
            copy.cellValue = cellValue;
            return copy;
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
        {
            base.WriteTo(writer, context, row);
            writer.Write(System.BitConverter.GetBytes(cellValue), 8);
        }

        internal override void WriteBiff(BiffWriter writer, int row, WorkbookHelper workbook)
        {
            base.WriteBiff(writer, row, workbook);
            // Nothing cell-specific is written when CanWriteBiff rejects this row.
            if (!CanWriteBiff(row)) return;
            writer.WriteByteValue(0x3);
            writer.WriteUInt16((ushort)row);
            writer.WriteByteValue((byte)ColumnIndex);
            writer.WriteUInt16(workbook.ClampSheetIndex(this.XfIndex));
            writer.Write(System.BitConverter.GetBytes(cellValue), 0, 8);
        }

        internal override int GetDataLength()
        {
            return base.GetDataLength() + 8;
        }

        internal override void WriteXml(ZipPackageWriter writer, int row, ChartFormatting formatting, bool extra)
        {
            writer.WriteElement("v", cellValue);
        }
    }
}
