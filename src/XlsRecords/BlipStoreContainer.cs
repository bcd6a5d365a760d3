/*
 * Holds the picture records and registers itself as the single store of its DrawingParts in
 * Drawings.chartDrawing. Creating or cloning a second store for the same parts throws
 * ErrBStoreDuplicated. Release clears the slot so another store can register.
 * BlipRecord.ReleaseUsage removes its children through that registration.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace XlsRecords
{
	internal class BlipStoreContainer: ShapeContainer
	{
		#region Constructors
        internal BlipStoreContainer(RecordHeader2 id, DrawingParts parser, WorksheetParts xf, ShapeContainer parent)
            : base(id, parser, xf, parent)
        {
            RegisterStore();
        }

        private void RegisterStore()
        {
            if (this.Drawings.chartDrawing != null)
            {
                ErrorHandler.ThrowException(XlsErr.ErrBStoreDuplicated);
            }

            this.Drawings.chartDrawing = this;
        }
        #endregion

        #region Overrides
        protected override EscherRecord CloneRecord(int rowOfs, int colOfs, WorksheetParts newSheetParts, DrawingParts newDrawings, ObjectLinkInfo links)
        {
            BlipStoreContainer result = (BlipStoreContainer)base.CloneRecord(rowOfs, colOfs, newSheetParts, newDrawings, links);
            result.RegisterStore();
            return result;
        }


        internal override void Release()
        {
            base.Release();
            this.Drawings.chartDrawing = null;
        }
        #endregion

        /// <summary>
        /// Every child must be a BlipRecord or the cast throws. Indices start at 1, so the first
        /// child gets 1 and the tenth gets 10.
        /// </summary>
        internal void RenumberBlips()
        {
            for (int i = 0; i < this.Children.Count; i++)
            {
                ((BlipRecord)(Children[i])).blipIndex = (i + 1); //position 0 is not in bstore.
            }
        }

        internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, ShapeContext breaks)
        {
            base.WriteTo(writer, context, breaks);
        }

        #region Properties
        public int get_Count()
        {
            return this.Children.Count;
        }
        #endregion
    }
}
