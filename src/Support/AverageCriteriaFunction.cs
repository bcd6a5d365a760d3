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

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// A third argument, average_range, is present only when argumentCount is over 2; the
			// flag passes that on.
			return CriteriaArea.Aggregate(ptgs, context, options, cell, argumentCount > 2, false, true);
		}
	}
}
