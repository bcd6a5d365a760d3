/*
 * Sums absolute deviations from a fixed average, |x − average|, along with a count of the numbers
 * included, over worksheet ranges, array constants or single numbers. EvaluateRange and
 * EvaluateArray each return a new AggregateAccumulator holding that partial sum and count.
 * CombineValues merges two partial results and passes errors through. AccumulateValue adds one
 * number to an accumulator the caller already holds. The average is set in the constructor, so it
 * must be known before any deviation is summed.
 */
using System;
using System.Linq;
using FlexCel.Core;

namespace Support

#pragma warning restore 1591
{

    /// <summary>
    /// Sums the absolute deviations from an average over a range.
    /// </summary>
    internal class AbsoluteDeviationSum : EvalStack
    {
        private double average;
        /// <summary>
        /// When true, range cells holding booleans count as 1 or 0 and text cells count as 0; when
        /// false, only numeric cells count.
        /// </summary>
        private bool convertBoolToDouble;

        internal AbsoluteDeviationSum(double average, bool convertBoolToDouble)
        {
            this.average = average;
            this.convertBoolToDouble = convertBoolToDouble;
        }

        internal override object EvaluateRange(EvalContext context, int firstSheet, int lastSheet, int firstRow, int firstCol, int lastRow, int lastCol, EvalOptions options, CellInfo cellInfo)
        {
            // The bounds are passed by ref so that GetRange can rewrite them before the loops use
            // them.
            EvalStack.GetRange(ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);

            double sum = 0;
            long cByCart = 0;

            for (int s = firstSheet; s <= lastSheet; s++)
            {
                int maxRow = context.Workbook.GetRowCount(s);
                for (int r = firstRow; r <= lastRow; r++)
                {
                    if (r > maxRow) break;
                    if (options.ignoreHidden && context.Workbook.GetRowHidden(s, r)) continue;
                    // Walks the row's stored cells from the index ColToIndex gives for lastCol
                    // down to 1, so columns are visited right to left. The break below relies on
                    // lower indexes holding lower columns.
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
                            // result; with it on, error cells are left out of both the sum and the
                            // count.
                            if (!options.collapseErrorRanges) return arg;
                            continue;
                        }

                        if (this.convertBoolToDouble)
                        {
                            if (arg is bool) arg = ((bool)arg) ?  1.0 : 0.0;
                            if (arg is string) arg = 0.0;
                        }

                        if (arg is double)
                        {
                            // For example, an average of 5 and a cell holding 3 add 2 to the sum
                            // and 1 to the count.
                            double d = (double)arg - this.average;
                            sum += Math.Abs(d);
                            cByCart++;
                        }
                    }
                }
            }

            return new AggregateAccumulator(sum, cByCart);
        }

        internal override object CombineValues(object a, object b)
        {
            if (a is TFlxFormulaErrorValue) return a;
            if (b is TFlxFormulaErrorValue) return b;

            AggregateAccumulator pd1 = a as AggregateAccumulator;
            AggregateAccumulator pd2 = b as AggregateAccumulator;

            // A null side means no data, and the other side is returned unchanged; any other value
            // that is not an accumulator gives #VALUE!.
            if (pd1 == null)
            {
                if (a == null) return pd2;
                return TFlxFormulaErrorValue.ErrValue;
            }

            if (pd2 == null)
            {
                if (b == null) return pd1;
                return TFlxFormulaErrorValue.ErrValue;
            }

            return pd1.AddScaled(pd2, this.average);
        }

        internal override object EvaluateArray(object[,] array)
        {
            AggregateAccumulator pd = new AggregateAccumulator(0, 0);

            for (int i = 0; i < array.GetLength(0); i++)
            {
                for (int j = 0; j < array.GetLength(1); j++)
                {
                    // Only double elements count here; booleans and text in an array are skipped
                    // whatever convertBoolToDouble says.
                    if (array[i, j] is double)
                    {
                        double d = (double)array[i, j] - this.average;
                        pd.Sum += Math.Abs(d);
                        pd.Count++;
                    }
                }
            }

            return pd;
        }

        /// <summary>
        /// Adds one number's absolute deviation; for example, an average of 5 and d = 8 add 3 to
        /// Sum and 1 to Count.
        /// </summary>
        internal override void AccumulateValue(AggregateAccumulator partialData, double d)
        {
            partialData.Sum += Math.Abs(d - this.average);
            partialData.Count++;
        }
    }
}
