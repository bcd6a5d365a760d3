using System;
using FlexCel.Core;


namespace Support
{
	internal class MinFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			return Math.Min(FirstOperand.Evaluate(statement, vt, id), SecondOperand.Evaluate(statement, vt, id));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "min";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyTwoOperandsTo(new MinFormula(), formulasAndFunctions);
		}
	}
}
