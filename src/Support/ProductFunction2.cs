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

		internal override object Evaluate(ParsedTokens ptgs, EvalContext pi, EvalStack workbook, EvalOptions sheet, CellInfo arguments)
		{
			return base.Evaluate(ptgs, pi, ProductFunction.Instance, sheet, arguments);
		}
	}
}
