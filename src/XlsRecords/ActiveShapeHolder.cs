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
            if (fSheetParts.formatInfo == null) fSheetParts.formatInfo = this;
        }

        internal override void Release()
        {
            base.Release();
            if (fSheetParts.formatInfo == this) fSheetParts.formatInfo = null;
        }

        protected override EscherRecord CloneRecord(int recPos, int recSize, WorksheetParts newOwner, DrawingParts newData, ObjectLinkInfo links)
        {
            ActiveShapeHolder Result = (ActiveShapeHolder)base.CloneRecord(recPos, recSize, newOwner, newData, links);
            if (fSheetParts.formatInfo == this) Result.RegisterActive();
            return Result;
        }
    }
}
