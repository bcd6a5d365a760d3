/*
 * Represents the single-cell form of RelativeAreaReference. A non-absolute row or column is an
 * offset from the destination cell. It is wrapped into the format's signed range on construction,
 * and resolved by adding the destination and the delta and then wrapping into Xlsx limits.
 */
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;


namespace Support
{
    /// <summary>
    /// Operand expressed as a relative cell address, for example "R3C[-1]".
    /// </summary>
    internal sealed class RelativeCellReference : CellReference
    {
        internal RelativeCellReference(FontIndex aKind, int aRow, int aCol, bool aIsAbsoluteRow, bool aIsAbsoluteColumn, ProtectionKind aFileFormat)
            : base(aKind, WrapRelativeRow(aRow, aIsAbsoluteRow, aFileFormat), WrapRelativeColumn(aCol, aIsAbsoluteColumn, aFileFormat), aIsAbsoluteRow, aIsAbsoluteColumn)
        {
        }

        internal override int OffsetRow(int aRowCol, bool isAbsoluteRelativeColumn, bool absoluteRelativeColumn, int destinationRow, int deltaRows)
        {
            if (isAbsoluteRelativeColumn)
            {
                return base.OffsetRow(aRowCol, isAbsoluteRelativeColumn, absoluteRelativeColumn, destinationRow, deltaRows);
            }
            // Offset 2 at destination 10 with delta 1 gives row 13, while an absolute row returns
            // unchanged through the base.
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

            // Moves kind two steps back, as in RelativeAreaReference, rather than the +6 used by
            // CellReference.
            kind = (FontIndex)((int)kind - 2);
        }

        internal override ReferenceBase ShiftReference(int rowDelta, int colDelta, ProtectionKind aFileFormat)
        {
            // Converts the kind from the R1C1 reference family to the A family by the fixed
            // distance between RefR1C1 and RefA.
            FontIndex Kind2 = (FontIndex)((byte)GetTokenType() + (int)FontIndex.RefA - (int)FontIndex.RefR1C1);

            // Relative offsets become positions by adding the delta and wrapping into [0, max] for
            // aFileFormat, while absolute values are copied.
            int NewRow = rowRelative ? row : WrapRow(row + rowDelta, aFileFormat);
            int NewCol = columnRelative ? column : WrapColumn(column + colDelta, aFileFormat);

            return new CellReference(Kind2, NewRow, NewCol, rowRelative, columnRelative);
        }


        internal override FormulaNode Clone()
        {
            // Rewraps the offsets with Xlsx limits regardless of the format the reference was
            // built with.
            return new RelativeCellReference(kind, row, column, rowRelative, columnRelative, ProtectionKind.Xlsx);
        }
    }
}
