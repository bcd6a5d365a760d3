/*
 * Evaluates statistical worksheet functions over parsed formula tokens, returning results as
 * doubles or error values rather than throwing. An option-driven wrapper sets evaluation flags and
 * hands off to a shared aggregate dispatcher. Element-wise accumulators combine one or two arrays
 * or ranges cell by cell and sum the surviving cells. Paired-array helpers feed correlation and
 * covariance, two-pass routines compute standard deviation and variance, and other classes pick
 * the k-th largest or smallest value and evaluate the normal distribution. Multi-pass functions
 * save the token position, read once, then rewind to read the same arguments again.
 */
using FlexCel.Core;
namespace Support
{
	/// <summary>
	/// Reads a numeric option and a function number from the arguments, turns the option into
	/// evaluation flags, and leaves the work to DispatchAggregate.
	/// </summary>
	internal sealed class OrderedStatisticFunction : AggregateFunctionBase
	{
		internal OrderedStatisticFunction(int argCount, FontIndex fontIndex, ParseContext parseContext) : base(argCount, fontIndex, parseContext, 2, false, false)
		{
		}

		/// <summary>
		/// Arguments are read back to front: the option is read first, then the function number,
		/// and the remaining arguments are left for the dispatcher.
		/// </summary>
		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// Saved so the token stream can be rewound before dispatch; the reads below move the
			// position forward.
			int position = tokens.GetPosition();
			// Runs ExecuteLast once for each argument from StartIndex onward, before the option
			// and function number are evaluated.
			for (int i = StartIndex; i < argumentCount; i++)
			{
				tokens.ExecuteLast();
			}
			object optionValue = tokens.EvaluateValue(context, options, cell);
			if (optionValue is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return optionValue;
			}
			int option;
			FlexCel.Core.TFlxFormulaErrorValue error;
			// TryConvertToNonNegativeInt supplies the error to return when the option cannot
			// become a non-negative integer.
			if (!FormulaNode.TryConvertToNonNegativeInt(optionValue, out option, out error))
			{
				return error;
			}
			// Only options 0 to 7 are accepted; 8 or more gives #VALUE.
			if (option < 0 || option > 7)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			object functionValue = tokens.EvaluateValue(context, options, cell);
			if (functionValue is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return functionValue;
			}
			int functionNumber;
			// The function number is converted the same way, so a negative or non-numeric value
			// returns the conversion error.
			if (!FormulaNode.TryConvertToNonNegativeInt(functionValue, out functionNumber, out error))
			{
				return error;
			}
			// Rewinds to the saved position so DispatchAggregate evaluates the arguments again
			// from the start.
			tokens.SetPosition(position);
			// The flags are written onto the clone; the unmodified options is also passed on to
			// DispatchAggregate.
			EvalOptions aggregateOptions = options.Clone();
			// Options 0 to 3 set IgnoreSubtotals, odd options set ignoreHidden, and 2, 3, 6 and 7
			// set collapseErrorRanges. For example, option 5 gives IgnoreSubtotals false,
			// ignoreHidden true and collapseErrorRanges false.
			aggregateOptions.IgnoreSubtotals = option <= 3;
			aggregateOptions.ignoreHidden = option == 1 || option == 3 || option == 5 || option == 7;
			aggregateOptions.collapseErrorRanges = option == 2 || option == 3 || option == 6 || option == 7;
			// Function numbers 0 to 19 pass on to the dispatcher. This test comes after option
			// validation, so a bad option reports its own error first.
			if (functionNumber > 19)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			return DispatchAggregate(tokens, context, options, ref cell, functionNumber, aggregateOptions);
		}
	}
	/// <summary>
	/// Combines its operands cell by cell into a grid of doubles and sums every cell not marked
	/// skipped. The first operand fills the grid through TransformValue, and each later operand is
	/// merged with CombineValues. A cell that is non-numeric in any operand stays skipped and is
	/// left out of the sum.
	/// </summary>
	internal abstract class ArrayAccumulatorBase : DependentFunction
	{
		/// <summary>
		/// EvaluateReference returns this value when it found no error, so any other value is
		/// handed back as the failure.
		/// </summary>
		private const FlexCel.Core.TFlxFormulaErrorValue NoError = (FlexCel.Core.TFlxFormulaErrorValue)255;

		/// <summary>
		/// When true, a later operand may have a different shape from the grid as long as the cell
		/// count matches; its cells are then read in row-major order.
		/// </summary>
		private bool allowReshape;

		/// <summary>
		/// Applied to each numeric cell of the first operand when the grid is created.
		/// </summary>
		protected abstract double TransformValue(double value);

		/// <summary>
		/// Merges the grid's current cell with the matching numeric cell of a later operand.
		/// </summary>
		protected abstract double CombineValues(double accumulated, double value);

		internal ArrayAccumulatorBase(int argCount, FontIndex fontIndex, ParseContext parseContext, bool allowReshape) : base(argCount, fontIndex, parseContext)
		{
			this.allowReshape = allowReshape;
		}

		/// <summary>
		/// Merges an in-memory array into the grid. Returns null on success or an error value. Any
		/// error element stops the whole evaluation, and the grid and skip flags are allocated on
		/// the first call through the ref parameters.
		/// </summary>
		private object AccumulateArray(ref double[,] values, ref double[,] secondValues, ref bool[,] skipped, object[,] source, bool useSecond)
		{
			object result;
			if (values == null)
			{
				values = new double[source.GetLength(0), source.GetLength(1)];
				// With useSecond the first operand's transformed values go to secondValues, and
				// values keeps its zero defaults.
				if (useSecond)
				{
					secondValues = new double[source.GetLength(0), source.GetLength(1)];
				}
				skipped = new bool[source.GetLength(0), source.GetLength(1)];
				for (int i = 0; i < values.GetLength(0); i++)
				{
					for (int j = 0; j < values.GetLength(1); j++)
					{
						object item = FormulaNode.ConvertToAllowedObject(source[i, j]);
						if (item is FlexCel.Core.TFlxFormulaErrorValue)
						{
							result = item;
							return result;
						}
						if (item is double)
						{
							if (useSecond)
							{
								secondValues[i, j] = this.TransformValue((double)item);
							}
							else
							{
								values[i, j] = this.TransformValue((double)item);
							}
						}
						else
						{
							// The matching grid cell stays 0, so later CombineValues calls work on
							// 0, and the skip flag keeps the cell out of the final sum.
							skipped[i, j] = true;
						}
					}
				}
			}
			else
			{
				// With reshaping, either an identical shape or an equal cell count is accepted;
				// otherwise #N/A. Without reshaping, the shape must match exactly or the result is
				// #VALUE.
				if (this.allowReshape)
				{
					if ((values.GetLength(0) != source.GetLength(0) || values.GetLength(1) != source.GetLength(1)) && values.GetLength(0) * values.GetLength(1) != source.GetLength(0) * source.GetLength(1))
					{
						result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
						return result;
					}
				}
				else
				{
					if (values.GetLength(0) != source.GetLength(0) || values.GetLength(1) != source.GetLength(1))
					{
						result = FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
						return result;
					}
				}
				// The source is walked row-major with its own counters while the grid is filled
				// row-major. For a 2x3 grid and a 3x2 source, grid cell (0,2) takes source cell
				// (1,0).
				int sourceRow = 0;
				int sourceCol = 0;
				int lastSourceCol = source.GetLength(1) - 1;
				int k = 0;
				while (k < values.GetLength(0))
				{
					int l = 0;
					while (l < values.GetLength(1))
					{
						object rawItem = source[sourceRow, sourceCol];
						object item = FormulaNode.ConvertToAllowedObject(rawItem);
						if (item is FlexCel.Core.TFlxFormulaErrorValue)
						{
							result = item;
							return result;
						}
						if (item is double)
						{
							values[k, l] = this.CombineValues(values[k, l], (double)item);
						}
						else
						{
							// Once skipped, a cell stays skipped for later operands. It is also
							// zeroed here, because a position skipped in this operand may already
							// hold an earlier value.
							skipped[k, l] = true;
							values[k, l] = 0.0;
						}
						if (sourceCol < lastSourceCol)
						{
							sourceCol++;
						}
						else
						{
							sourceCol = 0;
							sourceRow++;
						}
						l++;
					}
					k++;
				}
			}
			result = null;
			return result;
		}

		/// <summary>
		/// Does the same merge as AccumulateArray, reading cells through the reference's data
		/// source. The reference must be one area of one or two corner cells; otherwise #VALUE. A
		/// null corner gives #N/A, and corners on different data sources or sheets give #REF.
		/// </summary>
		private object AccumulateRange(FlexCel.Core.ExcelFile workbook, ref double[,] values, ref double[,] secondValues, ref bool[,] skipped, AreaCollection areas, EvalOptions options, CellInfo cell, bool useSecond)
		{
			object result;
			if (areas.Count != 1)
			{
				result = FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			else if (areas[0].Length < 1 || areas[0].Length > 2)
			{
				result = FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			else
			{
				global::CellReference first = areas[0][0];
				// A single-cell reference uses the same cell as both corners, which makes a 1x1
				// block.
				global::CellReference last = first;
				if (areas[0].Length > 1)
				{
					last = areas[0][1];
				}
				if (first == null || last == null)
				{
					result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
				}
				else
				{
					if (!object.ReferenceEquals(first.DataSource, last.DataSource) || first.SheetIndex != last.SheetIndex)
					{
						result = FlexCel.Core.TFlxFormulaErrorValue.ErrRef;
					}
					else
					{
						// Min and Max let the corners come in either order. For example, C5 and A2
						// cover rows 2 to 5 and columns A to C.
						int firstRow = System.Math.Min(first.Row, last.Row);
						int firstCol = System.Math.Min(first.Column, last.Column);
						int lastCol = System.Math.Max(first.Column, last.Column);
						if (values == null)
						{
							values = new double[System.Math.Abs(first.Row - last.Row) + 1, System.Math.Abs(first.Column - last.Column) + 1];
							if (useSecond)
							{
								secondValues = new double[System.Math.Abs(first.Row - last.Row) + 1, System.Math.Abs(first.Column - last.Column) + 1];
							}
							skipped = new bool[System.Math.Abs(first.Row - last.Row) + 1, System.Math.Abs(first.Column - last.Column) + 1];
							for (int i = 0; i < values.GetLength(0); i++)
							{
								for (int j = 0; j < values.GetLength(1); j++)
								{
									// Each cell is evaluated on demand through EvaluateCell with
									// the caller's options and cell, at an offset from the
									// top-left corner.
									object item = FormulaNode.ConvertToAllowedObject(first.DataSource.EvaluateCell(first.SheetIndex, i + firstRow, j + firstCol, options, cell));
									if (item is FlexCel.Core.TFlxFormulaErrorValue)
									{
										result = item;
										return result;
									}
									if (item is double)
									{
										if (useSecond)
										{
											secondValues[i, j] = this.TransformValue((double)item);
										}
										else
										{
											values[i, j] = this.TransformValue((double)item);
										}
									}
									else
									{
										skipped[i, j] = true;
									}
								}
							}
						}
						else
						{
							if (this.allowReshape)
							{
								// For ranges with reshaping, only the cell count is compared. A
								// 2x3 grid accepts a 3x2 or 1x6 range, and any other count gives
								// #N/A.
								if (values.GetLength(0) * values.GetLength(1) != (System.Math.Abs(first.Row - last.Row) + 1) * (System.Math.Abs(first.Column - last.Column) + 1))
								{
									result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
									return result;
								}
							}
							else
							{
								if (values.GetLength(0) != System.Math.Abs(first.Row - last.Row) + 1 || values.GetLength(1) != System.Math.Abs(first.Column - last.Column) + 1)
								{
									result = FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
									return result;
								}
							}
							// Walks the range row-major from its top-left corner and wraps to
							// firstCol on the next row after lastCol, matching the order used for
							// in-memory arrays.
							int sourceRow = firstRow;
							int sourceCol = firstCol;
							int k = 0;
							while (k < values.GetLength(0))
							{
								int l = 0;
								while (l < values.GetLength(1))
								{
									object rawItem = first.DataSource.EvaluateCell(first.SheetIndex, sourceRow, sourceCol, options, cell);
									object item = FormulaNode.ConvertToAllowedObject(rawItem);
									if (item is FlexCel.Core.TFlxFormulaErrorValue)
									{
										result = item;
										return result;
									}
									if (item is double)
									{
										values[k, l] = this.CombineValues(values[k, l], (double)item);
									}
									else
									{
										skipped[k, l] = true;
										values[k, l] = 0.0;
									}
									if (sourceCol < lastCol)
									{
										sourceCol++;
									}
									else
									{
										sourceCol = firstCol;
										sourceRow++;
									}
									l++;
								}
								k++;
							}
						}
						result = null;
						return result;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Sums the non-skipped cells of the combined grid. For ProductAccumulator with {1,2} and
		/// {3,4}, the grid becomes {3,8} and the result is 11.
		/// </summary>
		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			object result;
			double[,] values = null;
			bool[,] skipped = null;
			// The depth is restored in finally, so it is decremented even if collecting operands
			// throws.
			context.EvaluationDepth++;
			try
			{
				object error = this.CollectOperands(tokens, context, options, cell, ref skipped, ref values);
				// CollectOperands returns null only after a grid exists, so values and skipped are
				// non-null past this point.
				if (error != null)
				{
					result = error;
				}
				else
				{
					double sum = 0.0;
					for (int i = 0; i < values.GetLength(0); i++)
					{
						for (int j = 0; j < values.GetLength(1); j++)
						{
							if (!skipped[i, j])
							{
								sum += values[i, j];
							}
						}
					}
					result = sum;
				}
			}
			finally
			{
				context.EvaluationDepth--;
			}
			return result;
		}

		/// <summary>
		/// Single-grid form: a throwaway secondValues is passed and useSecond is false, so every
		/// operand goes into values.
		/// </summary>
		protected object CollectOperands(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, ref bool[,] skipped, ref double[,] values)
		{
			double[,] secondValues = null;
			return this.CollectOperands(tokens, context, options, cell, ref skipped, ref values, ref secondValues, false);
		}

		/// <summary>
		/// Reads each argument as a reference or an array and merges it into the grid in argument
		/// order. The first error stops collection. If no operand was read, values is still null
		/// and the result is #N/A.
		/// </summary>
		protected object CollectOperands(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, ref bool[,] skipped, ref double[,] values, ref double[,] secondValues, bool useSecond)
		{
			for (int i = 0; i < argumentCount; i++)
			{
				AreaCollection areas = null;
				object[,] array = null;
				// The final true and the ErrRef default are passed through to EvaluateReference;
				// either areas or array is filled for the operand.
				FlexCel.Core.TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(tokens, context, options, cell, out areas, out array, FlexCel.Core.TFlxFormulaErrorValue.ErrRef, true);
				if (error != NoError)
				{
					return error;
				}
				// An in-memory array takes priority; otherwise the operand is treated as a cell
				// range.
				if (array != null)
				{
					object arrayError = this.AccumulateArray(ref values, ref secondValues, ref skipped, array, useSecond);
					if (arrayError != null)
					{
						return arrayError;
					}
				}
				else
				{
					object rangeError = this.AccumulateRange(context.Workbook, ref values, ref secondValues, ref skipped, areas, options, cell, useSecond);
					if (rangeError != null)
					{
						return rangeError;
					}
				}
			}
			if (values == null)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
			}
			return null;
		}
	}
	/// <summary>
	/// Keeps the first operand's values and multiplies in each later operand element-wise. Shapes
	/// must match exactly because reshaping is off.
	/// </summary>
	internal sealed class ProductAccumulator : ArrayAccumulatorBase
	{
		internal ProductAccumulator(int argCount, FontIndex fontIndex, ParseContext parseContext) : base(argCount, fontIndex, parseContext, false)
		{
		}

		protected override double TransformValue(double a)
		{
			return a;
		}

		protected override double CombineValues(double a, double b)
		{
			return a * b;
		}
	}
	/// <summary>
	/// Two operands x and y give a grid of -x² + y², so the result is the sum of y² - x². For
	/// example, x={1,2} and y={3,1} give 8 + (-3) = 5.
	/// </summary>
	internal sealed class NegatedSquareSumAccumulator : ArrayAccumulatorBase
	{
		internal NegatedSquareSumAccumulator(FontIndex fontIndex, ParseContext parseContext) : base(2, fontIndex, parseContext, true)
		{
		}

		protected override double TransformValue(double a)
		{
			return -a * a;
		}

		protected override double CombineValues(double a, double b)
		{
			return a + b * b;
		}
	}
	/// <summary>
	/// Two operands x and y give a grid of x² + y², so the result is the sum of x² + y². For
	/// example, x={1,2} and y={3,1} give 10 + 5 = 15.
	/// </summary>
	internal sealed class SquareSumAccumulator : ArrayAccumulatorBase
	{
		internal SquareSumAccumulator(FontIndex fontIndex, ParseContext parseContext) : base(2, fontIndex, parseContext, true)
		{
		}

		protected override double TransformValue(double a)
		{
			return a * a;
		}

		protected override double CombineValues(double a, double b)
		{
			return a + b * b;
		}
	}
	/// <summary>
	/// The first operand is stored as is, and CombineValues expands (a - b)², so the result is the
	/// sum of squared differences. For example, x={1,5} and y={3,2} give 4 + 9 = 13.
	/// </summary>
	internal sealed class SumSquaredDiffAccumulator : ArrayAccumulatorBase
	{
		internal SumSquaredDiffAccumulator(FontIndex fontIndex, ParseContext parseContext) : base(2, fontIndex, parseContext, true)
		{
		}

		protected override double TransformValue(double a)
		{
			return a;
		}

		protected override double CombineValues(double a, double b)
		{
			return a * a + b * b - 2.0 * a * b;
		}
	}
	/// <summary>
	/// Shared helpers for statistics over pairs of arrays. The pairing helpers walk both arrays in
	/// step from their last element backwards and use only positions where both elements are
	/// doubles.
	/// </summary>
	internal abstract class PairedArrayStatistics : DependentFunction
	{
		internal PairedArrayStatistics(int argCount, FontIndex fontIndex, ParseContext parseContext) : base(argCount, fontIndex, parseContext)
		{
		}

		/// <summary>
		/// Evaluates argCount arguments and folds them into one running sum and count. The stack
		/// argument decides how plain values and arrays are accumulated. An error argument, a dirty
		/// partial result, or a value that is neither numeric nor boolean stops the loop and
		/// returns an accumulator marked dirty that carries the error.
		/// </summary>
		internal static AggregateAccumulator SumArguments(int argCount, ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell, bool boolsAsNumbers)
		{
			AggregateAccumulator total = new AggregateAccumulator(0.0, 0L);
			for (int i = 0; i < argCount; i++)
			{
				object value = tokens.EvaluateValue(context, stack, options, cell);
				if (value is FlexCel.Core.TFlxFormulaErrorValue)
				{
					total.IsDirty = true;
					total.Error = (FlexCel.Core.TFlxFormulaErrorValue)value;
					return total;
				}
				object[,] array = value as object[,];
				if (array != null)
				{
					// Arrays are reduced through the stack's own EvaluateArray, which may yield a
					// partial accumulator handled just below.
					value = stack.EvaluateArray(array);
				}
				AggregateAccumulator partial = value as AggregateAccumulator;
				if (partial != null)
				{
					if (partial.IsDirty)
					{
						total.IsDirty = true;
						total.Error = partial.Error;
						return total;
					}
					total.Sum += partial.Sum;
					total.Count += partial.Count;
				}
				else
				{
					value = FormulaNode.ConvertToAllowedObject(value);
					// Booleans that reach this point count as 1 or 0 before accumulation.
					if (value is bool)
					{
						if ((bool)value)
						{
							value = 1.0;
						}
						else
						{
							value = 0.0;
						}
					}
					if (value is double)
					{
						stack.AccumulateValue(total, (double)value);
					}
					else
					{
						total.IsDirty = true;
						total.Error = FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
						return total;
					}
				}
			}
			return total;
		}

		/// <summary>
		/// Sums (a - firstMean)(b - secondMean) over paired numeric elements. The dimension
		/// arguments choose whether first's rows match second's rows or second's columns, which
		/// lets a column vector pair with a row vector. A size mismatch gives #N/A.
		/// </summary>
		internal static object SumCrossDeviations(object[,] first, object[,] second, double firstMean, double secondMean, int firstOuterDim, int secondOuterDim, int firstInnerDim, int secondInnerDim)
		{
			object result;
			if (first.GetLength(firstOuterDim) != second.GetLength(secondOuterDim) || first.GetLength(firstInnerDim) != second.GetLength(secondInnerDim))
			{
				result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
			}
			else
			{
				double sum = 0.0;
				// Second is walked backwards row-major with its own counters, independent of
				// first's loop indexes, so the k-th element of each array from the end is paired.
				int secondColumns = second.GetLength(1);
				int secondCol = secondColumns - 1;
				int secondRow = second.GetLength(0) - 1;
				for (int i = first.GetLength(firstOuterDim) - 1; i >= 0; i--)
				{
					for (int j = first.GetLength(firstInnerDim) - 1; j >= 0; j--)
					{
						if (first[i, j] is double && second[secondRow, secondCol] is double)
						{
							sum += ((double)first[i, j] - firstMean) * ((double)second[secondRow, secondCol] - secondMean);
						}
						secondCol--;
						if (secondCol < 0)
						{
							secondCol = secondColumns - 1;
							secondRow--;
						}
					}
				}
				result = sum;
			}
			return result;
		}

		/// <summary>
		/// Computes the means of the paired numeric elements and their count, using the same
		/// pairing as SumCrossDeviations. Returns null on success, #N/A on a size mismatch, and
		/// #DIV/0! when no pair has both elements numeric.
		/// </summary>
		internal static object ComputeMeans(object[,] first, object[,] second, out double count, out double firstMean, out double secondMean, int firstOuterDim, int secondOuterDim, int firstInnerDim, int secondInnerDim)
		{
			count = 0.0;
			firstMean = 0.0;
			secondMean = 0.0;
			object result;
			if (first.GetLength(firstOuterDim) != second.GetLength(secondOuterDim) || first.GetLength(firstInnerDim) != second.GetLength(secondInnerDim))
			{
				result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
			}
			else
			{
				int secondColumns = second.GetLength(1);
				int secondCol = secondColumns - 1;
				int secondRow = second.GetLength(0) - 1;
				for (int i = first.GetLength(firstOuterDim) - 1; i >= 0; i--)
				{
					for (int j = first.GetLength(firstInnerDim) - 1; j >= 0; j--)
					{
						if (first[i, j] is double && second[secondRow, secondCol] is double)
						{
							firstMean += (double)first[i, j];
							secondMean += (double)second[secondRow, secondCol];
							count += 1.0;
						}
						secondCol--;
						if (secondCol < 0)
						{
							secondCol = secondColumns - 1;
							secondRow--;
						}
					}
				}
				if (count <= 0.0)
				{
					result = FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;
				}
				else
				{
					firstMean /= count;
					secondMean /= count;
					result = null;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the sums of squared deviations for each array over the same numeric pairs, with
		/// the means taken from ComputeMeans. Returns null on success or #N/A on a size mismatch.
		/// </summary>
		internal static object SumSquaredDeviations(object[,] first, object[,] second, double firstMean, double secondMean, out double firstSum, out double secondSum, int firstOuterDim, int secondOuterDim, int firstInnerDim, int secondInnerDim)
		{
			firstSum = 0.0;
			secondSum = 0.0;
			object result;
			if (first.GetLength(firstOuterDim) != second.GetLength(secondOuterDim) || first.GetLength(firstInnerDim) != second.GetLength(secondInnerDim))
			{
				result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
			}
			else
			{
				int secondColumns = second.GetLength(1);
				int secondCol = secondColumns - 1;
				int secondRow = second.GetLength(0) - 1;
				for (int i = first.GetLength(firstOuterDim) - 1; i >= 0; i--)
				{
					for (int j = first.GetLength(firstInnerDim) - 1; j >= 0; j--)
					{
						if (first[i, j] is double && second[secondRow, secondCol] is double)
						{
							double firstDeviation = (double)first[i, j] - firstMean;
							firstSum += firstDeviation * firstDeviation;
							double secondDeviation = (double)second[secondRow, secondCol] - secondMean;
							secondSum += secondDeviation * secondDeviation;
						}
						secondCol--;
						if (secondCol < 0)
						{
							secondCol = secondColumns - 1;
							secondRow--;
						}
					}
				}
				result = null;
			}
			return result;
		}
	}
	/// <summary>
	/// Two-pass standard deviation: the first pass gives the mean, the second sums deviations from
	/// it, and the result is the square root of that sum divided by the count minus degreesOffset.
	/// </summary>
	internal abstract class DeviationFunctionBase : PairedArrayStatistics
	{
		/// <summary>
		/// 1 divides by n - 1 and 0 divides by n; the subclasses pass these two values.
		/// </summary>
		private int degreesOffset;

		protected bool ignoreText;

		internal DeviationFunctionBase(int argCount, FontIndex fontIndex, ParseContext parseContext, int degreesOffset, bool ignoreText) : base(argCount, fontIndex, parseContext)
		{
			this.degreesOffset = degreesOffset;
			this.ignoreText = ignoreText;
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return DeviationFunctionBase.ComputeDeviation(argumentCount, this.ignoreText, this.degreesOffset, tokens, context, options, cell);
		}

		/// <summary>
		/// Both passes read the same tokens, so the position is saved and restored between them.
		/// ignoreText picks CountAll instead of NumbersOnly as the accumulating stack and is passed
		/// on to the deviation accumulator.
		/// </summary>
		internal static object ComputeDeviation(int argCount, bool ignoreText, int degreesOffset, ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
		{
			CountAKind countKind = ignoreText ? CountAKind.CountAll : CountAKind.NumbersOnly;
			int position = tokens.GetPosition();
			AggregateAccumulator totals = PairedArrayStatistics.SumArguments(argCount, tokens, context, countKind, options, cell, ignoreText);
			object result;
			if (totals.IsDirty)
			{
				result = totals.Error;
			}
			else
			{
				// No counted values means no mean can be formed, so the result is #DIV/0!.
				if (totals.Count <= 0L)
				{
					result = FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;
				}
				else
				{
					double mean = totals.Sum / totals.Count;
					tokens.SetPosition(position);
					// The second pass uses an accumulator built from the mean, and its Sum and
					// Count become the deviation total and sample size below.
					AggregateAccumulator deviations = PairedArrayStatistics.SumArguments(argCount, tokens, context, new SumSquaredDeviationsFunction(mean, ignoreText), options, cell, ignoreText);
					if (deviations.IsDirty)
					{
						result = deviations.Error;
					}
					else
					{
						// With offset 1, a single value leaves a divisor of 0 and gives #DIV/0!.
						if (deviations.Count - degreesOffset <= 0L)
						{
							result = FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;
						}
						else
						{
							result = System.Math.Sqrt(deviations.Sum / (deviations.Count - degreesOffset));
						}
					}
				}
			}
			return result;
		}
	}
	internal sealed class SampleStdDev : DeviationFunctionBase
	{
		internal SampleStdDev(int argCount, FontIndex fontIndex, ParseContext parseContext) : base(argCount, fontIndex, parseContext, 1, false)
		{
		}
	}
	internal sealed class PopulationStdDev : DeviationFunctionBase
	{
		internal PopulationStdDev(int argCount, FontIndex fontIndex, ParseContext parseContext) : base(argCount, fontIndex, parseContext, 0, false)
		{
		}
	}
	internal sealed class SampleStdDevStrict : DeviationFunctionBase
	{
		internal SampleStdDevStrict(int argCount, FontIndex fontIndex, ParseContext parseContext) : base(argCount, fontIndex, parseContext, 1, true)
		{
		}
	}
	internal sealed class PopulationStdDevStrict : DeviationFunctionBase
	{
		internal PopulationStdDevStrict(int argCount, FontIndex fontIndex, ParseContext parseContext) : base(argCount, fontIndex, parseContext, 0, true)
		{
		}
	}
	/// <summary>
	/// Correlation of two arrays: the cross-deviation sum divided by the square root of the product
	/// of both squared-deviation sums.
	/// </summary>
	internal sealed class CorrelationFunction : PairedArrayStatistics
	{
		internal CorrelationFunction(FontIndex fontIndex, ParseContext parseContext) : base(2, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			object firstValue = tokens.EvaluateValue(context, EvaluatorHelpers.ArrayResult, options, cell);
			object[,] first = firstValue as object[,];
			object secondValue = tokens.EvaluateValue(context, EvaluatorHelpers.ArrayResult, options, cell);
			object[,] second = secondValue as object[,];
			object result;
			// Any operand that is not an array, including a single number, gives #DIV/0! here.
			if (first == null || second == null)
			{
				result = FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;
			}
			else
			{
				object covariance = null;
				double count;
				double firstMean;
				double secondMean;
				double firstSquares;
				double secondSquares;
				// When the row counts differ, first's rows are paired with second's columns. For
				// example, {1;2;3} against {2,4,6} has means 2 and 4, a cross sum of 4, and
				// squared sums 2 and 8, so the correlation is 4 / sqrt(16) = 1.
				if (first.GetLength(0) != second.GetLength(0))
				{
					object error = PairedArrayStatistics.ComputeMeans(first, second, out count, out firstMean, out secondMean, 0, 1, 1, 0);
					if (error != null)
					{
						result = error;
						return result;
					}
					error = PairedArrayStatistics.SumSquaredDeviations(first, second, firstMean, secondMean, out firstSquares, out secondSquares, 0, 1, 1, 0);
					if (error != null)
					{
						result = error;
						return result;
					}
					covariance = PairedArrayStatistics.SumCrossDeviations(first, second, firstMean, secondMean, 0, 1, 1, 0);
					if (covariance is FlexCel.Core.TFlxFormulaErrorValue)
					{
						result = covariance;
						return result;
					}
					if (!(covariance is double))
					{
						result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
						return result;
					}
				}
				else
				{
					object error = PairedArrayStatistics.ComputeMeans(first, second, out count, out firstMean, out secondMean, 0, 0, 1, 1);
					if (error != null)
					{
						result = error;
						return result;
					}
					error = PairedArrayStatistics.SumSquaredDeviations(first, second, firstMean, secondMean, out firstSquares, out secondSquares, 0, 0, 1, 1);
					if (error != null)
					{
						result = error;
						return result;
					}
					covariance = PairedArrayStatistics.SumCrossDeviations(first, second, firstMean, secondMean, 0, 0, 1, 1);
					if (covariance is FlexCel.Core.TFlxFormulaErrorValue)
					{
						result = covariance;
						return result;
					}
					if (!(covariance is double))
					{
						result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
						return result;
					}
				}
				// A constant array has no spread, so either squared sum at 0 gives #DIV/0!.
				if (firstSquares <= 0.0 || secondSquares <= 0.0)
				{
					result = FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;
				}
				else
				{
					result = (double)covariance / System.Math.Sqrt(firstSquares * secondSquares);
				}
			}
			return result;
		}
	}
	/// <summary>
	/// Population covariance: the cross-deviation sum over paired numeric elements divided by the
	/// pair count.
	/// </summary>
	internal sealed class CovarianceFunction : PairedArrayStatistics
	{
		internal CovarianceFunction(FontIndex fontIndex, ParseContext parseContext) : base(2, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			object firstValue = tokens.EvaluateValue(context, EvaluatorHelpers.ArrayResult, options, cell);
			object[,] first = firstValue as object[,];
			object secondValue = tokens.EvaluateValue(context, EvaluatorHelpers.ArrayResult, options, cell);
			object[,] second = secondValue as object[,];
			// Single numbers are wrapped as 1x1 arrays so they pass through the same helpers; a
			// lone pair of numbers gives 0.
			if (firstValue is double)
			{
				first = new object[1, 1];
				first[0, 0] = firstValue;
			}
			if (secondValue is double)
			{
				second = new object[1, 1];
				second[0, 0] = secondValue;
			}
			object result;
			// Anything else that is not an array, such as text, gives #VALUE.
			if (first == null || second == null)
			{
				result = FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			else
			{
				object covariance = null;
				double count = 0.0;
				double firstMean;
				double secondMean = 0.0;
				if (first.GetLength(0) != second.GetLength(0))
				{
					object error = PairedArrayStatistics.ComputeMeans(first, second, out count, out firstMean, out secondMean, 0, 1, 1, 0);
					if (error != null)
					{
						result = error;
						return result;
					}
					covariance = PairedArrayStatistics.SumCrossDeviations(first, second, firstMean, secondMean, 0, 1, 1, 0);
					if (covariance is FlexCel.Core.TFlxFormulaErrorValue)
					{
						result = covariance;
						return result;
					}
					if (!(covariance is double))
					{
						result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
						return result;
					}
				}
				else
				{
					object error = PairedArrayStatistics.ComputeMeans(first, second, out count, out firstMean, out secondMean, 0, 0, 1, 1);
					if (error != null)
					{
						result = error;
						return result;
					}
					covariance = PairedArrayStatistics.SumCrossDeviations(first, second, firstMean, secondMean, 0, 0, 1, 1);
					if (covariance is FlexCel.Core.TFlxFormulaErrorValue)
					{
						result = covariance;
						return result;
					}
					if (!(covariance is double))
					{
						result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
						return result;
					}
				}
				if (count <= 0.0)
				{
					result = FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;
				}
				else
				{
					// Divides by n, not n - 1. In the {1;2;3} and {2,4,6} example, the cross sum
					// is 4 and the result is 4/3.
					result = (double)covariance / count;
				}
			}
			return result;
		}
	}
	/// <summary>
	/// Two-pass variance, returned without a square root, using the aggregate collection of its
	/// base class.
	/// </summary>
	internal sealed class VarianceFunction : AggregateFunction
	{
		private int degreesOffset;

		internal VarianceFunction(int argCount, FontIndex fontIndex, ParseContext parseContext, int degreesOffset, bool countLogicals) : base(argCount, fontIndex, parseContext, 0, countLogicals, false)
		{
			this.degreesOffset = degreesOffset;
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return VarianceFunction.ComputeVariance(argumentCount, this.StartIndex, this.IgnoreLogicals, this.BoolsAsNumbers, this.degreesOffset, tokens, context, options, cell);
		}

		/// <summary>
		/// The first pass, through AggregateValues, gives the sum and count for the mean. The
		/// tokens are then rewound and each argument from startIndex is read again to sum squared
		/// deviations. For example, 2, 4 and 6 give mean 4, a deviation sum of 8, and 8/2 = 4 with
		/// offset 1 or 8/3 with offset 0.
		/// </summary>
		internal static object ComputeVariance(int argCount, int startIndex, bool ignoreLogicals, bool boolsAsNumbers, int degreesOffset, ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
		{
			CountAKind countKind = boolsAsNumbers ? CountAKind.CountAll : CountAKind.NumbersOnly;
			int position = tokens.GetPosition();
			object value = AggregateFunction.AggregateValues(argCount, startIndex, ignoreLogicals, boolsAsNumbers, tokens, context, countKind, options, cell, false, false);
			object result;
			if (value is FlexCel.Core.TFlxFormulaErrorValue)
			{
				result = value;
			}
			else
			{
				AggregateAccumulator totals = value as AggregateAccumulator;
				// Anything other than an accumulator or an error from the first pass gives #N/A.
				if (totals == null)
				{
					result = FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
				}
				else
				{
					if (totals.Count <= 0L)
					{
						result = FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;
					}
					else
					{
						tokens.SetPosition(position);
						double mean = totals.Sum / totals.Count;
						SumSquaredDeviationsFunction deviations = new SumSquaredDeviationsFunction(mean, boolsAsNumbers);
						double sum = 0.0;
						long count = 0L;
						for (int i = startIndex; i < argCount; i++)
						{
							object item = tokens.EvaluateValue(context, deviations, options, cell);
							if (item is FlexCel.Core.TFlxFormulaErrorValue)
							{
								result = item;
								return result;
							}
							AggregateAccumulator partial = item as AggregateAccumulator;
							// A plain value is parsed and its squared deviation added here
							// directly. An accumulator from a range or array brings its own Sum
							// and Count.
							if (partial == null)
							{
								double number;
								if (!FormulaNode.TryParseDouble(item, out number))
								{
									result = FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
									return result;
								}
								sum += (number - mean) * (number - mean);
								count += 1L;
							}
							else
							{
								if (partial.IsDirty)
								{
									result = partial.Error;
									return result;
								}
								sum += partial.Sum;
								count += partial.Count;
							}
						}
						// Uses the count from the second pass, not the first, for the divisor.
						if (count - degreesOffset <= 0L)
						{
							result = FlexCel.Core.TFlxFormulaErrorValue.ErrDiv0;
						}
						else
						{
							result = sum / (count - degreesOffset);
						}
					}
				}
			}
			return result;
		}
	}
	/// <summary>
	/// Picks the k-th largest or smallest value from a data argument. k may be a single number or
	/// an array of positions, and an array produces an array of results.
	/// </summary>
	internal abstract class KthValueFunctionBase : DependentFunction
	{
		private bool largest;

		protected KthValueFunctionBase(bool largest, FontIndex fontIndex, ParseContext parseContext) : base(2, fontIndex, parseContext)
		{
			this.largest = largest;
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return KthValueFunctionBase.Calc(this.largest, tokens, context, options, cell);
		}

		/// <summary>
		/// k is read before the data argument. For an array of k values, the tokens are rewound
		/// before each element so the data argument is evaluated again for every position.
		/// </summary>
		internal static object Calc(bool largest, ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
		{
			object value = tokens.EvaluateValue(context, options, cell);
			if (value is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return value;
			}
			object[,] results;
			object[,] positions;
			int k;
			FlexCel.Core.TFlxFormulaErrorValue error;
			if (!FormulaNode.TryCreateArrayLike(value, out results, out positions))
			{
				if (!FormulaNode.TryConvertToInt(value, out k, out error))
				{
					return error;
				}
				// k must be at least 1; zero or negative gives #NUM!.
				if (k <= 0)
				{
					return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
				}
			}
			else
			{
				int position = tokens.GetPosition();
				for (int i = 0; i < results.GetLength(0); i++)
				{
					for (int j = 0; j < results.GetLength(1); j++)
					{
						if (!FormulaNode.TryConvertToInt(positions[i, j], out k, out error))
						{
							return error;
						}
						if (k <= 0)
						{
							return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
						}
						tokens.SetPosition(position);
						results[i, j] = KthValueFunctionBase.EvaluateKth(largest, tokens, context, k, options, cell);
					}
				}
				// UnwrapSingleCell is applied to the results array before it is returned.
				return FormulaNode.UnwrapSingleCell(results);
			}
			return KthValueFunctionBase.EvaluateKth(largest, tokens, context, k, options, cell);
		}

		/// <summary>
		/// Feeds the data argument to a KthValueFunction accumulator for k, reducing an in-memory
		/// array through the same accumulator, and returns the selected value as a double or an
		/// error.
		/// </summary>
		private static object EvaluateKth(bool largest, ParsedTokens tokens, EvalContext context, int k, EvalOptions options, CellInfo cell)
		{
			KthValueFunction kthValue = new KthValueFunction(k, largest);
			object value = tokens.EvaluateValue(context, kthValue, options, cell);
			object[,] array = value as object[,];
			if (array != null)
			{
				value = kthValue.EvaluateArray(array);
			}
			value = FormulaNode.ConvertToAllowedObject(value);
			object result;
			// When no range was used, only k = 1 is accepted; any other k gives #NUM! before the
			// value itself is examined.
			if (!kthValue.RangeUsed && k != 1)
			{
				result = FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}
			else if (value is FlexCel.Core.TFlxFormulaErrorValue)
			{
				result = value;
			}
			else if (value is double)
			{
				result = value;
			}
			else
			{
				double number;
				// A non-double result is converted when possible, and anything that cannot convert
				// becomes #VALUE.
				if (!FormulaNode.TryConvertToDouble(value, out number))
				{
					result = FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
				}
				else
				{
					result = number;
				}
			}
			return result;
		}
	}
	internal sealed class LargeValueFunction : KthValueFunctionBase
	{
		internal LargeValueFunction(FontIndex fontIndex, ParseContext parseContext) : base(true, fontIndex, parseContext)
		{
		}
	}
	internal sealed class SmallValueFunction : KthValueFunctionBase
	{
		internal SmallValueFunction(FontIndex fontIndex, ParseContext parseContext) : base(false, fontIndex, parseContext)
		{
		}
	}
	/// <summary>
	/// Shared normal-distribution arithmetic: the standard normal cumulative function, polynomial
	/// helpers, and a Newton-refined inverse.
	/// </summary>
	internal abstract class NormalDistributionBase : DependentFunction
	{
		internal NormalDistributionBase(int argCount, FontIndex fontIndex, ParseContext parseContext) : base(argCount, fontIndex, parseContext)
		{
		}

		protected static double MachineEpsilon()
		{
			// 2^-52, the spacing of doubles just above 1.0.
			return System.Math.Pow(2.0, -52.0);
		}

		/// <summary>
		/// Uses one of three rational approximations chosen by |x|: up to 0.66291, up to sqrt(32),
		/// and beyond. Values that come out zero, negative or NaN are returned as 0.
		/// </summary>
		internal static double ComputeStandardNormalCdf(double x)
		{
			double[] smallNumerator = new double[]
			{
				2.2352520354606837,
				161.02823106855587,
				1067.6894854603709,
				18154.98125334356,
				0.06568233791820745
			};
			double[] smallDenominator = new double[]
			{
				47.202581904688245,
				976.0985517377767,
				10260.932208618979,
				45507.78933502673
			};
			double[] mediumNumerator = new double[]
			{
				0.39894151208813466,
				8.883149794388377,
				93.50665613217785,
				597.2702763948002,
				2494.5375852903726,
				6848.190450536283,
				11602.65143764735,
				9842.714838383978,
				1.0765576773720192E-08
			};
			double[] mediumDenominator = new double[]
			{
				22.266688044328117,
				235.387901782625,
				1519.3775994075547,
				6485.558298266761,
				18615.571640885097,
				34900.95272114598,
				38912.00328609327,
				19685.429676859992
			};
			double[] tailNumerator = new double[]
			{
				0.215898534057957,
				0.12740116116024736,
				0.022235277870649807,
				0.0014216191932278934,
				2.9112874951168793E-05,
				0.023073441764940174
			};
			double[] tailDenominator = new double[]
			{
				1.284260096144911,
				0.4682382124808651,
				0.06598813786892856,
				0.0037823963320275824,
				7.297515550839662E-05
			};
			double splitFactor = 1.6;
			double inverseSqrtTwoPi = 0.3989422804014327;
			double cumulative = 0.0;
			double complement = 0.0;
			double absX = System.Math.Abs(x);
			if (absX <= 0.66291)
			{
				double square = 0.0;
				// For |x| at or below epsilon the square stays 0, so the ratio reduces to x times
				// the constant term ratio and the result is about 0.5.
				if (absX > NormalDistributionBase.MachineEpsilon())
				{
					square = x * x;
				}
				double numerator = smallNumerator[4] * square;
				double denominator = square;
				for (int i = 0; i < 3; i++)
				{
					numerator = (numerator + smallNumerator[i]) * square;
					denominator = (denominator + smallDenominator[i]) * square;
				}
				// The small range is built around 0.5, and cumulative is 0.5 plus x times the
				// rational term.
				double ratio = x * (numerator + smallNumerator[3]) / (denominator + smallDenominator[3]);
				complement = 0.5 - ratio;
				cumulative = 0.5 + ratio;
			}
			else
			{
				if (absX <= System.Math.Sqrt(32.0))
				{
					double numerator = mediumNumerator[8] * absX;
					double denominator = absX;
					for (int j = 0; j < 7; j++)
					{
						numerator = (numerator + mediumNumerator[j]) * absX;
						denominator = (denominator + mediumDenominator[j]) * absX;
					}
					double ratio = (numerator + mediumNumerator[7]) / (denominator + mediumDenominator[7]);
					// The floor to steps of 1/1.6 splits x² into rounded² + delta, so the two
					// exponentials multiply to exp(-x²/2). For |x| = 1, rounded is 0.625 and delta
					// is 0.609375.
					double rounded = System.Math.Floor(absX * splitFactor) / splitFactor;
					double delta = (absX - rounded) * (absX + rounded);
					cumulative = System.Math.Exp(-(rounded * rounded * 0.5)) * System.Math.Exp(-(delta * 0.5)) * ratio;
					complement = 1.0 - cumulative;
					// The value computed is the tail below -|x|; for positive x the swap returns
					// one minus it instead.
					if (x > 0.0)
					{
						double swap = cumulative;
						cumulative = complement;
						complement = swap;
					}
				}
				else
				{
					cumulative = 0.0;
					// Beyond sqrt(32), the rational term uses 1/x², subtracts from 1/sqrt(2π), and
					// divides by |x| before applying the same exponential split.
					double inverseSquare = 1.0 / (x * x);
					double numerator = tailNumerator[5] * inverseSquare;
					double denominator = inverseSquare;
					for (int k = 0; k < 4; k++)
					{
						numerator = (numerator + tailNumerator[k]) * inverseSquare;
						denominator = (denominator + tailDenominator[k]) * inverseSquare;
					}
					cumulative = inverseSquare * (numerator + tailNumerator[4]) / (denominator + tailDenominator[4]);
					cumulative = (inverseSqrtTwoPi - cumulative) / absX;
					inverseSquare = System.Math.Floor(x * splitFactor) / splitFactor;
					double delta = (x - inverseSquare) * (x + inverseSquare);
					cumulative = System.Math.Exp(-(inverseSquare * inverseSquare / 2.0)) * System.Math.Exp(-(delta / 2.0)) * cumulative;
					complement = 1.0 - cumulative;
					if (x > 0.0)
					{
						double swap = cumulative;
						cumulative = complement;
						complement = swap;
					}
				}
			}
			// 4.94065645841247E-324 is the smallest positive double, so this test catches zero,
			// negative and NaN results.
			if (cumulative < 4.94065645841247E-324 || double.IsNaN(cumulative))
			{
				cumulative = 0.0;
			}
			return cumulative;
		}

		/// <summary>
		/// Treats coefficients as ascending powers. For {2,3} at x = 4 it gives 2 + 3·4 = 14.
		/// </summary>
		protected static double EvaluatePolynomial(double[] coefficients, double x)
		{
			double sum = 0.0;
			double power = 1.0;
			for (int i = 0; i < coefficients.Length; i++)
			{
				sum += coefficients[i] * power;
				power *= x;
			}
			return sum;
		}

		/// <summary>
		/// Treats the last coefficient as the constant term. For {2,3} at x = 4 it gives 3 + 2·4 =
		/// 11.
		/// </summary>
		protected static double EvaluatePolynomialDescending(double[] coefficients, double x)
		{
			double sum = 0.0;
			double power = 1.0;
			for (int i = coefficients.Length - 1; i >= 0; i--)
			{
				sum += coefficients[i] * power;
				power *= x;
			}
			return sum;
		}

		/// <summary>
		/// Same as the descending form, then adds x to the power of the coefficient count as a
		/// leading term with coefficient 1. For {2,3} at x = 4 it gives 11 + 16 = 27.
		/// </summary>
		protected static double EvaluatePolynomialPlusPower(double[] coefficients, double x)
		{
			double sum = 0.0;
			double power = 1.0;
			for (int i = coefficients.Length - 1; i >= 0; i--)
			{
				sum += coefficients[i] * power;
				power *= x;
			}
			sum += power;
			return sum;
		}

		/// <summary>
		/// Gives a starting point as t + P(t)/Q(t) with t = sqrt(-2 ln p). The sign depends on
		/// whether the probability is above 0.5.
		/// </summary>
		private static double ApproximateInverseNormal(double probability)
		{
			double[] denominatorCoefficients = new double[]
			{
				0.099348462606,
				0.588581570495,
				0.531103462366,
				0.10353775285,
				0.0038560700634
			};
			double[] numeratorCoefficients = new double[]
			{
				-0.322232431088,
				-1.0,
				-0.342242088547,
				-0.0204231210245,
				-4.53642210148E-05
			};
			double sign = -1.0;
			double p = probability;
			if (probability <= 0.5)
			{
				sign = 1.0;
				p = 1.0 - probability;
			}
			double t = System.Math.Sqrt(-(2.0 * System.Math.Log(p)));
			double approximation = t + NormalDistributionBase.EvaluatePolynomial(numeratorCoefficients, t) / NormalDistributionBase.EvaluatePolynomial(denominatorCoefficients, t);
			return sign * approximation;
		}

		/// <summary>
		/// Folds the probability into the lower half, then runs up to 100 Newton steps. Each step
		/// divides the CDF error by the standard normal density at x. The stop test is a relative
		/// step size below 1e-13, and the answer is negated for probabilities above 0.5 by
		/// symmetry.
		/// </summary>
		internal static double ComputeInverseStandardNormal(double probability)
		{
			double lowerProbability = (probability > 0.5) ? (1.0 - probability) : probability;
			double initial = NormalDistributionBase.ApproximateInverseNormal(lowerProbability);
			double x = initial;
			for (int i = 0; i < 100; i++)
			{
				double cdf = NormalDistributionBase.ComputeStandardNormalCdf(x);
				double step = (cdf - lowerProbability) / (0.3989422804014326 * System.Math.Exp(-0.5 * x * x));
				x -= step;
				if (System.Math.Abs(step / x) < 1E-13)
				{
					if (!(probability > 0.5))
					{
						return x;
					}
					return -x;
				}
			}
			// Without convergence in 100 steps, the starting approximation is returned, with the
			// same sign rule.
			if (probability > 0.5)
			{
				return -initial;
			}
			return initial;
		}
	}
	/// <summary>
	/// Normal distribution with four arguments, giving either the cumulative probability or the
	/// density.
	/// </summary>
	internal sealed class NormDistFunction : NormalDistributionBase
	{
		internal NormDistFunction(FontIndex fontIndex, ParseContext parseContext) : base(4, fontIndex, parseContext)
		{
		}

		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// Arguments come back in reverse: the cumulative flag first, then standard deviation,
			// mean and x.
			object cumulativeValue = tokens.EvaluateValue(context, options, cell);
			if (cumulativeValue is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return cumulativeValue;
			}
			bool cumulative;
			if (!FormulaNode.TryConvertToBoolean(cumulativeValue, out cumulative))
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			object deviationValue = tokens.EvaluateValue(context, options, cell);
			if (deviationValue is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return deviationValue;
			}
			double standardDeviation;
			if (!FormulaNode.TryConvertToDouble(deviationValue, out standardDeviation))
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			// A zero or negative standard deviation gives #NUM!.
			if (standardDeviation <= 0.0)
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
			}
			object meanValue = tokens.EvaluateValue(context, options, cell);
			if (meanValue is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return meanValue;
			}
			double mean;
			if (!FormulaNode.TryConvertToDouble(meanValue, out mean))
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			object xValue = tokens.EvaluateValue(context, options, cell);
			if (xValue is FlexCel.Core.TFlxFormulaErrorValue)
			{
				return xValue;
			}
			double x;
			if (!FormulaNode.TryConvertToDouble(xValue, out x))
			{
				return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
			}
			// Standardises x. For example, x = 1, mean 0 and deviation 1 give z = 1 and a
			// cumulative result of about 0.841.
			double z = (x - mean) / standardDeviation;
			if (cumulative)
			{
				return NormalDistributionBase.ComputeStandardNormalCdf(z);
			}
			// Density is exp(-z²/2) / (sqrt(2π)·sd). For z = 1 and sd = 1 this is about 0.242.
			double halfSquare = z * z / 2.0;
			return 1.0 / System.Math.Sqrt(6.283185307179586) / standardDeviation * System.Math.Exp(-halfSquare);
		}
	}
}
