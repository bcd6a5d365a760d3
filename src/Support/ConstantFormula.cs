/*
 * Wraps a fixed number as a formula. Evaluation ignores the area and returns the stored value, and
 * equality, hashing and cloning depend only on that value. Its text form is the operator "val"
 * followed by the number.
 */
using System;
using FlexCel.Core;
using System.Globalization;


namespace Support
{
	internal class ConstantFormula: Formula2
	{
		private double val;

		internal ConstantFormula(double val)
		{
			this.val = val;
		}

		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			return val;
		}

		public double GetValue2()
		{
			return val;
		}

		public override string ToString()
		{
			return  val.ToString();
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "val";
		}

		// Gets this constant in string form.
		internal override string GetOperandsText()
		{
			// The invariant culture keeps a period as the decimal separator, so 1.5 is written
			// "1.5" under any locale, unlike ToString above.
			return System.Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
		}

		public override bool Equals(object obj)
		{
			ConstantFormula c = obj as ConstantFormula;
			if (c == null) return false;

			if (!object.Equals(val, c.val)) return false;
			return true;
		}

		public override int GetHashCode()
		{
			object[] objs = {val};
			return HashCombiner.HashObjects(objs);
		}

		public override Formula2 Clone(ShapeDefinition cloneOf)
		{
			return new ConstantFormula(val);
		}
	}
}
