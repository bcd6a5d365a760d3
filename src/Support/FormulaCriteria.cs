/*
 * Provides matchers that decide per row without a fixed value: one rejects every row, and the
 * other evaluates a parsed condition formula with its context shifted to the row under test. It
 * also defines plain holders for a jagged array of matchers and numeric settings.
 */
using FlexCel.Core;

namespace Support
{
	internal class NeverMatchCriteria : CriteriaMatcher
	{
		internal override bool Evaluate(ExcelFile excelFile, EvalOptions options, CellInfo cellInfo, int sheet, int row)
		{
			return false;
		}
	}

	internal sealed class FormulaCriteria : CriteriaMatcher
	{
		private ParsedTokens condition;
		private EvalContext context;
		private int firstDataRow;

		internal FormulaCriteria(ParsedTokens conditionFormula, ExcelFile xls, int sheet, IntBounds range, int firstRow)
		{
			condition = conditionFormula;
			context = new EvalContext(xls, sheet, range.first, range.third, range.second, range.fourth, 0, 0, false);
			// Offsets are measured from the row after firstRow. For example, firstRow 4 makes row
			// 7 an offset of 2.
			firstDataRow = firstRow + 1;
		}

		internal override bool Evaluate(ExcelFile excelFile, EvalOptions options, CellInfo cellInfo, int sheet, int row)
		{
			context.RowOffset = row - firstDataRow;
			object oAccepted = condition.EvaluateFormula(context, options, cellInfo);

		    // Errors, or results that cannot become a boolean, count as no match.
		    return FormulaNode.TryConvertToBoolean(oAccepted, out var ret) && ret;
		}
	}

	internal class CriteriaRule
	{
		internal CriteriaMatcher[][] criteria;

		internal int count;
		internal double threshold;

		internal bool enabled = true;
		internal object tag;
	}

	internal class CriteriaRangeRule : CriteriaRule
	{
		internal double lowerBound;
		internal double upperBound;
		internal bool inclusive = true;
	}
}
