/*
 * Clamps the second operand between the first (the minimum) and the third (the maximum). For 0,
 * 15, 10 it returns 10. The minimum is tested first, so a value below the minimum returns the
 * minimum. The operator name is "pin".
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class PinFormula: ThreeOperandFormula
	{
		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			double min = FirstOperand.Evaluate(n, area, id);
			double val = SecondOperand.Evaluate(n, area, id);
			double max = ThirdOperand.Evaluate(n, area, id);

			if (val < min) return min;
			if (val > max) return max;
			return val;
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "pin";
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return CopyThreeOperandsTo(new PinFormula(), cloneOf);
		}
	}
}
