/*
 * Represents a single-cell operand as a 0-based row and column with one flag each. It is evaluated
 * like a one-cell area: error kinds are rejected, the coordinates are offset through the context
 * and validated, and then they are used as 1-based indices.
 */
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.XlsAdapter;


namespace Support
{
    /// <summary>
    /// Operand expressed as a cell address, for example "A3".
    /// </summary>
    internal class CellReference : ReferenceBase
    {
        /// <summary>
        /// These are 0-based, and Evaluate adds 1. The flags work as in AreaReference: when a flag
        /// is true, OffsetRow/OffsetColumn return the stored value unchanged.
        /// </summary>
        internal int row;
        internal int column;
        internal bool rowRelative;
        internal bool columnRelative;

        internal CellReference(FontIndex aKind, int aRow, int aCol, bool aIsAbsoluteRow, bool aIsAbsoluteColumn)
            : base(0, aKind)
        {
            row = aRow;
            column = aCol;
            rowRelative = aIsAbsoluteRow;
            columnRelative = aIsAbsoluteColumn;
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            if (IsErrorReference())
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            // Both flag arguments receive the same field, so a true flag ignores the context delta
            // entirely.
            int NewRow = OffsetRow(row, rowRelative, rowRelative, context);
            int NewCol = OffsetColumn(column, columnRelative, columnRelative, context);
            if (!IsValidReference(context, context.CurrentSheet, NewRow, NewCol))
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            // The cell is evaluated as a range whose first and last corners are the same cell.
            return stack.EvaluateRange(context, context.CurrentSheet, context.CurrentSheet, NewRow + 1, NewCol + 1, NewRow + 1, NewCol + 1, options, cell);

        }

        internal override object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
        {
            if (IsErrorReference())
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            int NewRow = OffsetRow(row, rowRelative, rowRelative, context);
            int NewCol = OffsetColumn(column, columnRelative, columnRelative, context);
            if (!IsValidReference(context, context.CurrentSheet, NewRow, NewCol))
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            // Unlike the area version, this returns a single reference rather than an array of two
            // corners.
            return new global::CellReference(context.ExcelFile, context.CurrentSheet, NewRow + 1, NewCol + 1);
        }


        internal override bool IsEquivalentTo(FormulaNode aOp)
        {
            if (!base.IsEquivalentTo(aOp)) return false;
            CellReference NewOp = aOp as CellReference;
            if (NewOp == null) return false;
            if (NewOp.row != row) return false;
            if (NewOp.column != column) return false;
            if (NewOp.rowRelative != rowRelative) return false;
            if (NewOp.columnRelative != columnRelative) return false;
            return true;
        }

        /// <summary>
        /// With delta 0, the base OffsetRow returns row unchanged. RelativeCellReference adds
        /// destinationRow and wraps the result when the flag is false.
        /// </summary>
        internal int ResolveRow(int destinationRow)
        {
            return OffsetRow(row, rowRelative, rowRelative, destinationRow, 0);
        }

        internal int ResolveColumn(int destinationCol)
        {
            return OffsetColumn(column, columnRelative, columnRelative, destinationCol, 0);
        }

        internal override void MarkAsDeleted()
        {
            if (IsErrorReference()) return;
            // Applies the same +6 shift of kind as AreaReference, and leaves error kinds alone.
            kind = (FontIndex)((int)kind + 6);
        }

        internal override FormulaNode Clone()
        {
            // Builds a plain CellReference, which is why RelativeCellReference overrides Clone.
            return new CellReference(kind, row, column, rowRelative, columnRelative);
        }
    }
}
