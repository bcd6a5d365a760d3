using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// What a reference or an array argument turns into when a token evaluates it: SUM adds the cells, COUNT counts them,
	/// a plain value argument takes the cell at the intersection with the formula, a reference argument keeps the address.
	/// </summary>
	internal class EvalStack
	{
		/// <summary>
		/// Evaluates the range sheet1:sheet2!row1,col1:row2,col2 (1-based).
		/// </summary>
		internal virtual object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			// Ranges over more than one sheet can't give one value, so they are #VALUE!.
			GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
			if (sheet1 != sheet2) return TFlxFormulaErrorValue.ErrValue;
			if (row1 == row2 && col1 == col2) return ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet1, row1, col1, options, cellInfo), context.Workbook.OptionsDates1904);

			//Implicit intersection with the row or column of the cell being calculated.
			int row = context.CellRow + 1 + context.RowOffset;
			int col = context.CellCol + 1 + context.ColOffset;
			if (col1 == col2 && row >= row1 && row <= row2) return ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet1, row, col1, options, cellInfo), context.Workbook.OptionsDates1904);
			if (row1 == row2 && col >= col1 && col <= col2) return ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet1, row1, col, options, cellInfo), context.Workbook.OptionsDates1904);
			return TFlxFormulaErrorValue.ErrValue;
		}

		/// <summary>
		/// Same as EvaluateRange, for a range that was built at evaluation time (OFFSET, INDIRECT, intersections).
		/// </summary>
		internal object DereferenceReference(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			return EvaluateRange(context, sheet1, sheet2, row1, col1, row2, col2, options, cellInfo);
		}

		/// <summary>
		/// Combines the results of two areas of a union ("A1:A3,B5").
		/// </summary>
		internal virtual object CombineValues(object left, object right)
		{
			// Unions are #VALUE! unless a subclass can combine them.
			return TFlxFormulaErrorValue.ErrValue;
		}

		/// <summary>
		/// What an array argument turns into.
		/// </summary>
		internal virtual object EvaluateArray(object[,] values)
		{
			return values;
		}

		internal virtual void AccumulateValue(AggregateAccumulator acc, double value)
		{
			acc.Sum += value;
			acc.Count++;
		}

		/// <summary>
		/// True when the arguments are evaluated as arrays, as in an array formula.
		/// </summary>
		internal virtual bool IsArrayFormula()
		{
			return false;
		}

		/// <summary>
		/// Applies this aggregation to an array that came out of an argument.
		/// </summary>
		internal object ExtractArrayOfObjects(object[,] values)
		{
			return EvaluateArray(values);
		}

		internal static void GetRange(ref int sheet1, ref int sheet2, ref int row1, ref int col1, ref int row2, ref int col2)
		{
			FormulaNode.NormalizeRanges(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
		}

		internal static object ConvertToAllowedObject(object value, bool dates1904)
		{
			return FormulaNode.ConvertToAllowedObject(value, dates1904);
		}

		/// <summary>
		/// Reads all the cells of a range into an array (empty cells are null).
		/// </summary>
		internal static object ReadRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
			if (sheet1 != sheet2) return TFlxFormulaErrorValue.ErrValue;
			// There is one slot per cell, empty or not: A1:B3 gives a 3 by 2 array with A1 at
			// [0,0]. Ranges across sheets are #VALUE!.
			object[,] result = new object[row2 - row1 + 1, col2 - col1 + 1];
			for (int r = row1; r <= row2; r++)
			{
				for (int c = col1; c <= col2; c++)
				{
					result[r - row1, c - col1] = ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet1, r, c, options, cellInfo), context.Workbook.OptionsDates1904);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Evaluates a range into an array of its values.
	/// </summary>
	internal class ArrayValueStack : EvalStack
	{
		private readonly bool arrayFormula;

		internal ArrayValueStack(bool isArrayFormula)
		{
			arrayFormula = isArrayFormula;
		}

		internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			return ReadRange(context, sheet1, sheet2, row1, col1, row2, col2, options, cellInfo);
		}

		internal override bool IsArrayFormula()
		{
			return arrayFormula;
		}
	}

	/// <summary>
	/// Keeps a range as its address.
	/// </summary>
	internal class ReferenceStack : EvalStack
	{
		internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			// Corners are kept as given, not normalized. Equal corners give a single reference
			// instead of a pair.
			global::CellReference first = new global::CellReference(context.Workbook, sheet1, row1, col1);
			if (sheet1 == sheet2 && row1 == row2 && col1 == col2) return first;
			return new global::CellReference[] { first, new global::CellReference(context.Workbook, sheet2, row2, col2) };
		}

		internal override object CombineValues(object left, object right)
		{
			if (left is TFlxFormulaErrorValue) return left;
			if (right is TFlxFormulaErrorValue) return right;
			// A union of unions flattens into one list, since AddReference appends the areas of a
			// collection.
			AreaCollection result = new AreaCollection();
			result.AddReference(left);
			result.AddReference(right);
			return result;
		}
	}

	/// <summary>
	/// The ways an argument can be evaluated.
	/// </summary>
	internal static class ArgumentKinds
	{
		/// <summary>
		/// A value: a range gives the cell at the intersection with the formula's row or column.
		/// </summary>
		internal static readonly EvalStack DefaultExpression = new EvalStack();

		/// <summary>
		/// Same as DefaultExpression; used where an array formula would otherwise take the whole range.
		/// </summary>
		internal static readonly EvalStack LetImplicitIntersection = DefaultExpression;

		/// <summary>
		/// The address of the range.
		/// </summary>
		internal static readonly EvalStack Reference = new ReferenceStack();
	}

	/// <summary>
	/// RelativeExpression and ValueOnly are DefaultExpression itself, so they can't be told apart
	/// by reference. ArrayResult and ArrayConstant differ only in IsArrayFormula.
	/// </summary>
	internal static class EvaluatorHelpers
	{
		/// <summary>
		/// Used when the formula is evaluated at an offset (relative references).
		/// </summary>
		internal static readonly EvalStack RelativeExpression = ArgumentKinds.DefaultExpression;

		/// <summary>
		/// A single value, never an array.
		/// </summary>
		internal static readonly EvalStack ValueOnly = ArgumentKinds.DefaultExpression;

		/// <summary>
		/// All the values of the range, as an array.
		/// </summary>
		internal static readonly EvalStack ArrayResult = new ArrayValueStack(false);

		/// <summary>
		/// The values of the range as an array, evaluated as in an array formula.
		/// </summary>
		internal static readonly EvalStack ArrayConstant = new ArrayValueStack(true);
	}

	/// <summary>
	/// AnyValue is the same instance as EvaluatorHelpers.ArrayResult.
	/// </summary>
	internal static class MissingArgument2
	{
		/// <summary>
		/// A value or, for a range, the array of its values (arguments of user defined functions).
		/// </summary>
		internal static readonly EvalStack AnyValue = EvaluatorHelpers.ArrayResult;
	}

	/// <summary>
	/// Adds up the numbers of a range and counts them (AVERAGE, STDEV...). When text and logical values count too,
	/// text is 0 and logical values are 1 or 0.
	/// </summary>
	internal sealed class CountAKind : EvalStack
	{
		private readonly bool includeAll;

		/// <summary>
		/// The constructor is private, so only the two instances below exist. NumbersOnly, Numbers
		/// and Instance are one; CountAll and Values are the other.
		/// </summary>
		private CountAKind(bool includeAllValues)
		{
			includeAll = includeAllValues;
		}

		internal static readonly CountAKind NumbersOnly = new CountAKind(false);
		internal static readonly CountAKind Numbers = NumbersOnly;
		internal static readonly CountAKind Instance = NumbersOnly;
		internal static readonly CountAKind CountAll = new CountAKind(true);
		internal static readonly CountAKind Values = CountAll;

		/// <summary>
		/// With CountAll, the cells 2, TRUE, some text and an empty one give sum 3 and count 3.
		/// NumbersOnly gives sum 2 and count 1.
		/// </summary>
		internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
		{
			GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
			AggregateAccumulator result = new AggregateAccumulator(0, 0);
			for (int sheet = sheet1; sheet <= sheet2; sheet++)
			{
				int rowCount = context.Workbook.GetRowCount(sheet);
				for (int r = row1; r <= row2; r++)
				{
					// Rows past the last row end the walk. Columns go right to left, so one left
					// of col1 ends the row.
					if (r > rowCount) break;
					if (options.ignoreHidden && context.Workbook.GetRowHidden(sheet, r)) continue;
					for (int index = context.Workbook.ColToIndex(sheet, r, col2); index > 0; index--)
					{
						int col = context.Workbook.ColFromIndex(sheet, r, index);
						if (col > col2 || col == 0) continue;
						if (col < col1) break;
						object cell = ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet, r, col, options, cellInfo), context.Workbook.OptionsDates1904);
						if (cell is TFlxFormulaErrorValue)
						{
							if (!options.collapseErrorRanges) return cell;
							continue;
						}
						AddValue(result, cell);
					}
				}
			}
			return result;
		}

		private void AddValue(AggregateAccumulator result, object cell)
		{
			if (cell is double)
			{
				AccumulateValue(result, (double)cell);
				return;
			}
			// Empty cells never count, even when all other values do.
			if (!includeAll || cell == null) return;
			if (cell is bool) AccumulateValue(result, (bool)cell ? 1 : 0);
			else AccumulateValue(result, 0);
		}

		internal override object CombineValues(object left, object right)
		{
			if (left is TFlxFormulaErrorValue) return left;
			if (right is TFlxFormulaErrorValue) return right;
			AggregateAccumulator a = left as AggregateAccumulator;
			AggregateAccumulator b = right as AggregateAccumulator;
			// A null side had nothing in it and gives way to the other.
			if (a == null) return left == null ? b : TFlxFormulaErrorValue.ErrValue;
			if (b == null) return right == null ? a : TFlxFormulaErrorValue.ErrValue;
			return a.Add(b);
		}

		internal override object EvaluateArray(object[,] values)
		{
			AggregateAccumulator result = new AggregateAccumulator(0, 0);
			for (int r = 0; r < values.GetLength(0); r++)
			{
				for (int c = 0; c < values.GetLength(1); c++)
				{
					object v = values[r, c];
					// An error inside an array always wins, since there are no options here to
					// skip it.
					if (v is TFlxFormulaErrorValue) return v;
					AddValue(result, v);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// The value of an argument that was left empty, as in "=SUM(1,)".
	/// </summary>
	internal sealed class MissingArgument
	{
		/// <summary>
		/// There is one shared instance, so a missing argument is recognized by reference.
		/// </summary>
		internal static readonly MissingArgument Instance = new MissingArgument();

		private MissingArgument()
		{
		}
	}
}
