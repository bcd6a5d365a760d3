using System;
using FlexCel.Core;


namespace Support
{
	internal class CosFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			return FirstOperand.Evaluate(statement, vt, id) * Math.Cos(FromOoxmlAngle(SecondOperand.Evaluate(statement, vt, id))); //flexcel will always work on degrees.
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "cos";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyTwoOperandsTo(new CosFormula(), formulasAndFunctions);
		}
	}
}
