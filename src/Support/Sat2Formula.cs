using System;
using FlexCel.Core;


namespace Support
{
	internal class Sat2Formula: ThreeOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			return FirstOperand.Evaluate(statement, vt, id) * Math.Sin(Math.Atan2(ThirdOperand.Evaluate(statement, vt, id), SecondOperand.Evaluate(statement, vt, id)));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "sat2";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyThreeOperandsTo(new Sat2Formula(), formulasAndFunctions);
		}

	}
}
