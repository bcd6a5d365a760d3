/*
 * Evaluates the FALSE() token: it takes no arguments and returns the boolean false in any context.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// FALSE().
	/// </summary>
	internal sealed class FalseFunction : DependentFunction
	{
		internal FalseFunction(FontIndex fun, ParseContext n) : base(0, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// Nothing is read from ptgs, so no earlier token is evaluated here.
			return false;
		}
	}
}
