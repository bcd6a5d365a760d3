using System;
using FlexCel.Core;


namespace Support
{
	internal class AbsFormula: OneOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			return Math.Abs(FirstOperand.Evaluate(statement, vt, id));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "abs";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyOperandsTo(new AbsFormula(), formulasAndFunctions);
		}
	}
}
