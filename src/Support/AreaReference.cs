/*
 * Represents a rectangular operand by two corner cells, each stored as a 0-based row and column
 * with one flag per coordinate. Evaluate and EvaluateErrorCheck first reject error-kind
 * references. They then move each coordinate through the virtual OffsetRow and OffsetColumn, using
 * the context's destination and delta, check both corners against the sheet limits, and pass the
 * corners on as 1-based indices. The Adjust and AdjustFor methods rewrite the stored corners in
 * place when rows or columns are shifted. When a corner falls out of range, they change the
 * reference's kind through MarkAsDeleted instead. The Resolve methods return each corner as
 * OffsetRow or OffsetColumn computes it with a zero delta.
 */
using System;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;


namespace Support
{
    /// <summary>
    /// Operand expressed as a two cell addresses , for example "B1:A3".
    /// </summary>
    internal class AreaReference : ReferenceBase
    {
        /// <summary>
        /// Corner indices are 0-based: Evaluate adds 1 before passing them on, so a stored firstRow
        /// of 0 reaches EvaluateRange as row 1.
        /// </summary>
        internal int firstRow;
        internal int firstColumn;
        internal int secondRow;
        internal int secondColumn;

        /// <summary>
        /// Each flag is passed as the third argument of OffsetRow/OffsetColumn. When it is true,
        /// the stored coordinate is used unchanged. When it is false, the context's delta is added,
        /// or in the relative subclasses the destination plus the delta.
        /// </summary>
        internal bool firstRowRelative;
        internal bool firstColumnRelative;
        internal bool secondRowRelative;
        internal bool secondColumnRelative;

        /// <summary>
        /// The aIsFirstAbsolute and aIsLastAbsolute arguments are stored straight into the matching
        /// Relative fields, and the kind goes to the base with an argument count of 0.
        /// </summary>
        internal AreaReference(FontIndex aKind, int aRow1, int aCol1, bool aIsFirstAbsoluteRow, bool aIsFirstAbsoluteColumn, int aRow2, int aCol2, bool aIsLastAbsoluteRow, bool aIsLastAbsoluteColumn)
            : base(0, aKind)
        {
            firstRow = aRow1;
            firstColumn = aCol1;
            firstRowRelative = aIsFirstAbsoluteRow;
            firstColumnRelative = aIsFirstAbsoluteColumn;

            secondRow = aRow2;
            secondColumn = aCol2;
            secondRowRelative = aIsLastAbsoluteRow;
            secondColumnRelative = aIsLastAbsoluteColumn;
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            // An error-kind reference never reaches the coordinate math and evaluates to ErrRef
            // directly.
            if (IsErrorReference())
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            // Both flag arguments receive the same field. With the base OffsetRow, firstRow 4 and
            // context.DeltaRows 2 give 6 when the flag is false and 4 when it is true.
            int NewFirstRow = OffsetRow(firstRow, firstRowRelative, firstRowRelative, context);
            int NewFirstCol = OffsetColumn(firstColumn, firstColumnRelative, firstColumnRelative, context);

            int NewLastRow = OffsetRow(secondRow, secondRowRelative, secondRowRelative, context);
            int NewLastCol = OffsetColumn(secondColumn, secondColumnRelative, secondColumnRelative, context);

            // Both corners must be valid. A row below 0 or above Max_Rows, a column below 0 or
            // above Max_Columns, or a sheet outside 1..SheetCount in either corner makes the whole
            // area ErrRef.
            if (!IsValidReference(context, context.CurrentSheet, NewFirstRow, NewFirstCol) || !IsValidReference(context, context.CurrentSheet, NewLastRow, NewLastCol))
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            // The current sheet is passed as both the first and the last sheet, and every index
            // becomes 1-based here.
            return stack.EvaluateRange(context, context.CurrentSheet, context.CurrentSheet, NewFirstRow + 1, NewFirstCol + 1, NewLastRow + 1, NewLastCol + 1, options, cell);
        }

