using System;
using FlexCel.Core;


namespace Support
{
	internal class TanFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			// Not clamped; angles near a right angle give very large results.
			return FirstOperand.Evaluate(n, area, id) * Math.Tan(FromOoxmlAngle(SecondOperand.Evaluate(n, area, id))); //flexcel will always work on degrees.
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "tan";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyTwoOperandsTo(new TanFormula(), cloneOf);
		}
	}
}
