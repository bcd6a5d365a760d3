/*
 * Describes a path segment made of a command and up to six guide arguments. Equality compares the
 * command and all six arguments, and hashing covers the same seven fields, so segments that are
 * equal hash alike. Cloning rebuilds each guide against a target shape definition.
 */
using System;

namespace Support
{
	internal class ArcSegment: PathSegment
	{
		internal Guide Arg1;
		internal Guide Arg2;
		internal Guide Arg3;
		internal Guide Arg4;
		internal Guide Arg5;
		internal Guide Arg6;
		
		/// <summary>
		/// Two segments are equal only when the other object is also an ArcSegment and every field
		/// matches pairwise through object.Equals, so null arguments in the same slots count as
		/// equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			ArcSegment nl = obj as ArcSegment;
			if (nl == null )return false;

			if (!object.Equals(Command, nl.Command)) return false;
			if (!object.Equals(Arg1, nl.Arg1)) return false;
			if (!object.Equals(Arg2, nl.Arg2)) return false;
			if (!object.Equals(Arg3, nl.Arg3)) return false;
			if (!object.Equals(Arg4, nl.Arg4)) return false;
			if (!object.Equals(Arg5, nl.Arg5)) return false;
			if (!object.Equals(Arg6, nl.Arg6)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			object[] objs = {Command, Arg1, Arg2, Arg3, Arg4, Arg5, Arg6};
			return HashCombiner.HashObjects(objs);
		}
		
		/// <summary>
		/// A null argument stays null in the copy, but Command is cloned without a check, so it has
		/// to be non-null here.
		/// </summary>
		internal override PathSegment Clone(ShapeDefinition formulasAndFunctions)
		{
			ArcSegment res = new ArcSegment();
			res.Command = Command.Clone(formulasAndFunctions);
			if (Arg1 != null)res.Arg1 = Arg1.Clone(formulasAndFunctions);
			if (Arg2 != null)res.Arg2 = Arg2.Clone(formulasAndFunctions);
			if (Arg3 != null)res.Arg3 = Arg3.Clone(formulasAndFunctions);
			if (Arg4 != null)res.Arg4 = Arg4.Clone(formulasAndFunctions);
			if (Arg5 != null)res.Arg5 = Arg5.Clone(formulasAndFunctions);
			if (Arg6 != null) res.Arg6 = Arg6.Clone(formulasAndFunctions);

			return res;
		}
	}
}
