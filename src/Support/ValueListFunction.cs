/*
 * Collects the numbers of a range or array into a DoubleList, in visiting order: sheets and rows
 * ascending and, within a row, columns right to left. CombineValues appends the second list onto
 * the first and returns the first, so both partial results must be lists; a null or any other
 * value gives #N/A.
 */
using FlexCel.Core;

namespace Support

#pragma warning restore 1591
{
    /// <summary>
    /// Collects the numeric values of a range.
    /// </summary>
    internal class ValueListFunction : EvalStack
    {
        internal ValueListFunction()
        {
        }

        internal override object EvaluateRange(EvalContext context, int firstSheet, int lastSheet, int firstRow, int firstCol, int lastRow, int lastCol, EvalOptions options, CellInfo cellInfo)
        {
            DoubleList values = new DoubleList();

            EvalStack.GetRange(ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);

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
                            // With collapseErrorRanges off, the first error cell becomes the whole
                            // result; with it on, error cells are skipped.
                            if (!options.collapseErrorRanges) return arg;
                            continue;
                        }

                        // Booleans and text are not collected; only doubles left after
                        // ConvertToAllowedObject are.
                        if (arg is double)
                        {
                            double d = (double)arg;
                            values.Add(d);
                        }
                    }
                }
            }

            return values;
        }

        internal override object CombineValues(object a, object b)
        {
            if (a is TFlxFormulaErrorValue) return a;
            if (b is TFlxFormulaErrorValue) return b;

            DoubleList l1 = a as DoubleList;
            if (l1 == null) return TFlxFormulaErrorValue.ErrNA;
            DoubleList l2 = b as DoubleList;
            if (l2 == null) return TFlxFormulaErrorValue.ErrNA;
            // l1 is changed in place, so the first argument's list grows by the second list's
            // values.
            l1.AppendFrom(l2);
            return l1;
        }

        internal override object EvaluateArray(object[,] array)
        {
            DoubleList values = new DoubleList();
            for (int i = 0; i < array.GetLength(0); i++)
            {
                for (int j = 0; j < array.GetLength(1); j++)
                {
                    // Error elements in an array are skipped rather than returned.
                    if (array[i, j] is double)
                    {
                        values.Add((double)array[i, j]);
                    }
                }
            }

            return values;
        }
    }
}