        /// <summary>
        /// Runs the same checks as Evaluate, but returns the two corners as references instead of
        /// evaluating the cells.
        /// </summary>
        internal override object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
        {
            if (IsErrorReference())
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            int NewFirstRow = OffsetRow(firstRow, firstRowRelative, firstRowRelative, context);
            int NewFirstCol = OffsetColumn(firstColumn, firstColumnRelative, firstColumnRelative, context);

            int NewLastRow = OffsetRow(secondRow, secondRowRelative, secondRowRelative, context);
            int NewLastCol = OffsetColumn(secondColumn, secondColumnRelative, secondColumnRelative, context);

            if (!IsValidReference(context, context.CurrentSheet, NewFirstRow, NewFirstCol) || !IsValidReference(context, context.CurrentSheet, NewLastRow, NewLastCol))
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            // Index 0 holds the first corner and index 1 the second, both 1-based. The corners are
            // kept in stored order and never swapped, so the first corner may lie below or to the
            // right of the second.
            global::CellReference[] Corners = new global::CellReference[2];
            Corners[0] = new global::CellReference(context.ExcelFile, context.CurrentSheet, NewFirstRow + 1, NewFirstCol + 1);
            Corners[1] = new global::CellReference(context.ExcelFile, context.CurrentSheet, NewLastRow + 1, NewLastCol + 1);
            return Corners;
        }

        internal override bool IsEquivalentTo(FormulaNode aOp)
        {
            // The base check compares kind, so two areas with the same corners but different token
            // kinds are not equivalent.
            if (!base.IsEquivalentTo(aOp)) return false;
            AreaReference NewOp = aOp as AreaReference;
            if (NewOp == null) return false;
            if (NewOp.firstRow != firstRow || NewOp.firstColumn != firstColumn || NewOp.firstRowRelative != firstRowRelative || NewOp.firstColumnRelative != firstColumnRelative) return false;
            if (NewOp.secondRow != secondRow || NewOp.secondColumn != secondColumn || NewOp.secondRowRelative != secondRowRelative || NewOp.secondColumnRelative != secondColumnRelative) return false;
            return true;
        }

        /// <summary>
        /// With deltaRows 0, the base OffsetRow returns firstRow unchanged and ignores
        /// destinationRow. The relative subclasses instead add destinationRow and wrap the result
        /// when the flag is false.
        /// </summary>
        internal int ResolveFirstRow(int destinationRow)
        {
            return OffsetRow(firstRow, firstRowRelative, firstRowRelative, destinationRow, 0);
        }

        internal int ResolveFirstColumn(int destinationCol)
        {
            return OffsetColumn(firstColumn, firstColumnRelative, firstColumnRelative, destinationCol, 0);
        }

        internal int ResolveSecondRow(int destinationRow)
        {
            return OffsetRow(secondRow, secondRowRelative, secondRowRelative, destinationRow, 0);
        }

        internal int ResolveSecondColumn(int destinationCol)
        {
            return OffsetColumn(secondColumn, secondColumnRelative, secondColumnRelative, destinationCol, 0);
        }

        /// <summary>
        /// Moves kind six steps along FontIndex. The guard stops a reference whose kind already
        /// counts as an error from being shifted again.
        /// </summary>
        internal override void MarkAsDeleted()
        {
            if (IsErrorReference()) return;
            kind = (FontIndex)((int)kind + 6);
        }

        /// <summary>
        /// Writes into firstRow through AdjustIndex. On success the field moves by deltaRows. On
        /// failure the field keeps its value and the reference is marked deleted instead.
        /// </summary>
        internal void AdjustFirstRow(int destinationRow, int deltaRows, int maxRow, bool isAbsoluteRelativeRow)
        {
            AdjustIndex(ref firstRow, destinationRow, deltaRows, maxRow, isAbsoluteRelativeRow);
        }

        internal void AdjustFirstColumn(int destinationCol, int deltaCols, int maxCol, bool isAbsoluteRelativeCol)
        {
            AdjustIndex(ref firstColumn, destinationCol, deltaCols, maxCol, isAbsoluteRelativeCol);
        }

        internal void AdjustSecondRow(int destinationRow, int deltaRows, int maxRow, bool isAbsoluteRelativeRow)
        {
            AdjustIndex(ref secondRow, destinationRow, deltaRows, maxRow, isAbsoluteRelativeRow);
        }

        internal void AdjustSecondColumn(int destinationCol, int deltaCols, int maxCol, bool isAbsoluteRelativeCol)
        {
            AdjustIndex(ref secondColumn, destinationCol, deltaCols, maxCol, isAbsoluteRelativeCol);
        }

