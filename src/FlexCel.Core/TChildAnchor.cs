/*
 * Holds a shape's corners in its group's coordinates and compares them by value: Equals and
 * GetHashCode use all four fields, and Clone copies them memberwise.
 */
using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Position of a shape inside its group, in the coordinates of the group.
	/// </summary>
	public class TChildAnchor : ICloneable
	{
		public double Dx1;
		public double Dy1;
		public double Dx2;
		public double Dy2;

		public TChildAnchor(double aDx1, double aDy1, double aDx2, double aDy2)
		{
			Dx1 = aDx1;
			Dy1 = aDy1;
			Dx2 = aDx2;
			Dy2 = aDy2;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		public static bool EqualValues(TChildAnchor a1, TChildAnchor a2)
		{
			// Two nulls are equal; a null and an anchor are not.
			if (a1 == null) return a2 == null;
			if (a2 == null) return false;
			return a1.Dx1 == a2.Dx1 && a1.Dy1 == a2.Dy1 && a1.Dx2 == a2.Dx2 && a1.Dy2 == a2.Dy2;
		}

		public override bool Equals(object obj)
		{
			return EqualValues(this, obj as TChildAnchor);
		}

		public override int GetHashCode()
		{
			return Support.HashCombiner.HashObjects(new object[] { Dx1, Dy1, Dx2, Dy2 });
		}
	}
}
