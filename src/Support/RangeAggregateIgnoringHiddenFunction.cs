using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// COUNTA: how many values that are not empty there are in the arguments.
	/// </summary>
	internal sealed class RangeAggregateIgnoringHiddenFunction : AggregateFunction
	{
		internal RangeAggregateIgnoringHiddenFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, true, false)
		{
		}

		/// <summary>
		/// Counting goes through the shared mean-or-count evaluation, fed with the accumulator that
		/// counts cells.
		/// </summary>
		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return EvaluateMeanOrCount(ptgs, context, CountCellsFunction.Instance, options, cell, true);
		}
	}
}
