/*
 * Implements the zero-argument TRUE() formula function. Evaluation ignores the tokens, stack,
 * options and cell, and always returns the boolean true.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// TRUE().
	/// </summary>
	internal sealed class TrueFunction : DependentFunction
	{
		internal TrueFunction(FontIndex fun, ParseContext n) : base(0, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			return true;
		}
	}
}
