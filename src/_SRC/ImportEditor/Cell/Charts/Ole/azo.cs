using System;

using FlexCel.Core;

namespace XlsRecords
{
    internal partial class WorkbookHelper
    {
        #region Workbook Flat palette
        internal FlexCel.Core.IFlexCelPalette Palette
        {
            get { return WorkbookPalette == null? null: WorkbookPalette.Workbook; }
        }
        #endregion

        internal WorkbookHelper(WorkbookModel workbook)
        {
            this.WorkbookPalette = workbook;
        }

        internal ushort ClampSheetIndex(int index)
        {
            if (index < 0 || index > WorkbookPalette.CellStyleList.Count) index = 0;
            return (ushort)index;
        }
    }


}
