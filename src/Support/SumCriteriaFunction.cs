/*
 * Implements the criteria aggregates behind SUMIF and SUMIFS. CriteriaArea reads a range or array
 * argument, records its size and how many of its rows the sheet holds, and pairs it with a parsed
 * criteria. Aggregate and AggregateMany jump through saved token positions so each range is read
 * before its criteria, then walk only the used rows, adding the unread empty rows when counting.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// SUMIF(range, criteria, [sum_range]): adds the cells of sum_range (or range) whose cell in range meets the criteria.
	/// </summary>
	internal sealed class SumCriteriaFunction : DependentFunction
	{
		internal SumCriteriaFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return CriteriaArea.Aggregate(ptgs, context, options, cell, argumentCount > 2, false, false);
		}
	}

	/// <summary>
	/// A range (or array) a criteria function reads, with the criteria its cells are tested against.
	/// </summary>
	internal sealed class CriteriaArea
	{
		private global::CellReference first;
		private object[,] values;
		internal int Rows;
		internal int Cols;
		/// <summary>
		/// Rows that can hold data: for a reference, rows past the sheet's row count are not read
		/// and are treated as empty.
		/// </summary>
		internal int UsedRows;
		internal CriteriaBase Criteria;

		/// <summary>
		/// Reads the next argument as a range. Returns the error, or null.
		/// </summary>
		internal static object Read(ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cellInfo, out CriteriaArea area)
		{
			area = new CriteriaArea();
			global::CellReference last;
			TFlxFormulaErrorValue error = FormulaNode.EvaluateReference(ptgs, context, options, cellInfo, out area.first, out last, out area.values, TFlxFormulaErrorValue.ErrValue, true);
			if ((int)error != 255) return error;
			if (area.values != null)
			{
				area.Rows = area.values.GetLength(0);
				area.Cols = area.values.GetLength(1);
				area.UsedRows = area.Rows;
				return null;
			}
			// A reference spanning two workbooks or two sheets cannot be walked as one area.
			if (!object.ReferenceEquals(area.first.Workbook, last.Workbook) || area.first.Sheet != last.Sheet) return TFlxFormulaErrorValue.ErrValue;
			int row1 = Math.Min(area.first.Row, last.Row);
			int col1 = Math.Min(area.first.Col, last.Col);
			area.Rows = Math.Abs(last.Row - area.first.Row) + 1;
			area.Cols = Math.Abs(last.Col - area.first.Col) + 1;
			// first becomes the top left corner, so a range written with its corners swapped is
			// still walked from the top left.
			area.first = new global::CellReference(area.first.Workbook, area.first.WorkbookName, area.first.Sheet, row1, col1);
			// A range starting at row 5 with 16 rows, on a sheet of 10 rows, gets min(16, 10 - 5 +
			// 1) = 6; starting at row 12 gives 0.
			area.UsedRows = Math.Max(0, Math.Min(area.Rows, area.first.Workbook.GetRowCount(area.first.Sheet) - row1 + 1));
			return null;
		}

		/// <summary>
		/// Reads the next argument as the criteria for this area. Returns the error, or null.
		/// </summary>
		internal object ReadCriteria(ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cellInfo)
		{
			object criteria = ptgs.EvaluateValue(context, options, cellInfo);
			object[,] criteriaArray = criteria as object[,];
			// Only the top left element of an array criteria is used.
			if (criteriaArray != null) criteria = criteriaArray[0, 0];
			criteria = FormulaNode.ConvertToAllowedObject(criteria);
			if (criteria is TFlxFormulaErrorValue) return criteria;
			if (criteria is MissingArgument) criteria = 0.0;
			Criteria = CriteriaBase.CreateFromValue(criteria, 0, true);
			return null;
		}

		internal object GetValue(int r, int c, EvalOptions options, CellInfo cellInfo)
		{
			if (values != null) return values[r, c];
			// A reference evaluates the cell at offset r, c from the top left corner, converting
			// with the workbook's 1904 date setting.
			return FormulaNode.ConvertToAllowedObject(first.Workbook.EvaluateCell(first.Sheet, first.Row + r, first.Col + c, options, cellInfo), first.Workbook.OptionsDates1904);
		}

		internal bool Matches(int r, int c, EvalOptions options, CellInfo cellInfo)
		{
			return Criteria.Test(GetValue(r, c, options, cellInfo));
		}

		/// <summary>
		/// Cells not read (past the last used row) are empty: do they meet the criteria?
		/// </summary>
		internal bool MatchesEmpty()
		{
			return Criteria.Test(null);
		}

		/// <summary>
		/// The single criteria functions: SUMIF, AVERAGEIF (range, criteria, [values]) and COUNTIF (range, criteria).
		/// </summary>
		internal static object Aggregate(ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cellInfo, bool hasValueRange, bool count, bool average)
		{
			CriteriaArea valueArea = null;
			object error;
			if (hasValueRange)
			{
				error = Read(ptgs, context, options, cellInfo, out valueArea);
				if (error != null) return error;
			}

			CriteriaArea area;
			object[] criteria = new object[] { null };
			int criteriaPosition = ptgs.GetPosition();
			// The range is read first by skipping over the criteria tokens, then the position goes
			// back to read the criteria and finally to the end, past both.
			ptgs.ExecuteLast();
			error = Read(ptgs, context, options, cellInfo, out area);
			if (error != null) return error;
			int endPosition = ptgs.GetPosition();
			ptgs.SetPosition(criteriaPosition);
			error = area.ReadCriteria(ptgs, context, options, cellInfo);
			ptgs.SetPosition(endPosition);
			if (error != null) return error;

			// Without a value range the criteria range itself is summed. A given value range takes
			// the criteria range's row count, and for a reference its used rows are recomputed for
			// that height.
			if (valueArea == null) valueArea = area;
			else
			{
				valueArea.Rows = area.Rows;
				if (valueArea.values == null) valueArea.UsedRows = Math.Max(0, Math.Min(valueArea.Rows, valueArea.first.Workbook.GetRowCount(valueArea.first.Sheet) - valueArea.first.Row + 1));
			}

			double sum = 0;
			long n = 0;
			for (int r = 0; r < area.UsedRows; r++)
			{
				for (int c = 0; c < area.Cols; c++)
				{
					if (!area.Matches(r, c, options, cellInfo)) continue;
					if (count)
					{
						n++;
						continue;
					}
					// Reference cells past the used rows are treated as empty and not read; array
					// cells outside the array are skipped too.
					if (r >= valueArea.UsedRows && valueArea.values == null) continue;
					if (valueArea.values != null && (r >= valueArea.Rows || c >= valueArea.Cols)) continue;
					object value = valueArea.GetValue(r, c, options, cellInfo);
					if (value is TFlxFormulaErrorValue) return value;
					if (value is double)
					{
						sum += (double)value;
						n++;
					}
				}
			}
			// Unread rows are all empty, so they match together or not at all: 16 rows with 6 used
			// and 2 columns add 20 when empty matches.
			if (count && area.UsedRows < area.Rows && area.MatchesEmpty()) n += (long)(area.Rows - area.UsedRows) * area.Cols;

			if (count) return (double)n;
			if (average)
			{
				// Only numbers count toward n, so an average with no matching number is #DIV/0!.
				if (n == 0) return TFlxFormulaErrorValue.ErrDiv0;
				return sum / n;
			}
			return sum;
		}

		/// <summary>
		/// The functions with many criteria: SUMIFS, AVERAGEIFS (values, range1, criteria1, ...) and COUNTIFS (range1, criteria1, ...).
		/// </summary>
		internal static object AggregateMany(int argumentCount, ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cellInfo, bool count, bool average)
		{
			// Arguments come in range and criteria pairs, after one value range unless counting:
			// SUMIFS with 5 arguments has (5 - 1) / 2 = 2 pairs.
			int pairs = count ? argumentCount / 2 : (argumentCount - 1) / 2;
			CriteriaArea[] areas = new CriteriaArea[pairs];
			// Pairs are read from the last to the first, each range before its criteria, leaving
			// the position at the value range when there is one.
			for (int i = pairs - 1; i >= 0; i--)
			{
				int criteriaPosition = ptgs.GetPosition();
				ptgs.ExecuteLast();
				object error = Read(ptgs, context, options, cellInfo, out areas[i]);
				if (error != null) return error;
				int next = ptgs.GetPosition();
				ptgs.SetPosition(criteriaPosition);
				error = areas[i].ReadCriteria(ptgs, context, options, cellInfo);
				ptgs.SetPosition(next);
				if (error != null) return error;
			}

			CriteriaArea valueArea = null;
			if (!count)
			{
				object error = Read(ptgs, context, options, cellInfo, out valueArea);
				if (error != null) return error;
			}
			// With no pairs the result is #VALUE!, after the value range has already been read.
			if (pairs == 0) return TFlxFormulaErrorValue.ErrValue;

			int rows = areas[0].Rows;
			int cols = areas[0].Cols;
			int usedRows = 0;
			// usedRows becomes the largest used height of any area, since a row empty in one range
			// may hold data in another; past it every area is empty, so emptyMatches decides those
			// rows.
			bool emptyMatches = true;
			foreach (CriteriaArea area in areas)
			{
				if (area.Rows != rows || area.Cols != cols) return TFlxFormulaErrorValue.ErrValue;
				usedRows = Math.Max(usedRows, area.UsedRows);
				emptyMatches &= area.MatchesEmpty();
			}
			if (valueArea != null && (valueArea.Rows != rows || valueArea.Cols != cols)) return TFlxFormulaErrorValue.ErrValue;

			double sum = 0;
			long n = 0;
			for (int r = 0; r < usedRows; r++)
			{
				for (int c = 0; c < cols; c++)
				{
					bool matches = true;
					foreach (CriteriaArea area in areas)
					{
						if (!area.Matches(r, c, options, cellInfo)) { matches = false; break; }
					}
					if (!matches) continue;
					if (count)
					{
						n++;
						continue;
					}
					object value = valueArea.GetValue(r, c, options, cellInfo);
					if (value is TFlxFormulaErrorValue) return value;
					if (value is double)
					{
						sum += (double)value;
						n++;
					}
				}
			}
			// Rows no area reads count only when an empty cell meets every criteria.
			if (count && usedRows < rows && emptyMatches) n += (long)(rows - usedRows) * cols;

			if (count) return (double)n;
			if (average)
			{
				if (n == 0) return TFlxFormulaErrorValue.ErrDiv0;
				return sum / n;
			}
			return sum;
		}
	}
}
