namespace XlsRecords
{
    using FlexCel.Core;
    using FlexCel.XlsAdapter;

    class ActiveShapeHolder : ShapeContainer
    {
        internal ActiveShapeHolder(RecordHeader2 id, DrawingParts data, WorksheetParts owner, ShapeContainer parent) : base(id, data, owner, parent)
        {
            RegisterActive();
        }

        private void RegisterActive()
        {
            if (eny.formatInfo == null) eny.formatInfo = this;
        }

        internal override void Release()
        {
            base.Release();
            if (eny.formatInfo == this) eny.formatInfo = null;
        }

        protected override EscherRecord CloneRecord(int recPos, int recSize, WorksheetParts newOwner, DrawingParts newData, ObjectLinkInfo links)
        {
            ActiveShapeHolder Result = (ActiveShapeHolder)base.CloneRecord(recPos, recSize, newOwner, newData, links);
            if (eny.formatInfo == this) Result.RegisterActive();
            return Result;
        }
    }
}
