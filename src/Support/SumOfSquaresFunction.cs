/*
 * Evaluates SUMSQ by passing its arguments to PairedArrayStatistics.SumArguments with a
 * SumSquaredDeviationsFunction accumulator built from 0 and false. It then returns the
 * accumulator's Sum, or its Error when the accumulator is dirty.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// SUMSQ: adds the squares of its arguments.
	/// </summary>
	internal sealed class SumOfSquaresFunction : DependentFunction
	{
		internal SumOfSquaresFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			AggregateAccumulator squares = PairedArrayStatistics.SumArguments(argumentCount, ptgs, context, new SumSquaredDeviationsFunction(0, false), options, cell, false);
			if (squares.IsDirty) return squares.Error;
			return squares.Sum;
		}
	}
}
