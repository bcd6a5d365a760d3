/*
 * Returns the smaller of its two evaluated operands; both operands are evaluated on every call.
 * The operator name is "min", and cloning copies both operands.
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class MinFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			return Math.Min(FirstOperand.Evaluate(n, area, id), SecondOperand.Evaluate(n, area, id));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "min";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyTwoOperandsTo(new MinFormula(), cloneOf);
		}
	}
}
