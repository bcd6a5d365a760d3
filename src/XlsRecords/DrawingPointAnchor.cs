/*
 * Anchors an object by four signed 32-bit values in a 16-byte record, at offsets 0, 4, 8 and 12.
 * An instance with a parent becomes that RowShapeContainer's NoteRecord when built or cloned, and
 * clears it on Release, so a non-null parent must be a RowShapeContainer.
 */
using FlexCel.Core;

namespace XlsRecords
{
	internal class DrawingPointAnchor:GenericShapeRecord
	{
		#region Constructors
        internal DrawingPointAnchor(RecordHeader2 id, DrawingParts parser, WorksheetParts xf, ShapeContainer parent)
			: base(id, parser, xf, parent)
		{
            AttachToStore();
		}


        /// <summary>
        /// Builds a 16-byte record of type 0xF00F. The first corner is the point in EMU cast to
        /// int, and the second adds width and height: X 1000 with width 500 gives Dx2 1500.
        /// </summary>
        internal static DrawingPointAnchor CreateFromPoint(DrawingParts parser, WorksheetParts xf, ShapeContainer parent, TDrawingPoint pos, int height, int width)
		{
            DrawingPointAnchor drawingObject = new DrawingPointAnchor(new RecordHeader2(0, 0xF00F, 0x10), parser, xf, parent);
            drawingObject.set_Dx1((int)pos.X.Emu);
            drawingObject.set_Dy1((int)pos.Y.Emu);
            drawingObject.set_Dx2((int)pos.X.Emu + width);
            drawingObject.set_Dy2((int)pos.Y.Emu + height);
		    drawingObject.DataPosition = drawingObject.DataSize;

    		return drawingObject;
        }



        #endregion

        #region Overrides
        protected void AttachToStore() {
            // A null parent is allowed and leaves nothing registered.
            if (this.ParentContainer != null)
            {
                ((RowShapeContainer)ParentContainer).NoteRecord = this;
            }
        }

        internal override void Release()
        {
            base.Release();
            // Clears the parent's NoteRecord after the base release.
            if (this.ParentContainer != null)
            {
                ((RowShapeContainer)ParentContainer).NoteRecord = null;
            }
        }


        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            DrawingPointAnchor result = (DrawingPointAnchor)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            result.AttachToStore();
            if (result.ParentContainer != null) ((RowShapeContainer)result.ParentContainer).NoteRecord = result;
            return result;
        }
		#endregion

        #region Properties


        internal int get_Dx1()
        {
	        return ByteBufferHelper.ReadInt32(Data, 0);
        }

        internal void set_Dx1(int value)
        {
            ByteBufferHelper.WriteUInt32(Data, 0, value);
        }

        internal int get_Dy1()
        {
	        return ByteBufferHelper.ReadInt32(Data, 4);
        }

        internal void set_Dy1(int value)
        {
            ByteBufferHelper.WriteUInt32(Data, 4, value);
        }

        internal int get_Dx2()
        {
            return ByteBufferHelper.ReadInt32(Data, 8);
        }

        internal void set_Dx2(int value)
        {
            ByteBufferHelper.WriteUInt32(Data, 8, value);
        }

        internal int get_Dy2()
        {
            return ByteBufferHelper.ReadInt32(Data, 12);
        }

        internal void set_Dy2(int value)
        {
            ByteBufferHelper.WriteUInt32(Data, 12, value);
        }

        
        #endregion
    }
}
