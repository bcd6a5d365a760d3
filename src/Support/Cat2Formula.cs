/*
 * Returns the first operand times the cosine of the angle of the point (second, third). For 10, 3,
 * 4 that cosine is 3/5 = 0.6, which gives 6. The operator name is "cat2".
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class Cat2Formula: ThreeOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			double num = FirstOperand.Evaluate(n, area, id);
			double z = SecondOperand.Evaluate(n, area, id);
			double y = ThirdOperand.Evaluate(n, area, id);
			
			return num * Math.Cos(Math.Atan2(y, z));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "cat2";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyThreeOperandsTo(new Cat2Formula(), cloneOf);
		}

	}
}
