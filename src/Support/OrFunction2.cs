using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// OR: true when some logical value of the arguments is true. Ranges are read by OrFunction.
	/// </summary>
	internal sealed class OrFunction2 : DependentFunction
	{
		internal OrFunction2(int numArgs, FontIndex fun, ParseContext n) : base(numArgs, fun, n)
		{
		}

		/// <summary>
		/// Arguments and ranges are combined by LogicalFunction.Combine using the shared OrFunction
		/// rules.
		/// </summary>
		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return LogicalFunction.Combine(argumentCount, OrFunction.Instance, ptgs, context, options, cell);
		}
	}
}
