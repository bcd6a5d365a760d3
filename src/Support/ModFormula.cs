using System;
using FlexCel.Core;


namespace Support
{
	internal class ModFormula: ThreeOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			return Math.Sqrt(Math.Pow(FirstOperand.Evaluate(statement, vt, id), 2.0) + Math.Pow(SecondOperand.Evaluate(statement, vt, id), 2.0) + Math.Pow(ThirdOperand.Evaluate(statement, vt, id), 2.0));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "mod";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyThreeOperandsTo(new ModFormula(), formulasAndFunctions);
		}
	}
}
