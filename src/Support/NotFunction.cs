/*
 * Returns the logical negation of its one argument, evaluated element by element through the
 * shared helper.
 */
using System;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// NOT: the opposite logical value.
	/// </summary>
	internal sealed class NotFunction : DependentFunction
	{
		internal NotFunction(FontIndex fun, ParseContext n) : base(1, fun, n)
		{
		}

		internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			object[] values = new object[] { false };
			return EvaluateElementwise(ptgs, context, options, cell, argumentCount, ref values, new ShapeKind[] { ShapeKind.Boolean }, false);
		}

		/// <summary>
		/// values[0] is cast to bool, relying on the Boolean shape passed above to have converted
		/// the argument.
		/// </summary>
		protected override object CalcArguments(EvalContext context, object[] values)
		{
			return !(bool)values[0];
		}
	}
}
