using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// COUNT: how many numbers there are in the arguments.
	/// </summary>
	internal sealed class RangeAggregateFunction : AggregateFunction
	{
		internal RangeAggregateFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, false, false)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// Delegates to the shared mean/count routine with CountNumbersFunction as the
			// accumulator.
			return EvaluateMeanOrCount(ptgs, context, CountNumbersFunction.Instance, options, cell, true);
		}
	}
}
