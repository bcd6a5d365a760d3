/*
 * Aggregate formula functions that share one walk over cell ranges. For each sheet, they scan rows
 * up to the sheet's row count, skipping hidden rows when asked, and read the stored cells from
 * col2 down to col1. Each evaluated value is converted; an error either stops the walk or, under
 * collapseErrorRanges, is skipped. Each class folds the values in its own way in EvaluateRange and
 * EvaluateArray, and merges the results of separate arguments in CombineValues, where an error on
 * the left wins over one on the right. Sum, norm, product, minimum and maximum return plain
 * numbers or null; the means and the counts return an AggregateAccumulator holding a partial sum
 * or product plus a count.
 */
using System;

namespace Support
{
	internal class SumFunction : EvalStack
	{
	internal static readonly SumFunction Instance = new SumFunction();

        /// <summary>
        /// Adds every value that is a double after conversion; other values are ignored. A range
        /// with no numbers gives 0.
        /// </summary>
        internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
        {
            // GetRange receives all six bounds by ref and may rewrite them, so the loops below use
            // the adjusted values.
            EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
            double res = 0;
            for (int sheet = sheet1; sheet <= sheet2; sheet++)
            {
                int rowCount = context.Workbook.GetRowCount(sheet);

                for (int r = row1; r <= row2; r++)
                {
                  if (r > rowCount) break;	// this would prevent rows that don't exist from expanding row count.
                  if (options.ignoreHidden && context.Workbook.GetRowHidden(sheet, r)) continue;
  
                  // Walks the row's stored cells from the last one at or before col2 downward, so
                  // columns come in falling order.
                  for (int index = context.Workbook.ColToIndex(sheet, r, col2); index > 0; index--)
                  {
                      int col = context.Workbook.ColFromIndex(sheet, r, index);
                      // Column 0 and columns right of col2 are passed over. Once a column falls
                      // left of col1, every later one does too, so the row ends there.
                      if (col > col2 || col == 0) continue;
                      if (col < col1) break;
                      object cell = EvalStack.ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet, r, col, options, cellInfo), context.Workbook.OptionsDates1904);
                      if (cell is FlexCel.Core.TFlxFormulaErrorValue)
                      {
                          // Without collapseErrorRanges the first error is returned at once; with
                          // it, error cells are simply left out.
                          if (!options.collapseErrorRanges) return cell;
                          continue;
                      }
                      if (cell is Double)
                      {
                          res += (Double)cell;
                      }
                  }
                }
            }
            return res;
        }

        /// <summary>
        /// Merges two argument results. An error on either side is returned, left first. A null
        /// side counts as 0, and a value TryParseDouble rejects gives #VALUE. For example, null and
        /// 7 give 7.0.
        /// </summary>
        internal override object CombineValues(object left, object right)
        {
            if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
            if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;

            double ad = 0;
            if (left != null && !FormulaNode.TryParseDouble(left, out ad)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
            double bd = 0;
            if (right != null && !FormulaNode.TryParseDouble(right, out bd)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;

            return ad + bd;
        }

      #region Array Formulas
        /// <summary>
        /// Array errors are never skipped: the first one met, in row-major order, is returned.
        /// Non-numeric elements add nothing.
        /// </summary>
        internal override object EvaluateArray(object[,] values)
        {
            double res = 0;
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if (values[r, c] is FlexCel.Core.TFlxFormulaErrorValue)
                        return values[r, c];
                    else if (values[r, c] is Double)
                        res += (Double)values[r, c];

            return res;
        }
      #endregion
	}

	internal class GeometricMeanFunction : EvalStack
	{
		/// <summary>
		/// The constructor is private, so Instance is the only object of this class.
		/// </summary>
		private GeometricMeanFunction() {}
	internal static readonly GeometricMeanFunction Instance = new GeometricMeanFunction();

        internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
        {
            EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
            // product stays 0 until the first number replaces it; count shows whether that has
            // happened.
            double product = 0;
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
                          if (!options.collapseErrorRanges) return cell;
                          continue;
                      }
                      if (cell is Double)
                      {
                          // A zero or negative number gives #NUM immediately.
                          if ((Double)cell <= 0)
                          {
                              return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
                          }
                          if (count > 0)
                          {
                              product *= (Double)cell;
                          }
                          else
                          {
                              product = (Double)cell;
                          }

                          // A running product that overflows gives #NUM; for example, 1e200 times
                          // 1e200 is infinity.
                          if (Double.IsNaN(product) || Double.IsInfinity(product))
                          {
                              return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
                          }
                          count++;
                      }
                  }
                }
            }
            // Returns the raw product and its count, not a mean, so CombineValues can multiply in
            // the results of other arguments.
            return new AggregateAccumulator(product, count);
        }

        internal override object CombineValues(object left, object right)
        {   
            if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
            if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;

            AggregateAccumulator leftAccumulator = left as AggregateAccumulator;
            AggregateAccumulator rightAccumulator = right as AggregateAccumulator;

            // A null side returns the other accumulator as is, which is null when both sides are
            // null. A non-null side that is not an accumulator gives #VALUE.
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

            return leftAccumulator.Multiply(rightAccumulator);
        }

      #region Array Formulas
        /// <summary>
        /// The array form keeps the running product in the accumulator's Sum field. Non-numeric
        /// elements, errors included, are ignored.
        /// </summary>
        internal override object EvaluateArray(object[,] values)
        {
            AggregateAccumulator accumulator = new AggregateAccumulator(0, 0);
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if (values[r, c] is Double)
                    {
                        if ((Double)values[r, c] <= 0)
                        {
                            return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
                        }
                        // Count 0 means Sum still holds its initial 0, so the first value replaces
                        // it instead of multiplying into it.
                        if (accumulator.Count == 0)
                        {
                            accumulator.Sum = (Double)values[r, c];
                        }
                        else
                        {
                            accumulator.Sum *= (Double)values[r, c];
                        }
                        accumulator.Count++;
                    }

            return accumulator;
        }

        /// <summary>
        /// Folds one more value into the product held in Sum, using the same first-value rule as
        /// EvaluateArray.
        /// </summary>
        internal override void AccumulateValue(AggregateAccumulator acc, double value)
        {
            if (acc.Count == 0)
            {
                acc.Sum = value;
            }
            else
            {
                acc.Sum *= value;
            }
            acc.Count++;
        }
        #endregion
	}

	internal class HarmonicMeanFunction : EvalStack
	{
		/// <summary>
		/// The constructor is private, so Instance is the only object of this class.
		/// </summary>
		private HarmonicMeanFunction() {}
	internal static readonly HarmonicMeanFunction Instance = new HarmonicMeanFunction();

        internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
        {
            EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
            // sum collects reciprocals 1/x, not the values themselves.
            double sum = 0;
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
                          if (!options.collapseErrorRanges) return cell;
                          continue;
                      }
                      if (cell is Double)
                      {
                          // Zero or negative inputs give #NUM, which also keeps 1/x finite at this
                          // step.
                          if ((Double)cell <= 0)
                          {
                              return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
                          }

                          sum += 1  / (Double)cell;

                          // Stops if the reciprocal sum leaves the double range. For example, a
                          // cell holding 1e-320 gives 1/x of about 1e320, which is infinity.
                          if (Double.IsNaN(sum) || Double.IsInfinity(sum))
                          {
                              return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
                          }
                          count++;
                      }
                  }
                }
            }
            // Returns the reciprocal sum and its count. For example, cells 1, 2 and 4 give Sum
            // 1.75 and Count 3.
            return new AggregateAccumulator(sum, count);
        }

        internal override object CombineValues(object left, object right)
        {   
            if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
            if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;

            // Same null and type rules as the geometric mean. Here, though, the two accumulators
            // are merged with Add instead of Multiply.
            AggregateAccumulator leftAccumulator = left as AggregateAccumulator;
            AggregateAccumulator rightAccumulator = right as AggregateAccumulator;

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

            return leftAccumulator.Add(rightAccumulator);
        }

      #region Array Formulas
        /// <summary>
        /// Same reciprocal sum over an array. Non-numeric elements, errors included, are ignored.
        /// </summary>
        internal override object EvaluateArray(object[,] values)
        {
            AggregateAccumulator accumulator = new AggregateAccumulator(0, 0);
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if (values[r, c] is Double)
                    {
                            if ((Double)values[r, c] <= 0)
                            {
                                return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
                            }

                            accumulator.Sum += 1 / (Double)values[r, c];
                            accumulator.Count++;
                    }
                        

            return accumulator;
        }
        /// <summary>
        /// Adds 1/value to Sum and bumps Count, exactly as one array element would.
        /// </summary>
        internal override void AccumulateValue(AggregateAccumulator acc, double value)
        {
            acc.Sum += 1 /value;
            acc.Count++;
        }
        #endregion

    }

    class EuclideanNormFunction: EvalStack
    {
        public EuclideanNormFunction() {}
        internal static readonly EuclideanNormFunction Instance = new EuclideanNormFunction();

        /// <summary>
        /// Returns the square root of the sum of squares of the range's numbers. Cells 3 and 4 give
        /// 5, and a range with no numbers gives 0.
        /// </summary>
        internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
        {
            EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
            double res = 0;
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
                          if (!options.collapseErrorRanges) return cell;
                          continue;
                      }
                      if (cell is Double)
                      {
                          // Squaring makes the sign irrelevant: -3 and 3 contribute the same 9.
                          res += (Double)cell * (Double)cell;
                      }
                  }
                }
            }
            return Math.Sqrt(res);
        }

        internal override object CombineValues(object left, object right)
        {
            if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
            if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;

            double ad = 0;
            if (left != null && !FormulaNode.TryParseDouble(left, out ad)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
            double bd = 0;
            if (right != null && !FormulaNode.TryParseDouble(right, out bd)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;

            // Each side counts as a norm, with null as 0, so the two combine as sqrt(a² + b²). For
            // example, 3 and 4 give 5.
            return Math.Sqrt(ad * ad + bd * bd);
        }

      #region Array Formulas
        /// <summary>
        /// Same rule as SumFunction's array form: the first error found is returned, and other
        /// non-numbers are ignored.
        /// </summary>
        internal override object EvaluateArray(object[,] values)
        {
            double res = 0;
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if (values[r, c] is FlexCel.Core.TFlxFormulaErrorValue)
                        return values[r, c];
                    else if (values[r, c] is Double)
                        res += (Double)values[r, c] * (Double)values[r, c];

            // The root is taken once, after all squares are summed.
            return Math.Sqrt(res);
        }
      #endregion
    }

	internal class ProductFunction : EvalStack
	{
        public ProductFunction() { }
      #region XLS
	internal static readonly ProductFunction Instance = new ProductFunction();

        internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
        {
            EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
            // res stays null until the first number, so a range with no numbers returns null
            // rather than 0 or 1.
            object res = null;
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
                          if (!options.collapseErrorRanges) return cell;
                          continue;
                      }
                      if (cell is double)
                      {
                          if (res != null)
                          {
                              // res is boxed here, so each step unboxes it, multiplies, and boxes
                              // the new product.
                              res = (double)res * (double)cell;
                          }
                          else
                          {
                              res = (double)cell;
                          }
                      }
                  }
                }
            }
            return res;
        }

        /// <summary>
        /// A null side counts as 1. So null and 6 give 6.0, and two nulls give 1.0.
        /// </summary>
        internal override object CombineValues(object left, object right)
        {
            if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
            if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;

            double ad = 1;
            if (left != null && !FormulaNode.TryParseDouble(left, out ad)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
            double bd = 1;
            if (right != null && !FormulaNode.TryParseDouble(right, out bd)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;

            return ad * bd;
        }

      #region Array Formulas
        internal override object EvaluateArray(object[,] values)
        {
            // As in EvaluateRange, res stays null when the array has no numbers; unlike it, the
            // first error element is returned.
            object res = null;
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if (values[r, c] is FlexCel.Core.TFlxFormulaErrorValue)
                        return values[r, c];
                    else if (values[r, c] is Double)
                    {
                        if (res != null)
                        {
                            res = (double)res * (Double)values[r, c];
                        }
                        else
                        {
                            res = (Double)values[r, c];
                        }
                    }

            return res;
        }
      #endregion
      #endregion
	}

	internal class CountNumbersFunction : EvalStack
	{
      public CountNumbersFunction() { }
        internal static readonly CountNumbersFunction Instance = new CountNumbersFunction();
        /// <summary>
        /// Counts the cells whose converted value is a double. The total goes into the
        /// accumulator's Count, with Sum left at 0.
        /// </summary>
        internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
        {
            EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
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
                        // Errors are dropped here only under collapseErrorRanges. Otherwise they
                        // fall through, and they are not counted because they are not doubles.
                        if (cell is FlexCel.Core.TFlxFormulaErrorValue && options.collapseErrorRanges) continue;

                        // With onlyOneRowOrCol, the first cell to reach this line, numeric or not,
                        // turns the whole result into #N/A.
                        if (options.onlyOneRowOrCol) return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
                        if (cell is Double) count++;
                    }
                }
            }
            return new AggregateAccumulator(0, count);
        }

        /// <summary>
        /// Results of separate arguments are merged by adding their accumulators. A null side
        /// yields the other side, and any other non-accumulator gives #VALUE.
        /// </summary>
        internal override object CombineValues(object left, object right)
        {
            if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
            if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;

            AggregateAccumulator leftAccumulator = left as AggregateAccumulator;
            AggregateAccumulator rightAccumulator = right as AggregateAccumulator;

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

            return leftAccumulator.Add(rightAccumulator);
        }

        #region Array Formulas
        /// <summary>
        /// Counts only double elements; errors and all other values are not counted.
        /// </summary>
        internal override object EvaluateArray(object[,] values)
        {
            AggregateAccumulator accumulator = new AggregateAccumulator(0, 0);
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if (values[r, c] is double)
                    {
                        accumulator.Count++;
                    }

            return accumulator;
        }
        #endregion
    }

	internal class CountCellsFunction : EvalStack
	{
        /// <summary>
        /// False counts cells whose value is not null, empty strings and errors included. True
        /// counts blank cells, meaning null or an empty string.
        /// </summary>
        private bool countBlanks;
		
		internal CountCellsFunction(bool countBlanks) 
		{
			this.countBlanks = countBlanks;
		}

		internal static readonly CountCellsFunction Instance = new CountCellsFunction(false);
		internal static readonly CountCellsFunction BlankInstance = new CountCellsFunction(true);

		internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);

			// count is the result; total is the number of stored cells visited inside the bounds,
			// which the blank arithmetic at the end needs.
			long count = 0;
			long total = 0;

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
						// total rises before the error skip, so a skipped error cell still counts
						// as visited and is never treated as blank.
						total++;
						object cell = EvalStack.ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet, r, col, options, cellInfo), context.Workbook.OptionsDates1904);
						if (cell is FlexCel.Core.TFlxFormulaErrorValue && options.collapseErrorRanges) continue;

						if (options.onlyOneRowOrCol) return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
						// The first test picks null or non-null depending on countBlanks. The
						// second test lets empty strings count as blank only in blank mode.
						if ((countBlanks ? cell == null : cell != null) || (countBlanks && cell is string && ((string)cell).Length == 0)) count++;
					}
				}
			}
			// Cells the loops never visited are blank: the volume, sheets × rows × columns, minus
			// total. Example: one sheet spanning 2 rows and 3 columns (6 cells), with two stored
			// cells of which one holds an empty string, gives 1 + (6 − 2) = 5. The cast on sheet1
			// makes the product run in long.
			if (countBlanks) count += (sheet2 - (long)sheet1 + 1) * (row2 - row1 + 1) * (col2 - col1 + 1) - total;

			return new AggregateAccumulator(0, count);
		}

        internal override object CombineValues(object left, object right)
        {
            if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
            if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;

            AggregateAccumulator leftAccumulator = left as AggregateAccumulator;
            AggregateAccumulator rightAccumulator = right as AggregateAccumulator;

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

            return leftAccumulator.Add(rightAccumulator);
        }

      #region Array Formulas
        /// <summary>
        /// Uses the same per-element test as EvaluateRange. Every array slot is examined, so no
        /// volume adjustment follows.
        /// </summary>
        internal override object EvaluateArray(object[,] values)
        {
            AggregateAccumulator accumulator = new AggregateAccumulator(0, 0);
            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if ((countBlanks ? values[r, c] == null : values[r, c] != null) || (countBlanks && values[r, c] is string && ((string)values[r, c]).Length == 0))
                        accumulator.Count++;

            return accumulator;
        }
        #endregion
    }


	internal class MinimumFunction : EvalStack
	{
		private MinimumFunction(bool includeLogical)
		{
			this.includeLogical = includeLogical;
		}
	internal static readonly MinimumFunction Instance = new MinimumFunction(false);
	/// <summary>
	/// The converting variant turns booleans into 1 or 0 and text into 0 before comparing. Instance
	/// ignores both.
	/// </summary>
	internal static readonly MinimumFunction ConvertingInstance = new MinimumFunction(true);

		private bool includeLogical;

		internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
			// res stays null until the first number; a range with no numbers, even after
			// conversion, returns null.
			object res = null;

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
					  object val = EvalStack.ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet, r, col, options, cellInfo), context.Workbook.OptionsDates1904);
                      if (val is FlexCel.Core.TFlxFormulaErrorValue)
                      {
                          if (!options.collapseErrorRanges) return val;
                          continue;
                      }
                      if (val is bool && includeLogical)
                      {
                          if ((bool)val) val = 1.0; else val = 0.0;
                      }
                      // With the converting instance, a range holding TRUE and some text gives 0,
                      // because the text becomes 0.0.
                      if (val is string && includeLogical) val = 0.0;
                      if (val is double)
                      {
                          if (res == null || (double)val < (double)res) res = (double)val;
                      }
                  }
                }
            }
            return res;
		}

		internal override object CombineValues(object left, object right)
		{
			if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
			if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;
			
			double ad = 0;
			// Left null returns right unchanged, even if right is not numeric. Right null returns
			// left only after left has parsed, so a left side that fails to parse still gives
			// #VALUE.
			if (left == null) return right;
			if (!FormulaNode.TryParseDouble(left, out ad)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			
			double bd = 0;
			if (right == null) return left;
			if (!FormulaNode.TryParseDouble(right, out bd)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;

			return Math.Min(ad, bd);
		}

		#region Array Formulas
		/// <summary>
		/// The array form ignores booleans and text for both instances, and skips errors too.
		/// </summary>
		internal override object EvaluateArray(object[,] values)
		{
			object res = null;

			for (int r = 0; r < values.GetLength(0); r++)
				for (int c = 0; c < values.GetLength(1); c++)
					if (values[r, c] is Double)
					{
						Double v = (Double)values[r, c];
						if (res == null || (double)res > v) res = v;
					}

			return res;
		}
		#endregion
	}

	internal class MaximumFunction : EvalStack
	{
		private MaximumFunction(bool includeLogical)
		{
			this.includeLogical = includeLogical;
		}
	/// <summary>
	/// Instance ignores booleans and text. ConvertingInstance maps them as MinimumFunction does:
	/// booleans to 1 or 0, text to 0.
	/// </summary>
	internal static readonly MaximumFunction Instance = new MaximumFunction(false);
	internal static readonly MaximumFunction ConvertingInstance = new MaximumFunction(true);

		private bool includeLogical;

		internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
			// res stays null until the first number, so a range with no numbers returns null.
			object res = null;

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
					  object val = EvalStack.ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet, r, col, options, cellInfo), context.Workbook.OptionsDates1904);
                      if (val is FlexCel.Core.TFlxFormulaErrorValue)
                      {
                          if(!options.collapseErrorRanges) return val;
                          continue;
                      }
                      if (val is bool && includeLogical)
                      {
                          if ((bool)val) val = 1.0; else val = 0.0;
                      }
                      if (val is string && includeLogical) val = 0.0;
                      if (val is double)
                      {
                          if (res == null || (double)val > (double)res) res = (double)val;
                      }
                  }
                }
            }
            return res;
		}

		internal override object CombineValues(object left, object right)
		{
			if (left is FlexCel.Core.TFlxFormulaErrorValue) return left;
			if (right is FlexCel.Core.TFlxFormulaErrorValue) return right;
			
			double ad = 0;
			// Same asymmetric null handling as MinimumFunction.CombineValues, but taking the
			// larger value: 3 and 5 give 5.0.
			if (left == null) return right;
			if (!FormulaNode.TryParseDouble(left, out ad)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			
			double bd = 0;
			if (right == null) return left;
			if (!FormulaNode.TryParseDouble(right, out bd)) return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;

			return Math.Max(ad, bd);
		}

		#region Array Formulas
		/// <summary>
		/// Only double elements take part; errors, booleans and text are skipped.
		/// </summary>
		internal override object EvaluateArray(object[,] values)
		{
			object res = null;

			for (int r = 0; r < values.GetLength(0); r++)
				for (int c = 0; c < values.GetLength(1); c++)
					if (values[r, c] is Double)
					{
						Double v = (Double)values[r, c];
						if (res == null || (double)res < v) res = v;
					}

			return res;
		}
		#endregion
	}

}
