/*
 * Splits a packed run of blank cells into single BlankCell objects, one per ReadNextRecord call.
 */
using FlexCel.Core;

namespace XlsRecords
{
    internal class BlankCellBlockReader : CellBlockReader
    {
        internal BlankCellBlockReader(int id, byte[] data, SharedStringTable2 strings) : base(id, data, strings) { }

        internal override bool Eof()
        {
            // With n cells the data is 4 + 2n + 2 bytes, so this becomes true once CellIndex
            // reaches n.
            return 4 + ((CellIndex + 1) * 2) >= fData.Length;
        }

        internal override CellRecord ReadNextRecord()
        {
            BlankCell cell = new BlankCell(ReadWord(2) + CellIndex, Context.MapStandardIndex(ReadWord(4 + CellIndex * 2)));
            CellIndex++;
            return cell;
        }
    }
}