        /// <summary>
        /// Shifts rows around a block of aRange.RowCount rows starting at aRange.Top. The direction
        /// multiplies RowCount into each delta, so +1 moves rows down by RowCount and -1 pulls them
        /// up.
        /// </summary>
        internal void AdjustForRowRange(int destinationRow, int direction, TXlsCellRange aRange)
        {
            // Only the relative subclasses return true from IsRange, and they are adjusted only
            // when both row flags are true. With both flags true, the Resolve calls below return
            // the stored rows.
            if (IsRange())
            {
                if (!firstRowRelative || !secondRowRelative) return;
            }

            // For the plain class the resolved rows equal the stored ones because the delta is
            // zero, so the deltas computed here apply directly to the fields.
            if (ResolveFirstRow(destinationRow) >= aRange.Top)
            {
                // With direction -1, the area is deleted when it lies wholly inside [Top, Top +
                // RowCount). For example, with Top 10 and RowCount 5, rows 11..14 are deleted but
                // rows 11..15 are not.
                if (ResolveSecondRow(destinationRow) < aRange.Top + aRange.RowCount * -direction)
                {
                    MarkAsDeleted();
                    return;
                }
                // The first row moves by RowCount but is clamped to Top when the direction is -1.
                // With Top 10, RowCount 5 and first row 12, the delta is max(-2, -5) = -2 and the
                // first row becomes 10. With +1 the delta is always RowCount, since Top minus the
                // first row is at most 0 here.
                AdjustFirstRow(aRange.Top, Math.Max(aRange.Top - ResolveFirstRow(destinationRow), direction * aRange.RowCount), FlxConsts.Max_Rows, false);
                // A second row at or beyond Max_Rows is left as is, so an area that reaches the
                // last row keeps that end.
                if (ResolveSecondRow(destinationRow) < FlxConsts.Max_Rows)
                {
                    // Continuing the direction -1 example, a second row of 20 becomes 15.
                    AdjustSecondRow(aRange.Top, direction * aRange.RowCount, FlxConsts.Max_Rows, false);
                    return;
                }
            }
            else
            {
                // The area starts above Top, and an end at Max_Rows or beyond stays put.
                if (ResolveSecondRow(destinationRow) >= FlxConsts.Max_Rows) return;
                if (ResolveSecondRow(destinationRow) >= aRange.Top)
                {
                    // The end row moves by RowCount, but with direction -1 it stops at Top - 1.
                    // With Top 10, RowCount 5 and second row 12, the delta is max(-3, -5) = -3 and
                    // the second row becomes 9.
                    AdjustSecondRow(aRange.Top, Math.Max(aRange.Top - ResolveSecondRow(destinationRow) - 1, direction * aRange.RowCount), FlxConsts.Max_Rows, false);
                }
            }
        }

        /// <summary>
        /// Mirrors AdjustForRowRange on columns, using aRange.Left, ColCount and Max_Columns. It
        /// has no IsRange flag check, so the relative subclasses are always adjusted here. For
        /// them, a resolved column includes destinationCol whenever its column flag is false.
        /// </summary>
        internal void AdjustForColumnRange(int destinationCol, int direction, TXlsCellRange aRange)
        {
            if (ResolveFirstColumn(destinationCol) >= aRange.Left)
            {
                if (ResolveSecondColumn(destinationCol) < aRange.Left + aRange.ColCount * -direction)
                {
                    MarkAsDeleted();
                    return;
                }
                AdjustFirstColumn(aRange.Left, Math.Max(aRange.Left - ResolveFirstColumn(destinationCol), direction * aRange.ColCount), FlxConsts.Max_Columns, false);
                if (ResolveSecondColumn(destinationCol) < FlxConsts.Max_Columns)
                {
                    AdjustSecondColumn(aRange.Left, direction * aRange.ColCount, FlxConsts.Max_Columns, false);
                    return;
                }
            }
            else
            {
                if (ResolveSecondColumn(destinationCol) >= FlxConsts.Max_Columns) return;
                if (ResolveSecondColumn(destinationCol) >= aRange.Left)
                {
                    AdjustSecondColumn(aRange.Left, Math.Max(aRange.Left - ResolveSecondColumn(destinationCol) - 1, direction * aRange.ColCount), FlxConsts.Max_Columns, false);
                }
            }
        }

        /// <summary>
        /// Always builds a plain AreaReference, which is why RelativeAreaReference overrides Clone.
        /// </summary>
        internal override FormulaNode Clone()
        {
            return new AreaReference(kind, firstRow, firstColumn, firstRowRelative, firstColumnRelative, secondRow, secondColumn, secondRowRelative, secondColumnRelative);
        }

    }
}
