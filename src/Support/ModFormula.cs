/*
 * Returns the length of the vector formed by its three operands, sqrt(a² + b² + c²). For 3, 4, 0
 * that is 5. The operator name is "mod".
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class ModFormula: ThreeOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			return Math.Sqrt(Math.Pow(FirstOperand.Evaluate(n, area, id), 2.0) + Math.Pow(SecondOperand.Evaluate(n, area, id), 2.0) + Math.Pow(ThirdOperand.Evaluate(n, area, id), 2.0));
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "mod";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyThreeOperandsTo(new ModFormula(), cloneOf);
		}
	}
}
