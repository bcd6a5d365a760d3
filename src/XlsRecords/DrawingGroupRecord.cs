/*
 * Per-sheet drawing record, registered once in SheetParts.drawingInfo; a second registration
 * throws ErrDgDuplicated. Release removes the drawing id from Drawings.drawingLayout and then
 * clears the slot. The drawing id lives in Instance above the low four bits. Data holds two
 * unsigned 32-bit values: a counter at offset 0 that the image reference methods raise and lower,
 * and at offset 4 a value kept in step with the layout.
 */
using FlexCel.Core;
using XlsErr=FlexCel.XlsAdapter.XlsErr;

namespace XlsRecords
{
    internal class DrawingGroupRecord : GenericShapeRecord
    {
        #region Constructors
        internal DrawingGroupRecord(RecordHeader2 id, DrawingParts parser, WorksheetParts xf, ShapeContainer parent)
            : base(id, parser, xf, parent)
        {
            RegisterGroup();
        }

        private void RegisterGroup()
        {
            if (this.SheetParts.drawingInfo != null)
            {
                ErrorHandler.ThrowException(XlsErr.ErrDgDuplicated);
            }

            this.SheetParts.drawingInfo = this;
        }


        #endregion

        #region Overrides


        /// <summary>
        /// Builds an 8-byte record of type 0xF008 with dg at offset 0 and shapeIndex + 1 at offset
        /// 4. For example, dgInstance 3 gives Instance 48, and shapeIndex 9 stores 10.
        /// </summary>
        internal DrawingGroupRecord(long dg, int dgInstance, long shapeIndex, DrawingParts parser, WorksheetParts xf, ShapeContainer parent)
            : base(new RecordHeader2(dgInstance << 4, 0xF008, 8), parser, xf, parent)
        {
            RegisterGroup();
            ByteBufferHelper.WriteUInt32(Data, 0, dg);
            ByteBufferHelper.WriteUInt32(Data, 4, shapeIndex + 1);
            this.DataPosition = DataSize;
        }


        internal override void Release()
        {
            Drawings.drawingLayout.RemoveId(GetDrawingId());
            base.Release();
            this.SheetParts.drawingInfo = null;
        }

        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            // The copy registers in the target sheet and resets its counter to 0. It then takes a
            // new drawing id and shape value from the target layout, stored in Instance and at
            // offset 4.
            DrawingGroupRecord result = (DrawingGroupRecord)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            result.RegisterGroup();
            ByteBufferHelper.WriteUInt32(result.Data, 0, 0);
            int drawingId;
            long shapeId;

            result.Drawings.drawingLayout.AllocateId(out drawingId, out shapeId);
            result.Instance = drawingId << 4;
            ByteBufferHelper.WriteUInt32(result.Data, 4, shapeId + 1);

            return result;
        }
        #endregion

        #region Properties

        internal int GetDrawingId()
        {
            return Instance >> 4;
        }

        internal long AddImageReference()
        {
            // Stores and returns the value the layout gives back for the previous offset-4 value.
            ByteBufferHelper.AddLongAt(Data, 0, 1);
            long oldDg = ByteBufferHelper.ReadUInt32(Data, 4);
            long newDg = Drawings.drawingLayout.AddImage(GetDrawingId(), oldDg);
            ByteBufferHelper.WriteUInt32(Data, 4, newDg);
            return newDg;
        }

        internal void ReleaseImageReference()
        {
            ByteBufferHelper.AddLongAt(Data, 0, -1);
            this.Drawings.drawingLayout.DecrementImageRefs(GetDrawingId());
        }

        #endregion
    }
}
