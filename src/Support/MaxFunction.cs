using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// MAX: the biggest number of its arguments, 0 when there are none.
	/// </summary>
	internal sealed class MaxFunction : AggregateFunctionBase
	{
		internal MaxFunction(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, false, false)
		{
		}

		/// <summary>
		/// The incoming stack is ignored, and the shared maximum instance is passed in its place.
		/// </summary>
		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return base.Evaluate(ptgs, context, MaximumFunction.Instance, options, cell);
		}
	}
}
