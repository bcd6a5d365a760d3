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

        internal override object Evaluate(ParsedTokens stack, EvalContext sheetInfo, EvalStack ccnd, EvalOptions messages, CellInfo eef)
        {
            if (IsErrorReference())
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            int NewRow = OffsetRow(row, rowRelative, rowRelative, sheetInfo);
            int NewCol = OffsetColumn(column, columnRelative, columnRelative, sheetInfo);
            if (!IsValidReference(sheetInfo, sheetInfo.CurrentSheet, NewRow, NewCol))
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            return ccnd.EvaluateRange(sheetInfo, sheetInfo.CurrentSheet, sheetInfo.CurrentSheet, NewRow + 1, NewCol + 1, NewRow + 1, NewCol + 1, messages, eef);

        }

        internal override object EvaluateErrorCheck(ParsedTokens stack, EvalContext sheetInfo, EvalOptions messages, CellInfo eef)
        {
            if (IsErrorReference())
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            int NewRow = OffsetRow(row, rowRelative, rowRelative, sheetInfo);
            int NewCol = OffsetColumn(column, columnRelative, columnRelative, sheetInfo);
            if (!IsValidReference(sheetInfo, sheetInfo.CurrentSheet, NewRow, NewCol))
            {
                return TFlxFormulaErrorValue.ErrRef;
            }

            return new global::CellReference(sheetInfo.ExcelFile, sheetInfo.CurrentSheet, NewRow + 1, NewCol + 1);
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
            kind = (FontIndex)((int)kind + 6);
        }

        internal override FormulaNode Clone()
        {
            return new CellReference(kind, row, column, rowRelative, columnRelative);
        }
    }
}
