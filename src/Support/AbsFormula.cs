/*
 * Returns the absolute value of its single operand. It is written with the operator name "abs" and
 * is cloned by copying that operand into a new instance.
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class AbsFormula: OneOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			return Math.Abs(FirstOperand.Evaluate(n, area, id));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "abs";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyOperandsTo(new AbsFormula(), cloneOf);
		}
	}
}
