/*
 * Groups up to four guides. Equality compares all four slots and hashing covers the same fields,
 * so equal sets hash alike. Cloning copies each non-null guide against a given shape definition
 * and leaves empty slots null.
 */
using System;

namespace Support
{
	internal class FormulaSet
	{
		internal Guide Part1;
		internal Guide Part2;
		internal Guide Part3;
		internal Guide Part4;

		public override bool Equals(object obj)
		{
			FormulaSet c = obj as FormulaSet;
			if (c == null) return false;

			if (!object.Equals(Part1, c.Part1)) return false;
			if (!object.Equals(Part2, c.Part2)) return false;
			if (!object.Equals(Part3, c.Part3)) return false;
			if (!object.Equals(Part4, c.Part4)) return false;
			return true;
		}

		public override int GetHashCode()
		{
			object[] objs = {Part1, Part2, Part3, Part4};
			return HashCombiner.HashObjects(objs);
		}

		/// <summary>
		/// Each present guide is cloned through the supplied shape definition rather than shared,
		/// so the copy can be edited independently of this set.
		/// </summary>
		public FormulaSet Clone(ShapeDefinition formulasAndFunctions)
		{
			FormulaSet res = new FormulaSet();

			if (Part1 != null) res.Part1 = Part1.Clone(formulasAndFunctions);
			if (Part2 != null) res.Part2 = Part2.Clone(formulasAndFunctions);
			if (Part3 != null) res.Part3 = Part3.Clone(formulasAndFunctions);
			if (Part4 != null) res.Part4 = Part4.Clone(formulasAndFunctions);

			return res;
		}
	}
}
