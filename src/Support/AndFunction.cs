/*
 * Evaluates a logical AND over worksheet ranges and arrays: any value that converts to false makes
 * the result false at once. Otherwise the result is true if at least one value converted and
 * #VALUE! if none did. CombineValues merges two partial results, passing errors through and
 * treating a null side as empty. The private constructor leaves the static Instance as the only
 * object; the class keeps no per-call state.
 */
using FlexCel.Core;

namespace Support

#pragma warning restore 1591
{

    /// <summary>
    /// Used by the and cell functions
    /// </summary>
    internal class AndFunction : EvalStack
    {

        internal static readonly AndFunction Instance = new AndFunction();

        private AndFunction()
        {
        }

        internal override object EvaluateRange(EvalContext context, int firstSheet, int lastSheet, int firstRow, int firstCol, int lastRow, int lastCol, EvalOptions options, CellInfo cellInfo)
        {
            bool hasBool = false;
            EvalStack.GetRange(ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);
            // A range of one cell on one sheet returns the converted cell value as is, without the
            // boolean conversion or the onlyOneRowOrCol check below.
            if (firstSheet == lastSheet && firstRow == lastRow && firstCol == lastCol) return ConvertToAllowedObject(context.Workbook.EvaluateCell(firstSheet, firstRow, firstCol, options, cellInfo), context.Workbook.OptionsDates1904);
            for (int s = firstSheet; s <= lastSheet; s++)
            {
                int maxRow = context.Workbook.GetRowCount(s);
                for (int r = firstRow; r <= lastRow; r++)
                {
                    if (r > maxRow) break;
                    if (options.ignoreHidden && context.Workbook.GetRowHidden(s, r)) continue;
                    for (int i = context.Workbook.ColToIndex(s, r, lastCol); i > 0; i--)
                    {
                        int c = context.Workbook.ColFromIndex(s, r, i);
                        if (c > lastCol) continue;
                        if (c == 0) continue;
                        if (c < firstCol) break;

                        object arg = EvalStack.ConvertToAllowedObject(context.Workbook.EvaluateCell(s, r, c, options, cellInfo), context.Workbook.OptionsDates1904);
                        if (arg is TFlxFormulaErrorValue)
                        {
                            if (!options.collapseErrorRanges) return arg;
                            continue;
                        }

                        // Only reached for ranges spanning more than one cell or sheet, so with
                        // onlyOneRowOrCol set, any non-error cell there gives #N/A.
                        if (options.onlyOneRowOrCol) return TFlxFormulaErrorValue.ErrNA;
                        bool arg1;
                        // Cells that TryConvertToBoolean rejects are ignored and do not set
                        // hasBool.
                        if (FormulaNode.TryConvertToBoolean(arg, out arg1))
                        {
                            if (!arg1) return false;
                            hasBool = true;
                        }
                    }
                }
            }

            if (hasBool) return true;
            return TFlxFormulaErrorValue.ErrValue;
        }

        internal override object CombineValues(object a, object b)
        {
            if (a is TFlxFormulaErrorValue) return a;
            if (b is TFlxFormulaErrorValue) return b;

            bool bOk = false;
            // A null side returns the other side without converting it.
            if (a == null) return b;

            if (!FormulaNode.TryConvertToBoolean(a, out bOk)) return TFlxFormulaErrorValue.ErrValue;

            bool aOk = false;
            if (b == null) return a;

            if (!FormulaNode.TryConvertToBoolean(b, out aOk)) return TFlxFormulaErrorValue.ErrValue;

            // For example, true and false give false.
            return bOk && aOk;
        }

        internal override object EvaluateArray(object[,] array)
        {
            bool applied = false;
            for (int i = 0; i < array.GetLength(0); i++)
            {
                for (int j = 0; j < array.GetLength(1); j++)
                {
                    // Only real bool elements count; unlike ranges, numbers and text in an array
                    // are not converted.
                    if (array[i, j] is bool)
                    {
                        if (!(bool)array[i, j]) return false;
                        applied = true;
                    }
                }
            }
            if (applied) return true;
            return TFlxFormulaErrorValue.ErrValue;
        }
    }
}
