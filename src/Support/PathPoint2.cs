/*
 * Pairs a path command with one optional guide argument. Equality compares both fields, and
 * hashing covers the same pair. Cloning rebuilds both against a shape definition; a missing
 * argument stays null, while Command is cloned without a check.
 */
using System;

namespace Support
{
	internal class PathPoint2
	{
		internal PathPoint Command;
		internal Guide Arg;

		public override bool Equals(object obj)
		{
			PathPoint2 nl = obj as PathPoint2;
			if (nl == null )return false;

			if (!object.Equals(Command, nl.Command)) return false;
			if (!object.Equals(Arg, nl.Arg)) return false;
			return true;
		}

		public override int GetHashCode()
		{
			object[] objs = {Command, Arg};
			return HashCombiner.HashObjects(objs);
		}

		internal PathPoint2 Clone(ShapeDefinition formulasAndFunctions)
		{
			PathPoint2 res = new PathPoint2();
			res.Command = Command.Clone(formulasAndFunctions);
			if (Arg != null)res.Arg = Arg.Clone(formulasAndFunctions);

			return res;
		}
	}
}
