using System;
using FlexCel.Core;


namespace Support
{
	internal class Atan2Formula: TwoOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			double frac = SecondOperand.Evaluate(statement, vt, id);
			double integ = FirstOperand.Evaluate(statement, vt, id);


			return ToOoxmlAngle(Math.Atan2(frac, integ)); //flexcel will always work on degrees.
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "at2";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyTwoOperandsTo(new Atan2Formula(), formulasAndFunctions);
		}

	}
}
