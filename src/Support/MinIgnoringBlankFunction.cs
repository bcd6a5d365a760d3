using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// MINA: like MIN, but logical values in ranges count as 1 or 0 and text as 0.
	/// </summary>
	internal sealed class MinIgnoringBlankFunction : AggregateFunctionBase
	{
		internal MinIgnoringBlankFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, false, false)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return base.Evaluate(ptgs, context, MinimumFunction.ConvertingInstance, options, cell);
		}

		/// <summary>
		/// The first value seeds the result, so an all-positive list keeps its real minimum instead
		/// of 0.
		/// </summary>
		internal override void CalcOneParam(double value, ref double result, bool first, EvalStack kind)
		{
			if (first || value < result) result = value;
		}
	}
}
