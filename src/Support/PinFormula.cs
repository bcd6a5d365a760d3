using System;
using FlexCel.Core;


namespace Support
{
	internal class PinFormula: ThreeOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			double min = FirstOperand.Evaluate(statement, vt, id);
			double val = SecondOperand.Evaluate(statement, vt, id);
			double max = ThirdOperand.Evaluate(statement, vt, id);

			if (val < min) return min;
			if (val > max) return max;
			return val;
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "pin";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyThreeOperandsTo(new PinFormula(), formulasAndFunctions);
		}
	}
}
