using System;
using FlexCel.Core;


namespace Support
{
	internal class MaxFormula: TwoOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			return Math.Max(FirstOperand.Evaluate(statement, vt, id), SecondOperand.Evaluate(statement, vt, id));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "max";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyTwoOperandsTo(new MaxFormula(), formulasAndFunctions);
		}
	}
}
