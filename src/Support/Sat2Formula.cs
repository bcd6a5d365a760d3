/*
 * Returns the first operand times the sine of the angle of the point (second, third). For 10, 3, 4
 * that is 10 × 0.8 = 8. The operator name is "sat2".
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class Sat2Formula: ThreeOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			return FirstOperand.Evaluate(n, area, id) * Math.Sin(Math.Atan2(ThirdOperand.Evaluate(n, area, id), SecondOperand.Evaluate(n, area, id)));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "sat2";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyThreeOperandsTo(new Sat2Formula(), cloneOf);
		}

	}
}
