using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// AVERAGEIF(range, criteria, [average_range]): the average of the cells whose cell in range meets the criteria.
	/// </summary>
	internal sealed class AverageCriteriaFunction : DependentFunction
	{
		internal AverageCriteriaFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext pi, EvalStack workbook, EvalOptions sheet, CellInfo arguments)
		{
			return CriteriaArea.Aggregate(ptgs, pi, sheet, arguments, argumentCount > 2, false, true);
		}
	}
}
