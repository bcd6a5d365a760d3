using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// GEOMEAN: the n-th root of the product of the n positive numbers of its arguments.
	/// </summary>
	internal sealed class GeometricMean : AggregateFunction
	{
		internal GeometricMean(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, false, false)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			object value = EvaluateAggregate(ptgs, context, GeometricMeanFunction.Instance, options, cell, false, true);
			if (value is TFlxFormulaErrorValue) return value;
			AggregateAccumulator product = value as AggregateAccumulator;
			// With no values counted the result is #NUM, which also avoids an exponent of 1/0.
			if (product == null || product.Count == 0) return TFlxFormulaErrorValue.ErrNum;
			// The count-th root of the accumulated value. For example, 8 from 3 numbers gives
			// 8^(1/3) = 2.
			return Math.Pow(product.Sum, 1.0 / product.Count);
		}
	}
}
