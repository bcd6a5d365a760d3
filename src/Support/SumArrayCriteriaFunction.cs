using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// SUMIFS(sum_range, range1, criteria1, ...): adds the cells of sum_range where all the criteria are met.
	/// </summary>
	internal sealed class SumArrayCriteriaFunction : DependentFunction
	{
		internal SumArrayCriteriaFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// Not counting, not averaging: the values argument comes first, followed by range and
			// criteria pairs.
			return CriteriaArea.AggregateMany(argumentCount, ptgs, context, options, cell, false, false);
		}
	}
}
