/*
 * A shape container that takes the sheet's formatInfo slot when created, if the slot is still
 * empty. On release it clears the slot only if the slot still points here. When cloned, the copy
 * tries to take the slot only if the source held it.
 */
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

        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            ActiveShapeHolder Result = (ActiveShapeHolder)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            if (fSheetParts.formatInfo == this) Result.RegisterActive();
            return Result;
        }
    }
}
