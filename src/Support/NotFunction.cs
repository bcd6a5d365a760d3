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

		internal override object Evaluate(ParsedTokens ptgs, EvalContext pi, EvalStack workbook, EvalOptions sheet, CellInfo arguments)
		{
			object[] values = new object[] { false };
			return EvaluateElementwise(ptgs, pi, sheet, arguments, argumentCount, ref values, new ShapeKind[] { ShapeKind.Boolean }, false);
		}

		protected override object CalcArguments(EvalContext context, object[] values)
		{
			return !(bool)values[0];
		}
	}
}
