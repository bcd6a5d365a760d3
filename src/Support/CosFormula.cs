using System;
using FlexCel.Core;


namespace Support
{
	internal class CosFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			// The second operand is passed through FromOoxmlAngle before Math.Cos, which takes
			// radians.
			return FirstOperand.Evaluate(n, area, id) * Math.Cos(FromOoxmlAngle(SecondOperand.Evaluate(n, area, id))); //flexcel will always work on degrees.
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "cos";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyTwoOperandsTo(new CosFormula(), cloneOf);
		}
	}
}
