using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// AVERAGEIFS(average_range, range1, criteria1, ...): the average of the cells of average_range where all the criteria are met.
	/// </summary>
	internal sealed class AverageArrayCriteriaFunction : DependentFunction
	{
		internal AverageArrayCriteriaFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// argumentCount lets AggregateMany take every range and criteria pair. The last two
			// flags match those AverageCriteriaFunction passes.
			return CriteriaArea.AggregateMany(argumentCount, ptgs, context, options, cell, false, true);
		}
	}
}
