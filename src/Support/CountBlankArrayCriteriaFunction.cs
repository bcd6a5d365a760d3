using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// COUNTIFS(range1, criteria1, ...): how many positions meet all the criteria.
	/// </summary>
	internal sealed class CountBlankArrayCriteriaFunction : DependentFunction
	{
		internal CountBlankArrayCriteriaFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// argumentCount is the number of range and criteria arguments passed to the counting
			// helper.
			return CriteriaArea.AggregateMany(argumentCount, ptgs, context, options, cell, true, false);
		}
	}
}
