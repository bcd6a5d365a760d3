/*
 * A list of path points. Equality compares the counts and then each element in order, so the same
 * points in a different order make the lists unequal.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
	internal class PathPointList: List<PathPoint2>
	{
		public override bool Equals(object obj)
		{
			PathPointList nl = obj as PathPointList;
			if (nl == null )return false;
			if (nl.Count != Count) return false;
			for (int i = 0; i < Count; i++)
			{
				if (!object.Equals(this[i], nl[i])) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

	}
}
