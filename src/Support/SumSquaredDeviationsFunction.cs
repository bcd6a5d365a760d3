/*
 * Sums squared deviations from a fixed average, given at construction, over the numbers of a range
 * or array. The sum and the count of values are returned together in an AggregateAccumulator. With
 * includeLogical, booleans count as 1 or 0 and text as 0 before the deviation is taken.
 * EvaluateRange, EvaluateArray and AccumulateValue each add (x − average)² per value and bump
 * Count. CombineValues merges the results of separate arguments with AddWeighted, passing the same
 * average.
 */
using System;

namespace Support
{
	internal class SumSquaredDeviationsFunction : EvalStack
	{
		/// <summary>
		/// avg is used as given; nothing in this class computes it from the data.
		/// </summary>
		internal SumSquaredDeviationsFunction(double avg, bool includeLogical)
		{
			average = avg;
			this.includeLogical = includeLogical;
		}

		private double average;
		private bool includeLogical;

        internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
        {
            EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
            double res = 0;
            // Example: with average 2, cells 1, 2 and 3 give res 1 + 0 + 1 = 2 and count 3.
            long count = 0;
            for (int sheet = sheet1; sheet <= sheet2; sheet++)
            {
                int rowCount = context.Workbook.GetRowCount(sheet);

                for (int r = row1; r <= row2; r++)
                {
                    if (r > rowCount) break;	// this would prevent rows that don't exist from expanding row count.
                    if (options.ignoreHidden && context.Workbook.GetRowHidden(sheet, r)) continue;

                    for (int index = context.Workbook.ColToIndex(sheet, r, col2); index > 0; index--)
                    {
                        int col = context.Workbook.ColFromIndex(sheet, r, index);
                        if (col > col2 || col == 0) continue;
                        if (col < col1) break;
                        object cell = EvalStack.ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet, r, col, options, cellInfo), context.Workbook.OptionsDates1904);
                        if (cell is FlexCel.Core.TFlxFormulaErrorValue)
                        {
                            // Without collapseErrorRanges, the first error is the result; with it,
                            // error cells are left out.
                            if (!options.collapseErrorRanges) return cell;
                            continue;
                        }
                        // Conversion happens before the double test, so converted booleans and
                        // text are counted like numbers.
                        if (includeLogical)
                        {
                            if (cell is bool)
                            {
                                if ((bool)cell)
                                    cell = 1.0;
                                else

                                    cell = 0.0;
                            }

                            if (cell is string)
                            {
                                cell = 0.0;
                            }
                        }
                        // Values that are still not doubles, such as blanks, or text when
                        // includeLogical is false, add nothing.
                        if (cell is double)
                        {
                            double x = (double)cell - average;
                            res += x * x;
                            count++;
                        }
                    }
                }
            }
            return new AggregateAccumulator(res, count);
        }

        internal override object CombineValues(object left, object right)
        {
            if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
            if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;

            AggregateAccumulator leftAccumulator = left as AggregateAccumulator;
            AggregateAccumulator rightAccumulator = right as AggregateAccumulator;

            // A null side returns the other accumulator as is, and a non-null side that is not an
            // accumulator gives #VALUE.
            if (leftAccumulator == null) 
            {
                if (left == null) return rightAccumulator;
                return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
            }
            if (rightAccumulator == null)
            {
                if (right == null) return leftAccumulator;
                return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
            }

            // AddWeighted is given the same average that every deviation in this instance used.
            return leftAccumulator.AddWeighted(rightAccumulator, average);
        }

        #region Array Formulas
        /// <summary>
        /// Array elements that are errors are ignored, not returned.
        /// </summary>
        internal override object EvaluateArray(object[,] values)
        {
            AggregateAccumulator accumulator = new AggregateAccumulator(0, 0);
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if (values[r, c] is Double || (includeLogical && (values[r, c] is bool || values[r, c] is string)))
                    {
                        // Doubles keep their value, true becomes 1, and false or any string
                        // becomes 0. For example, with average 0.5 and includeLogical, "x"
                        // contributes 0.25.
                        double v = (values[r, c] is Double ? (double)values[r, c] : values[r, c] is bool && (bool)values[r, c] ? 1.0 : 0.0) - average;
                        accumulator.Sum += v * v;
                        accumulator.Count++;
                    }

            return accumulator;
        }

        /// <summary>
        /// Adds one squared deviation for a single value, matching one array element.
        /// </summary>
        internal override void AccumulateValue(AggregateAccumulator acc, double value)
        {
            acc.Sum += (value - average) * (value - average);
            acc.Count++;
        }

        #endregion
    }
}
