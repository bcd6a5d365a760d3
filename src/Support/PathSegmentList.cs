/*
 * A list of path segments. Equality compares the counts and then each element in order, so the
 * same segments in a different order make the lists unequal.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
	internal class PathSegmentList: List<PathSegment>
	{
		public override bool Equals(object obj)
		{
			PathSegmentList nl = obj as PathSegmentList;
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
