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
        protected override EscherRecord CloneRecord(int rStart, int length, WorksheetParts x, DrawingParts s, ObjectLinkInfo err)
        {
            BlipStoreContainer result = (BlipStoreContainer)base.CloneRecord(rStart, length, x, s, err);
            result.RegisterStore();
            return result;
        }


        internal override void Release()
        {
            base.Release();
            this.Drawings.chartDrawing = null;
        }
        #endregion

        internal void RenumberBlips()
        {
            for (int i = 0; i < this.Children.Count; i++)
            {
                ((BlipRecord)(Children[i])).blipIndex = (i + 1); //position 0 is not in bstore.
            }
        }

        internal override void WriteTo(IBinaryWriter mem, RecordWriteContext err, ShapeContext context)
        {
            base.WriteTo(mem, err, context);
        }

        #region Properties
        public int get_Count()
        {
            return this.Children.Count;
        }
        #endregion
    }
}
