/*
 * Multiplies the numbers of its arguments by passing ProductFunction.Instance to the shared
 * aggregate evaluation of AggregateFunctionBase, which walks the arguments.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// PRODUCT: multiplies its arguments.
	/// </summary>
	internal sealed class ProductFunction2 : AggregateFunctionBase
	{
		internal ProductFunction2(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n, 0, false, false)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return base.Evaluate(ptgs, context, ProductFunction.Instance, options, cell);
		}
	}
}
