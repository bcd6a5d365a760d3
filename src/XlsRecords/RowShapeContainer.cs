/*
 * A shape container with direct links to particular child records. It drops out of output when the
 * client data of its ObjectRecord2 child reports that it is not saved. In that case writing,
 * position shifting and size all skip it, so offsets and sizes agree with what is actually
 * written.
 */
namespace XlsRecords
{
    using FlexCel.XlsAdapter;

    class RowShapeContainer : ShapeContainer
    {
        internal DrawingShape CellRecord;
        internal EscherReader TextRecord;
        internal AnchoredObject RowRecord;
        internal DrawingPointAnchor NoteRecord;

        internal RowShapeContainer(RecordHeader2 id, DrawingParts data, WorksheetParts owner, ShapeContainer parent) : base(id, data, owner, parent)
        {
        }

        private bool IsSkipped()
        {
            ObjectRecord2 Client = this.GetChild<ObjectRecord2>();
            // With no ObjectRecord2 child, or with no client data, the container is treated as
            // saved.
            if (Client == null || Client.ClientData == null) return false;
            return Client.ClientData.IsNotSaved();
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
        {
            if (IsSkipped()) return;
            base.WriteTo(writer, context, breaks);
        }

        internal override void ShiftPosition(ref int recordPos, ref int streamPos, ref int clientRecords, ShapeContext breaks, int maxRecordSize, int maxContinueSize)
        {
            if (IsSkipped()) return;
            base.ShiftPosition(ref recordPos, ref streamPos, ref clientRecords, breaks, maxRecordSize, maxContinueSize);
        }

        internal override long GetDataSize()
        {
            if (IsSkipped()) return 0;
            return base.GetDataSize();
        }

        internal int Row
        {
            get
            {
                // Without a RowRecord the row is reported as 0.
                if (RowRecord == null) return 0;
                return RowRecord.FirstRow;
            }
        }

    }
}
