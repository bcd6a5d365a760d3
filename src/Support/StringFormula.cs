/*
 * Holds raw text as a formula. Evaluation always returns 0, the operator name is empty, and the
 * operand text is the stored string unchanged. Equality, hashing and cloning depend only on that
 * string, and two null strings compare equal.
 */
using System;
using FlexCel.Core;


namespace Support
{
	internal class StringFormula: Formula2
	{
		private string val;

		internal StringFormula(string val)
		{
			this.val = val;
		}

		protected override double ComputeValue(int n, TDrawingRelativeRect area, Guid id)
		{
			return 0;
		}

		// Gets the real name used in this formula.
		internal override string GetOperator()
		{
			return "";
		}

		// Gets this constant in string form.
		internal override string GetOperandsText()
		{
			return val;
		}

		public override bool Equals(object obj)
		{
			StringFormula c = obj as StringFormula;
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
			return new StringFormula(val);
		}
	}
}
