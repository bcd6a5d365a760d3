/*
 * Unpacks a multi-cell RK record into single RkCell objects. Each entry is a 2-byte xf and a
 * 4-byte value, which are copied into a 10-byte buffer with the row and column.
 */
using FlexCel.Core;

namespace XlsRecords
{
    internal class RkCellBlockReader : CellBlockReader
    {
        int entrySize = 6;

        internal RkCellBlockReader(int id, byte[] data, SharedStringTable2 strings) : base(id, data, strings)
        {
        }

        internal override bool Eof()
        {
            // With n entries the data is 4 + 6n + 2 bytes. For example, n = 2 gives 18 bytes, so
            // CellIndex 2 gives 22 >= 18 and ends the run.
            return 4 + (CellIndex + 1) * entrySize >= fData.Length;
        }

        internal override CellRecord ReadNextRecord()
        {
            int size = 10;
            byte[] data = new byte[size];
            ByteBufferHelper.WriteUInt16(data, 0, ReadWord(0));
            ByteBufferHelper.WriteUInt16(data, 2, ReadWord(2) + CellIndex);
            ByteBufferHelper.WriteUInt16(data, 4, ReadWord(4 + CellIndex * entrySize));
            ByteBufferHelper.WriteUInt32(data, 6, ReadCardinal(6 + CellIndex * entrySize));

            CellRecord cell = new RkCell(638, data, Context);
            CellIndex++;

            return cell;
        }
    }
}
