using System;
using FlexCel.Core;


namespace Support
{
	internal class Atan2Formula: TwoOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			// Math.Atan2 takes y first, so the second operand is y and the first is x.
			double frac = SecondOperand.Evaluate(n, area, id);
			double integ = FirstOperand.Evaluate(n, area, id);


			// The radian result from Atan2 goes through ToOoxmlAngle before it is returned.
			return ToOoxmlAngle(Math.Atan2(frac, integ)); //flexcel will always work on degrees.
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "at2";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyTwoOperandsTo(new Atan2Formula(), cloneOf);
		}

	}
}
