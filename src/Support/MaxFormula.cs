/*
 * Returns the larger of its two evaluated operands; both operands are evaluated on every call. The
 * operator name is "max", and cloning copies both operands.
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class MaxFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			return Math.Max(FirstOperand.Evaluate(n, area, id), SecondOperand.Evaluate(n, area, id));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "max";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyTwoOperandsTo(new MaxFormula(), cloneOf);
		}
	}
}
