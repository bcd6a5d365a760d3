using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// SUM: adds its arguments; ranges are added by SumFunction.
	/// </summary>
	internal class SumFunction2 : AggregateFunctionBase
	{
		internal SumFunction2(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, false, false)
		{
		}

		/// <summary>
		/// The stack argument is swapped for SumFunction.Instance, so the incoming stack never
		/// reaches the base Evaluate.
		/// </summary>
		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return base.Evaluate(ptgs, context, SumFunction.Instance, options, cell);
		}
	}
}
