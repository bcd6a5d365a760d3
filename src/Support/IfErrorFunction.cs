/*
 * Returns the first argument unless it is an error, reading the second only then; missing
 * arguments become 0.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// IFERROR: the first argument, or the second one when the first is an error.
	/// </summary>
	internal sealed class IfErrorFunction : DependentFunction
	{
		internal IfErrorFunction(FontIndex fun, ParseContext n) : base(2, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			// The position before ExecuteLast is where the second argument is read, so saving it
			// lets the code return to it only on error.
			int errorValuePosition = ptgs.GetPosition();
			ptgs.ExecuteLast();
			object value = ptgs.EvaluateValue(context, stack, options, cell);
			int endPosition = ptgs.GetPosition();
			if (value is MissingArgument) value = 0.0;
			if (!(value is TFlxFormulaErrorValue)) return value;

			ptgs.SetPosition(errorValuePosition);
			object result = ptgs.EvaluateValue(context, stack, options, cell);
			// Both paths leave the position past both arguments.
			ptgs.SetPosition(endPosition);
			if (result is MissingArgument) return 0.0;
			return result;
		}
	}
}
