using System;
using FlexCel.Core;


namespace Support
{
	internal class SqrtFormula: OneOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			return Math.Sqrt(FirstOperand.Evaluate(statement, vt, id));
		}


		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "sqrt";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyOperandsTo(new SqrtFormula(), formulasAndFunctions);
		}
	}
}
