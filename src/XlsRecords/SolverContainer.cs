/*
 * Acts as the shape container held in the sheet parts' single colorInfo slot. It gives out shape
 * ids in steps of two and runs operations over its children, each of which is cast to
 * IFormulaItem.
 */
namespace XlsRecords
{
	using FlexCel.XlsAdapter;

	internal class SolverContainer : ShapeContainer
	{
		internal long ShapeIdCounter;

		internal SolverContainer(RecordHeader2 id, DrawingParts drawings, WorksheetParts sheetParts, ShapeContainer parent) : base(id, drawings, sheetParts, parent)
		{
			Register();
		}

		private void Register()
		{
            // A second container for the same sheet parts throws; Release clears the slot before
            // the base release.
            if (fSheetParts.colorInfo == null) fSheetParts.colorInfo = this;
            else ErrorHandler.ThrowException(XlsErr.ErrSolverDuplicated);
		}

        internal override void Release()
        {
            fSheetParts.colorInfo = null;
            base.Release();
        }

        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            SolverContainer Result = (SolverContainer)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            Result.Register();	
            return Result;
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
        {
            // The low four bits are 0xF and the rest hold the child count masked to 12 bits, so 3
            // children give 0x3F and 4096 give 0x0F.
            VersionAndInstance = 0xF | ((Children.Count & 0xFFF) << 4);
            base.WriteTo(writer, context, breaks);
        }


        internal long AllocateShapeId()
        {
            // Ids grow by two per call, so starting from 0 the calls return 2, 4, 6.
            ShapeIdCounter += 2;
            return ShapeIdCounter;
        }

        internal void EnsureShapeIdAtLeast(long P)
        {
            if (ShapeIdCounter < P) ShapeIdCounter = P;
        }

        internal void RemoveMatching(DrawingShape F)
        {
            // Walks backward so that removing a child does not shift the children not yet checked.
            for(int i = Children.Count - 1; i >= 0; i--)
            {
                if (((IFormulaItem)Children[i]).NamesShape(F)) Children.RemoveAtAndDispose(i);
            }
        }

        internal void ResetAll()
        {
            for (int i = 0; i < Children.Count; i++)
            {
                ((IFormulaItem)Children[i]).FindShapes();
            }
        }

        internal void NotifyAll(int row, int count, ObjectLinkInfo r)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                ((IFormulaItem)Children[i]).PointAtCopiedShapes(row, count, r);
            }
        }
    }
}
