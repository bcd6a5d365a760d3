/*
 * An anchored shape record whose payload is two unsigned 32-bit values, width then height. They
 * are set from a THeaderOrFooterAnchor or read from the stream, and written back as an 8-byte
 * payload. They are compared after the base comparison. Cloning registers the copy as anchored and
 * makes it the RowRecord of its parent RowShapeContainer.
 */
namespace XlsRecords
{
    using System;
    using FlexCel.Core;
    using FlexCel.XlsAdapter;

    class HeaderFooterRecord : AnchoredObject
    {
        uint anchorWidth;
        uint anchorHeight;
        internal HeaderFooterRecord(RecordHeader2 id, DrawingParts data, WorksheetParts owner, ShapeContainer parent) : base(id, data, owner, parent)
        {
        }

        internal HeaderFooterRecord(THeaderOrFooterAnchor sz, RecordHeader2 id, DrawingParts data, WorksheetParts owner, ShapeContainer parent) : base(id, data, owner, parent)
        {
            anchorWidth = (uint)sz.Width;
            anchorHeight = (uint)sz.Height;
            fDataPosition = fDataSize;
        }

        internal THeaderOrFooterAnchor GetAnchor()
        {
            return new THeaderOrFooterAnchor(anchorWidth, anchorHeight);
        }

        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            HeaderFooterRecord Result = (HeaderFooterRecord)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            // Registers the copy and then, on the next line, sets the parent's RowRecord to it.
            // The cast there throws unless the clone's parent is a RowShapeContainer.
            Result.RegisterAnchored();
            ((RowShapeContainer)Result.fParentContainer).RowRecord = Result;
            return Result;
        }


        internal void SetAnchor(THeaderOrFooterAnchor sz)
        {
            anchorWidth = (uint)sz.Width;
            anchorHeight = (uint)sz.Height;
        }

        internal override byte[] GetPayload(ChartBuildContext context)
        {
            byte[] Result = new byte[8];
            ByteBufferHelper.WriteUInt32(Result, 0, anchorWidth);
            ByteBufferHelper.WriteUInt32(Result, 4, anchorHeight);
            return Result;
        }

        internal override int CompareTo(EscherRecord otherShp)
        {
            HeaderFooterRecord Compare = otherShp as HeaderFooterRecord;
            // Any other record type, or null, gives -1, so this record orders before it.
            if (Compare == null) return -1;

            int Result = base.CompareTo(otherShp);
            if (Result != 0) return Result;

            Result = anchorWidth.CompareTo(Compare.anchorWidth);
            if (Result != 0) return Result;
            Result = anchorHeight.CompareTo(Compare.anchorHeight);
            if (Result != 0) return Result;

            return 0;
        }

        internal override void ReadRecord(ref BiffRecord2 stm, ref int filepos, bool copy, bool isFirstRecord)
        {
            // A record that declares no data reads nothing and leaves width and height unchanged.
            if (fDataSize == 0) return;

            int length = stm.DataLength() - filepos;
            if (length <= 0) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);
            // Takes the smaller of what remains in the stream and what the record still expects.
            // For example, 8 bytes declared with 5 left in the stream gives a length of 5.
            if (fDataSize - fDataPosition < length) length = fDataSize - fDataPosition;
            if (fDataPosition + length > fDataSize) ErrorHandler.ThrowException(XlsErr.ErrLoadingEscher);
            byte[] Data = new byte[length];
            ByteBufferHelper.CopyRecordChain(ref stm, ref filepos, Data, 0, length);
            ReadBoundedUInt32(ref anchorWidth, Data, 0, uint.MaxValue, length);
            ReadBoundedUInt32(ref anchorHeight, Data, 4, uint.MaxValue, length);
            // Advancing by the bytes taken lets a later call cap its read against what is still
            // missing.
            fDataPosition += length;
        }
    }

}
