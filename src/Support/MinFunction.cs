using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// MIN: the smallest number of its arguments, 0 when there are none.
	/// </summary>
	internal sealed class MinFunction : AggregateFunctionBase
	{
		internal MinFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, false, false)
		{
		}

		/// <summary>
		/// The incoming stack is ignored, and the shared minimum instance is passed in its place.
		/// </summary>
		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return base.Evaluate(ptgs, context, MinimumFunction.Instance, options, cell);
		}
	}
}
