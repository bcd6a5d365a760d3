/*
 * Base for readers that unpack a record holding several cells, with the next cell tracked in
 * CellIndex and the string table kept in Context. Subclasses answer Eof and ReadNextRecord.
 */
using FlexCel.Core;

namespace XlsRecords
{
    internal abstract class CellBlockReader : BiffRecord2
    {
        protected int CellIndex;
        protected SharedStringTable2 Context;

        internal CellBlockReader(int id, byte[] data, SharedStringTable2 strings) : base(id, data)
        {
            Context = strings;
        }

        internal abstract bool Eof();
        internal abstract CellRecord ReadNextRecord();

        internal override void Accept(ChartBuildContext visitor, int index, XlsWriterBase reader, ref SheetEntry entry)
        {
            visitor.SheetCells.SetCells(this, index, reader.virtualReader);
        }
    }

}
