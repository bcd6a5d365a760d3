/*
 * Wraps a WorkbookModel and exposes it, its palette, and a clamp of an index into the range of
 * cell formats.
 */
using System;

using FlexCel.Core;

namespace XlsRecords
{
    internal partial class WorkbookHelper
    {
        internal WorkbookModel Model;
        internal WorkbookModel Workbook { get { return Model; } }

        #region Workbook Flat palette
        internal FlexCel.Core.IFlexCelPalette Palette()
        {
            return Model == null? null: Model.get_Workbook();
        }
        #endregion

        internal WorkbookHelper(WorkbookModel workbook)
        {
            this.Model = workbook;
        }

        internal ushort ClampSheetIndex(int index)
        {
            // Negative indices, and indices at or past the cell format count, become 0; for
            // example, with 10 formats, 12 gives 0 and 9 stays 9.
            if (index < 0 || index >= Model.GetCellFormats().Count) index = 0;
            return (ushort)index;
        }
    }


}
