/*
 * Represents an area whose non-absolute coordinates are stored as offsets from the destination
 * cell. The constructor wraps those offsets into the format's signed range. OffsetRow/OffsetColumn
 * add the destination and the delta and wrap the result into Xlsx limits. ShiftReference converts
 * the area into a plain AreaReference that holds positions.
 */
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;


namespace Support
{
    internal sealed class RelativeAreaReference : AreaReference
    {
        internal RelativeAreaReference(FontIndex aKind, int aRow1, int aCol1, bool aIsFirstAbsoluteRow, bool aIsFirstAbsoluteColumn, int aRow2, int aCol2, bool aIsLastAbsoluteRow, bool aIsLastAbsoluteColumn, ProtectionKind aFileFormat)
            : base(aKind,
            WrapRelativeRow(aRow1, aIsFirstAbsoluteRow, aFileFormat), WrapRelativeColumn(aCol1, aIsFirstAbsoluteColumn, aFileFormat), aIsFirstAbsoluteRow, aIsFirstAbsoluteColumn,
            WrapRelativeRow(aRow2, aIsLastAbsoluteRow, aFileFormat), WrapRelativeColumn(aCol2, aIsLastAbsoluteColumn, aFileFormat), aIsLastAbsoluteRow, aIsLastAbsoluteColumn)
        {
        }

        internal override int OffsetRow(int aRowCol, bool isAbsoluteRelativeColumn, bool absoluteRelativeColumn, int destinationRow, int deltaRows)
        {
            // Absolute coordinates take the base path, which returns them unchanged. Other
            // coordinates become stored + destinationRow + deltaRows, wrapped to [0, Max_Rows].
            // For example, offset -1 at destination 5 with delta 0 gives row 4, and at destination
            // 0 it wraps to the last row.
            if (isAbsoluteRelativeColumn)
            {
                return base.OffsetRow(aRowCol, isAbsoluteRelativeColumn, absoluteRelativeColumn, destinationRow, deltaRows);
            }
            return WrapRow(aRowCol + destinationRow + deltaRows, ProtectionKind.Xlsx);
        }

        internal override int OffsetColumn(int aRowCol, bool isAbsoluteRelativeRow, bool absoluteRelativeRow, int destinationCol, int deltaCols)
        {
            if (isAbsoluteRelativeRow)
            {
                return base.OffsetColumn(aRowCol, isAbsoluteRelativeRow, absoluteRelativeRow, destinationCol, deltaCols);
            }
            return WrapColumn(aRowCol + destinationCol + deltaCols, ProtectionKind.Xlsx);
        }



        internal override bool IsRange()
        {
            return true;
        }

        internal override void MarkAsDeleted()
        {
            if (IsErrorReference())
                return;
            // Moves kind two steps back instead of the +6 used by AreaReference.
            kind = (FontIndex)((int)kind - 2);
        }

        internal override ReferenceBase ShiftReference(int rowDelta, int colDelta, ProtectionKind aFileFormat)
        {
            // Converts the kind from the R1C1 area family to the A area family by the fixed
            // distance between AreaR1C1 and AreaA.
            FontIndex Kind2 = (FontIndex)((byte)GetTokenType() + (int)FontIndex.AreaA - (int)FontIndex.AreaR1C1);

            int newFirstRow, newLastRow, newFirstCol, newLastCol;
            // Absolute coordinates are copied as they are. Relative ones get the delta and are
            // wrapped into the target format's positive range, so offset -2 with rowDelta 10 gives
            // row 8.
            newFirstRow = firstRowRelative ? firstRow : WrapRow(firstRow + rowDelta, aFileFormat);
            newFirstCol = firstColumnRelative ? firstColumn : WrapColumn(firstColumn + colDelta, aFileFormat);
            newLastRow = secondRowRelative ? secondRow : WrapRow(secondRow + rowDelta, aFileFormat);
            newLastCol = secondColumnRelative ? secondColumn : WrapColumn(secondColumn + colDelta, aFileFormat);

            return new AreaReference(Kind2, newFirstRow, newFirstCol, firstRowRelative, firstColumnRelative, newLastRow, newLastCol, secondRowRelative, secondColumnRelative);
        }

        internal override FormulaNode Clone()
        {
            // Always passes Xlsx, so the constructor wraps the stored offsets again with Xlsx
            // limits, whatever format they were built for.
            return new RelativeAreaReference(kind, firstRow, firstColumn, firstRowRelative, firstColumnRelative, secondRow, secondColumn, secondRowRelative, secondColumnRelative, ProtectionKind.Xlsx);
        }

    }
}
