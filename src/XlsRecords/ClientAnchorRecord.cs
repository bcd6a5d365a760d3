/*
 * A 16-byte shape record holding four 32-bit coordinates. One constructor builds them from a
 * top-left point plus a width and height, and GetBounds reads all four back as ints.
 */
namespace XlsRecords
{
    using FlexCel.Core;
    using FlexCel.XlsAdapter;

    class ClientAnchorRecord : GenericShapeRecord
    {
        internal ClientAnchorRecord(RecordHeader2 id, DrawingParts data, WorksheetParts owner, ShapeContainer parent) : base(id, data, owner, parent)
        {
        }

        internal ClientAnchorRecord(DrawingParts stm, WorksheetParts owner, ShapeContainer parent, TDrawingPoint topLeft, int height, int width) : base(new RecordHeader2(0x1, (int)ErrorCode.ESCHERSPGR, 16), stm, owner, parent)
        {
            ByteBufferHelper.WriteUInt32(data, 0, topLeft.X.Emu);
            ByteBufferHelper.WriteUInt32(data, 4, topLeft.Y.Emu);
            // The right and bottom values are derived by adding the size to the corner. For
            // example, X = 100 and width = 50 store 150 at offset 8.
            ByteBufferHelper.WriteUInt32(data, 8, topLeft.X.Emu + width);
            ByteBufferHelper.WriteUInt32(data, 12, topLeft.Y.Emu + height);
            // Puts the read position at the end of the data, as for a record whose contents are
            // already complete.
            fDataPosition = fDataSize;
        }

        internal int[] GetBounds()
        {
            int[] Result = new int[4];
            // Values are cast from unsigned to int, so any stored value above int.MaxValue comes
            // back negative.
            Result[0] = (int)ByteBufferHelper.ReadUInt32(data, 0);
            Result[1] = (int)ByteBufferHelper.ReadUInt32(data, 4);
            Result[2] = (int)ByteBufferHelper.ReadUInt32(data, 8);
            Result[3] = (int)ByteBufferHelper.ReadUInt32(data, 12);
            return Result;
        }
    }
}
