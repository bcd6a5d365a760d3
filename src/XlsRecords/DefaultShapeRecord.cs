/*
 * A generic shape record whose second constructor fills its payload from a fixed byte table and
 * sets the read position to the end of that payload.
 */
namespace XlsRecords
{
    using FlexCel.Core;

    class DefaultShapeRecord : GenericShapeRecord
    {
        internal DefaultShapeRecord(RecordHeader2 id, DrawingParts data, WorksheetParts owner, ShapeContainer parent) : base(id, data, owner, parent)
        {
        }

        internal DefaultShapeRecord(DrawingParts stm, WorksheetParts owner, ShapeContainer parent) : base(new RecordHeader2(64, (int)ErrorCode.ESCHERSPLITMENUCOLORS, 16), stm, owner, parent)
        {
            // The table holds 16 bytes, matching the length given in the header above.
            byte[] Rec = { 13, 0, 0, 0x8, 12, 0, 0, 0x8, 23, 0, 0, 0x8, 247, 0, 0, 16 };
            data = Rec;
            fDataPosition = fDataSize;
        }
    }
}
