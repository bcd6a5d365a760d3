using System;
using FlexCel.Core;


namespace Support
{
	internal class SinFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			return FirstOperand.Evaluate(statement, vt, id) * Math.Sin(FromOoxmlAngle(SecondOperand.Evaluate(statement, vt, id)));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "sin";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyTwoOperandsTo(new SinFormula(), formulasAndFunctions);
		}
	}
}
