/*
 * Returns the first operand times the sine of the second operand. The second operand is converted
 * by FromOoxmlAngle before Math.Sin. The operator name is "sin", and cloning copies both operands.
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class SinFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			return FirstOperand.Evaluate(n, area, id) * Math.Sin(FromOoxmlAngle(SecondOperand.Evaluate(n, area, id)));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "sin";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyTwoOperandsTo(new SinFormula(), cloneOf);
		}
	}
}
