using System;
using FlexCel.Core;


namespace Support
{
	internal class Cat2Formula: ThreeOperandFormula
	{
		protected override double ComputeValue(int statement, TDrawingRelativeRect vt, Guid id)
		{
			double num = FirstOperand.Evaluate(statement, vt, id);
			double z = SecondOperand.Evaluate(statement, vt, id);
			double y = ThirdOperand.Evaluate(statement, vt, id);
			
			return num * Math.Cos(Math.Atan2(y, z));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "cat2";
		}

		public override Formula2 Clone(ShapeDefinition formulasAndFunctions)
		{
			return CopyThreeOperandsTo(new Cat2Formula(), formulasAndFunctions);
		}

	}
}
