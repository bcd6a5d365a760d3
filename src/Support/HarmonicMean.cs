/*
 * Computes the harmonic mean: the shared argument walk sums the reciprocals of the numbers, and
 * their count is divided by that sum.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// HARMEAN: the number of values divided by the sum of their reciprocals.
	/// </summary>
	internal sealed class HarmonicMean : DependentFunction
	{
		internal HarmonicMean(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			AggregateAccumulator reciprocals = PairedArrayStatistics.SumArguments(argumentCount, ptgs, context, HarmonicMeanFunction.Instance, options, cell, false);
			if (reciprocals.IsDirty) return reciprocals.Error;
			// No numbers, a sum not above zero or an infinite one give #NUM!; for 1, 2 and 4 the
			// result is 3 / 1.75, about 1.714.
			if (reciprocals.Count == 0 || reciprocals.Sum <= 0 || double.IsInfinity(reciprocals.Sum)) return TFlxFormulaErrorValue.ErrNum;
			return reciprocals.Count / reciprocals.Sum;
		}
	}
}
